/*
 * Numbers the database providers; None is 0, the value an unset Provider setting holds.
 */
namespace xDataService.Constants
{
    public enum XDbProviders
    {
        None = 0,
        MySQL = 1,
        SQLite = 2,
        Oracle = 3,
        SQLServer = 4,
        MongoDB = 5,
    }
}

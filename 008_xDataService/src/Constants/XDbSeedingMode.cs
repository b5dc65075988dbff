/*
 * Lists the seeding modes; None has value 0 and is the default SeedingMode in
 * XDataServiceConfiguration.
 */
namespace xDataService.Constants
{
    public enum XDbSeedingMode
    {
        None = 0,
        AddIfNotExists = 1,
        AddOrUpdate = 2,

    }
}

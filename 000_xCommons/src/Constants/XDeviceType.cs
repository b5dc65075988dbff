/*
 * Device kinds known to the program; zero means unknown.
 */
namespace xCommons.Constants
{
    public enum XDeviceType
    {
        Unknown = 0,
        XFenraRaOS = 1,
    }
}

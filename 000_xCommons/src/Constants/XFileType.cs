/*
 * File kinds; Unknown, value zero, is the only member.
 */
namespace xCommons.Constants
{
    public enum XFileType
    {
        Unknown = 0,
    }
}

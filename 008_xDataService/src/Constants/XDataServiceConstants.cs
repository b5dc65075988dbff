/*
 * Holds paging defaults as static fields rather than const, so they can be changed at run time;
 * PagingConfiguration reads them for each new instance.
 */
namespace xDataService.Constants
{
#pragma warning disable CA1815 // Override equals and operator equals on value types
    public struct XDataServiceConstants
    {
        #region Paging
        public static int DEFAULT_PAGE_SIZE = 50;
        public static int MAX_AVAILABLE_PAGE_SIZE = 500;
        public static int MIN_AVAILABLE_PAGE_SIZE = 20;
        #endregion
    }
#pragma warning restore CA1815 // Override equals and operator equals on value types
}

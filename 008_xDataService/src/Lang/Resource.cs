namespace xDataService.Lang
{
    /// <summary>
    /// Texts of the GraphQL field descriptions.
    /// </summary>
    public static class Resource
    {
        public static string FieldTotalItemAfterFilter => "Number of items that match the filter.";
        public static string FieldTotalItemBeforeFilter => "Number of items before the filter.";
    }
}

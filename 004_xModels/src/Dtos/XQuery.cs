/*
 * Paging, sorting and filter options; left unset, a query asks for page 1 sorted by Id ascending,
 * with PageSize 0.
 */
using xModels.Base;

namespace xModels.Dtos
{
    public class XQuery : XBaseDto
    {
        public string Filter { get; set; } = default;

        public int PageSize { get; set; }

        public bool ContainsDetail { get; set; } = false;

        public string SortBy { get; set; } = "Id";

        public bool IsAscending { get; set; } = true;

        public int Page { get; set; } = 1;
    }
}

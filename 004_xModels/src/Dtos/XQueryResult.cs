/*
 * One page of items with paging counters, giving totals both before and after filtering;
 * TotalFilteredPages is int while the other counters are long.
 */
using System.Collections.Generic;
using xModels.Base;

namespace xModels.Dtos
{
    public class XQueryResult<T> : XBaseDto
    {
        public IEnumerable<T> Items { get; set; }

        public long Page { get; set; }

        public long PageSize { get; set; }

        public long TotalPages { get; set; }

        public int TotalFilteredPages { get; set; }

        public long TotalFilteredItems { get; set; }

        public long TotalItems { get; set; }
    }
}

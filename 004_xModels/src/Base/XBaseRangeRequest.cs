/*
 * Carries a batch of items for the store's bulk operations; Items starts as an empty HashSet.
 */
using System.Collections.Generic;

namespace xModels.Base
{
    public class XBaseRangeRequest<T>
    {
        public IEnumerable<T> Items { get; set; } = new HashSet<T>();
    }
}

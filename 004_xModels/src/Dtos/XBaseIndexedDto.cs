/*
 * Wraps an item together with a key and an index of caller-chosen types.
 */
using xModels.Base;

namespace xModels.Dtos
{
    public class XBaseIndexedDto<T, TKey, TIndex> : XBaseDto
    {
        public T Item { get; set; }

        public TKey Key { get; set; }

        public TIndex Index { get; set; }
    }
}

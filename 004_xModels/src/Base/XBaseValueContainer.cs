/*
 * Wraps one value of any type in a single settable property.
 */
namespace xModels.Base
{
    public class XBaseValueContainer<T>
    {
        public T Value { get; set; }
    }
}

/*
 * Immutable pair of a result object and a text, both set only by the constructor.
 */
namespace xModels.Dtos
{
    public struct XObjectResponseResult<T>
    {
        public XObjectResponseResult(T responseObject, string responseText)
        {
            Object = responseObject;
            Text = responseText;
        }
        public T Object { get; }
        public string Text { get; }
    }
}

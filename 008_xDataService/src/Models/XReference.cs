/*
 * Pairs a value of any type with an integer index and a string.
 */
namespace xDataService.Models
{
    public class XReference<T>
    {
        public int Index { get; set; }

        public T ReferencedTo { get; set; }

        public string ProvidedFor { get; set; }
    }
}

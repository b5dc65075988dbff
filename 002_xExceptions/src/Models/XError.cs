/*
 * Holds an error as a numeric id and a message text.
 */
using xExceptions.Constants;

namespace xExceptions.Models
{
    public class XError
    {
        public int Id { get; set; }
        public string Message { get; set; }

        public XError()
        {

        }
    }
}

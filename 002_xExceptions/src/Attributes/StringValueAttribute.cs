/*
 * Attribute carrying one string, set through its constructor, on whatever it annotates.
 */
using System;

namespace xExceptions.Attributes
{
    public class StringValueAttribute : Attribute
    {
        public string StringValue { get; set; }
        public StringValueAttribute(string value)
        {
            StringValue = value;
        }
    }
}

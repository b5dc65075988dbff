using System;
using System.Collections.Generic;

namespace xCommons.Helpers
{
    public static class ObjectHelper
    {
        /// <summary>
        /// The member names of the enum.
        /// </summary>
        public static IEnumerable<string> ToEnumerableKeys<TEnum>() where TEnum : struct, Enum => Enum.GetNames<TEnum>();
    }
}

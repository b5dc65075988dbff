/*
 * Converts XReference values to and from a delimited text of provided-for, referenced-to and index
 * parts, and does the same for lists by joining or splitting single-reference strings with the
 * xCommons list helpers. The list formatter calls the single formatter per item and drops empty
 * results. The list parser calls the single parser per item and drops null results, so invalid
 * entries vanish silently in both directions. List parsing always uses the default '_' splitter.
 */
using xCommons.Extensions;
using xDataService.Models;
using System.Collections.Generic;
using System.Linq;
using System;

namespace xDataService.Extensions
{
    public static class XReferenceExtensions
    {
        /// <summary>
        /// A null splitter falls back to '_'. The result is empty when the reference is null or
        /// default, when its Index is negative, or when ReferencedTo is null. For example,
        /// ProvidedFor "Order", ReferencedTo 42 and Index 3 give "Order_42_3".
        /// </summary>
        public static string ToXReferenceString<T>(this XReference<T> source, char? splitter = '_')
        {
            string result = string.Empty;
            if (splitter == null)
                splitter = '_';
            if (!source.IsNullOrDefault() && source.Index >= 0 && !source.ReferencedTo.IsNull())
                result = $"{source.ProvidedFor}{splitter.Value}{source.ReferencedTo}{splitter.Value}{source.Index}";
            return result;
        }

        public static XReference<T> FromXReference<T>(this string source, char? splitter = '_')
        {
            XReference<T> result = null;
            if (splitter == null)
                splitter = '_';
            if (!source.IsNullOrEmpty())
            {
                var parts = source.Split(splitter.Value);
                // Fewer than three parts yields null, and parts past the third are ignored.
                if (parts.Count() >= 3)
                {
                    T referencedTo;
                    // Convert.ChangeType handles IConvertible targets such as int or string. When
                    // it throws, the TypeDescriptor converter is tried, which covers types like
                    // Guid. A non-numeric third part throws from the Index conversion.
                    try { referencedTo = (T)Convert.ChangeType(parts[1], typeof(T)); }
                    catch { referencedTo = (T)(System.ComponentModel.TypeDescriptor.GetConverter(typeof(T))).ConvertFrom(parts[1]); }
                    result = new XReference<T>()
                    {
                        ReferencedTo = referencedTo,
                        Index = (int)Convert.ChangeType(parts[2], typeof(int)),
                        ProvidedFor = parts[0]
                    };
                }
            }
            return result;
        }

        public static string ToXReferenceString<T>(this IEnumerable<XReference<T>> source)
        {
            string result = string.Empty;
            if (!source.IsNull() && source.HasChild())
            {
                var referenceStrings = new List<string>();
                foreach (var reference in source)
                {
                    var referenceString = reference.ToXReferenceString();
                    if (!referenceString.IsNullOrEmpty())
                        referenceStrings.Add(referenceString);
                }
                result = referenceStrings.ToListString();
            }
            return result;
        }

        public static string ToXReferenceString<T>(this ICollection<XReference<T>> source)
        {
            // AsEnumerable changes the static type, so this binds to the IEnumerable overload
            // instead of calling itself.
            string result = source.AsEnumerable().ToXReferenceString<T>();
            return result;
        }

        public static string ToXReferenceString<T>(this IList<XReference<T>> source)
        {
            // Routed through AsEnumerable for the same reason as the ICollection overload.
            string result = source.AsEnumerable().ToXReferenceString<T>();
            return result;
        }

        public static IList<XReference<T>> ParseXReferenceList<T>(this string source)
        {
            // Never returns null: empty or unparsable input gives an empty list.
            var result = new List<XReference<T>>();
            if (!source.IsNullOrEmpty())
            {
                var referenceStrings = source.ParseListString<string>();
                if (!referenceStrings.IsNull() && referenceStrings.HasChild())
                {
                    foreach (var referenceString in referenceStrings)
                    {
                        var reference = referenceString.FromXReference<T>();
                        if (!reference.IsNullOrDefault())
                            result.Add(reference);
                    }
                }
            }
            return result;
        }
    }
}

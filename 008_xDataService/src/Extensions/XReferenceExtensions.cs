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
        /// Writes ProvidedFor, ReferencedTo and Index joined by the splitter, so "Order", 42 and 3
        /// give "Order_42_3". A null source, a negative Index or a null ReferencedTo gives an empty
        /// string.
        /// </summary>
        public static string ToXReferenceString<T>(this XReference<T> source, char? splitter = '_')
        {
            string iResult = string.Empty;
            if (splitter == null)
                splitter = '_';
            if (!source.IsNullOrDefault() && source.Index >= 0 && !source.ReferencedTo.IsNull())
                iResult = $"{source.ProvidedFor}{splitter.Value}{source.ReferencedTo}{splitter.Value}{source.Index}";
            return iResult;
        }

        /// <summary>
        /// Reads parts 0, 1 and 2 and ignores any further parts, so a ProvidedFor or ReferencedTo
        /// holding the splitter shifts the fields. Returns null for empty text or fewer than three
        /// parts, and a non-numeric Index throws.
        /// </summary>
        public static XReference<T> FromXReference<T>(this string source, char? splitter = '_')
        {
            XReference<T> iResult = null;
            if (splitter == null)
                splitter = '_';
            if (!source.IsNullOrEmpty())
            {
                var iSplits = source.Split(splitter.Value);
                if (iSplits.Count() >= 3)
                {
                    T iReference;
                    // ChangeType needs IConvertible, so types such as Guid fall back to their
                    // TypeDescriptor converter.
                    try { iReference = (T)Convert.ChangeType(iSplits[1], typeof(T)); }
                    catch { iReference = (T)(System.ComponentModel.TypeDescriptor.GetConverter(typeof(T))).ConvertFrom(iSplits[1]); }
                    var iToXReference = new XReference<T>()
                    {
                        ReferencedTo = iReference,
                        Index = (int)Convert.ChangeType(iSplits[2], typeof(int)),
                        ProvidedFor = (string)Convert.ChangeType(iSplits[0], typeof(string))
                    };
                    iResult = iToXReference;
                }
            }
            return iResult;
        }

        public static string ToXReferenceString<T>(this IEnumerable<XReference<T>> source)
        {
            string iResult = string.Empty;
            if (!source.IsNull() && source.HasChild())
            {
                var iStrings = new List<string>();
                foreach (var iReference in source)
                {
                    // Each item is written with the default '_' splitter, and items that come out
                    // empty are dropped.
                    var iResource = iReference.ToXReferenceString();
                    if (!iResource.IsNullOrEmpty())
                        iStrings.Add(iResource);
                }
                iResult = iStrings.ToListString();
            }
            return iResult;
        }

        public static string ToXReferenceString<T>(this ICollection<XReference<T>> source)
        {
            // AsEnumerable picks the IEnumerable overload; without it this call binds to this same
            // method and recurses endlessly.
            string iResult = source.AsEnumerable().ToXReferenceString<T>();
            return iResult;
        }

        public static string ToXReferenceString<T>(this IList<XReference<T>> source)
        {
            string iResult = source.AsEnumerable().ToXReferenceString<T>();
            return iResult;
        }

        /// <summary>
        /// Never returns null; entries that parse to null are skipped, but conversion failures
        /// still throw.
        /// </summary>
        public static IList<XReference<T>> ParseXReferenceList<T>(this string source)
        {
            var iResult = new List<XReference<T>>();
            if (!source.IsNullOrEmpty())
            {
                var iStrings = source.ParseListString<string>();
                if (!iStrings.IsNull() && iStrings.HasChild())
                {
                    foreach (var iString in iStrings)
                    {
                        var iXReference = iString.FromXReference<T>();
                        if (!iXReference.IsNullOrDefault())
                            iResult.Add(iXReference);
                    }
                }
            }
            return iResult;
        }
    }
}

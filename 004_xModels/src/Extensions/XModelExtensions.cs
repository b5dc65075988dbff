/*
 * Helpers on the DTOs: IsSameAs matches two devices on every descriptive field, and AsEnumerable
 * unwraps indexed DTOs to their items.
 */
using System.Collections.Generic;
using System.Linq;
using xCommons.Extensions;
using xModels.Dtos;

namespace xModels.Extensions
{
    public static class XModelExtensions
    {
        public static bool IsSameAs(this XDeviceDto source, XDeviceDto dest)
        {
            // Null on either side, even on both, counts as different.
            if (source.IsNull() || dest.IsNull()) { return false; }

            // Strings are compared after ToNormalString, so values it maps to the same text count
            // as equal.
            var result = source.Os.ToNormalString() == dest.Os.ToNormalString()
                && source.OsVersion.ToNormalString() == dest.OsVersion.ToNormalString()
                && source.Browser.ToNormalString() == dest.Browser.ToNormalString()
                && source.UserAgent.ToNormalString() == dest.UserAgent.ToNormalString()
                && source.DeviceType == dest.DeviceType;

            return result;
        }
        public static IEnumerable<T> AsEnumerable<T, TKey, TIndex>(this IEnumerable<XBaseIndexedDto<T, TKey, TIndex>> source)
        {
            // Deferred: the projection runs only when the result is enumerated.
            return source.Select(i => i.Item);
        }
    }

}

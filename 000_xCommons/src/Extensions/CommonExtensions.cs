/*
 * Extension helpers shared across the program: null and emptiness checks, string normalising,
 * conversion and validation, JSON round trips, reflection-based comparison and copying of public
 * properties, time conversion and list parsing. Most helpers handle null input by returning false,
 * default or the input itself. The comparison and copying helpers share one property filter, so
 * white, black and ignore lists behave alike in both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Net.Mail;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using xExceptions.Attributes;
using xExceptions.Constants;

namespace xCommons.Extensions
{
    public static class CommonExtensions
    {
        /// <summary>
        /// Default separator for ParseListString and ToListString when none is given.
        /// </summary>
        private const string LIST_SEPARATOR = ",";

        #region Null and emptiness checks

        /// <summary>
        /// Compares through the generic parameter, so it is false for any non-nullable value type.
        /// </summary>
        public static bool IsNull<T>(this T source) => source == null;

        /// <summary>
        /// Also true for a value type at its default, e.g. 0 for int or Guid.Empty; ValidateGroup
        /// relies on this to see that no rule failed.
        /// </summary>
        public static bool IsNullOrDefault<T>(this T source) =>
            source == null || EqualityComparer<T>.Default.Equals(source, default);

        public static bool IsNullOrEmpty(this string source) => string.IsNullOrEmpty(source);

        public static bool IsNullEmptyOrWhiteSpace(this string source) => string.IsNullOrWhiteSpace(source);

        /// <summary>
        /// False for null as well as for an empty sequence.
        /// </summary>
        public static bool HasChild<T>(this IEnumerable<T> source) => source != null && source.Any();

        #endregion

        #region Strings

        /// <summary>
        /// The canonical form for comparisons: trimmed and lower case.
        /// </summary>
        public static string ToNormalString(this string source) => source?.Trim().ToLowerInvariant() ?? string.Empty;

        /// <summary>
        /// Only the first character changes; null and empty come back as given.
        /// </summary>
        public static string Capitalize(this string source) =>
            source.IsNullOrEmpty() ? source : char.ToUpperInvariant(source[0]) + source.Substring(1);

        /// <summary>
        /// The text of the member's StringValue attribute, or its name when it has none.
        /// </summary>
        public static string GetStringValue(this Enum value)
        {
            // Looks up the field named by ToString, so an undefined number or a combined flags
            // value finds no field and falls back to its ToString text.
            var member = value.GetType().GetField(value.ToString());
            var attribute = member?.GetCustomAttribute<StringValueAttribute>();
            return attribute?.StringValue ?? value.ToString();
        }

        /// <summary>
        /// Converts text to T; empty or unconvertible text gives default(T).
        /// </summary>
        public static T ConvertTo<T>(this string source)
        {
            if (source.IsNullOrEmpty())
            {
                return default;
            }
            try
            {
                // Nullable targets convert to their underlying type, so "5" for int? gives 5.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type.IsEnum)
                {
                    return (T)Enum.Parse(type, source, true);
                }
                if (typeof(IConvertible).IsAssignableFrom(type))
                {
                    // Invariant culture keeps "1.5" meaning one and a half whatever the server's
                    // culture.
                    return (T)Convert.ChangeType(source, type, CultureInfo.InvariantCulture);
                }
                // Types that are not IConvertible, such as Guid, go through their TypeDescriptor
                // converter.
                return (T)TypeDescriptor.GetConverter(type).ConvertFromInvariantString(source);
            }
            catch
            {
                // Any failure, such as "abc" for int, yields default(T), so 0 and a failed parse
                // look alike.
                return default;
            }
        }

        public static TEnum GetValue<TEnum>(this string source) where TEnum : struct, Enum
        {
            // Unparsable or null text gives the enum's zero value; numeric text parses even when
            // no member has that value.
            return Enum.TryParse<TEnum>(source?.Trim(), true, out var result) ? result : default;
        }

        public static string AsHttpParamString<T>(this T value)
        {
            // Booleans are lower case and formattable values use invariant formatting, so 1.5
            // stays "1.5" in a query string under any culture.
            return value switch
            {
                null => null,
                bool b => b ? "true" : "false",
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        public static string ToUrlEncoded(this string source) => source.IsNull() ? source : Uri.EscapeDataString(source);

        /// <summary>
        /// MD5 of the UTF-8 bytes as lower-case hex.
        /// </summary>
        public static string ToMd5String(this string source)
        {
            // Null is hashed as the empty string, so null and "" give the same hash.
            var hash = MD5.HashData((source ?? string.Empty).ToBytes());
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        public static byte[] ToBytes(this string source) => Encoding.UTF8.GetBytes(source);

        public static string FromBytes(this byte[] source) => Encoding.UTF8.GetString(source);

        public static bool IsGuid(this string source) => Guid.TryParse(source, out _);

        public static bool IsDigits(this string source) => !source.IsNullOrEmpty() && source.All(char.IsDigit);

        /// <summary>
        /// Only absolute http or https addresses count; ftp or relative paths are rejected.
        /// </summary>
        public static bool IsValidUrl(this string source) =>
            Uri.TryCreate(source, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

        /// <summary>
        /// The parsed address must equal the input exactly, so a display name before an address in
        /// angle brackets is rejected.
        /// </summary>
        public static bool IsValidEmail(this string source) =>
            !source.IsNullEmptyOrWhiteSpace() && MailAddress.TryCreate(source, out var address) && address.Address == source;

        /// <summary>
        /// An optional leading + and 7 to 15 digits.
        /// </summary>
        public static bool IsValidMobileNumber(this string source) =>
            !source.IsNullOrEmpty() && Regex.IsMatch(source, @"^\+?[0-9]{7,15}$");

        public static bool IsDefaultGuid(this Guid source) => source == Guid.Empty;

        /// <summary>
        /// Turns a query string such as "Name == \"x\"" into a predicate.
        /// </summary>
        public static Expression<Func<T, bool>> Expression<T>(this string query) =>
            DynamicExpressionParser.ParseLambda<T, bool>(ParsingConfig.Default, false, query);

        #endregion

        #region JSON and dynamic

        /// <summary>
        /// Reference loops are left out instead of throwing, so objects with back-references still
        /// serialize.
        /// </summary>
        private static readonly JsonSerializerSettings JSON_SETTINGS = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        };

        private static readonly JsonSerializerSettings JSON_CAMEL_CASE_SETTINGS = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
        };

        /// <summary>
        /// With ignoreCase the property names are written in camelCase.
        /// </summary>
        public static string ToJSON<T>(this T source, bool ignoreCase = false) =>
            JsonConvert.SerializeObject(source, ignoreCase ? JSON_CAMEL_CASE_SETTINGS : JSON_SETTINGS);

        /// <summary>
        /// Empty text gives default(T); malformed text throws.
        /// </summary>
        public static T FromJSON<T>(this string json) =>
            json.IsNullEmptyOrWhiteSpace() ? default : JsonConvert.DeserializeObject<T>(json, JSON_SETTINGS);

        public static dynamic ToDynamicObject<T>(this T source) => source;

        #endregion

        #region Object comparison and copying

        /// <summary>
        /// Public instance properties without indexers, kept when on a non-empty white list and not
        /// on a non-empty black or ignore list; a null or empty list imposes nothing.
        /// </summary>
        private static IEnumerable<PropertyInfo> SelectProperties(Type type, ICollection<string> whiteList, ICollection<string> blackList, ICollection<string> ignoreNames)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .Where(p => !whiteList.HasChild() || whiteList.Contains(p.Name))
                .Where(p => !blackList.HasChild() || !blackList.Contains(p.Name))
                .Where(p => !ignoreNames.HasChild() || !ignoreNames.Contains(p.Name));
        }

        /// <summary>
        /// Only null and the empty string count; whitespace, 0 and empty collections are values.
        /// </summary>
        private static bool IsNullOrEmptyValue(object value) => value.IsNull() || (value is string s && s.Length == 0);

        /// <summary>
        /// Compares the public properties of the two objects by name. A comparer given for a
        /// property name decides that property; with compareNullOrEmptyValues false, a property
        /// that is null or empty on the source side is not compared.
        /// </summary>
        public static bool IsSameContent<T1, T2>(this T1 source, T2 dest,
            ICollection<string> propertyWhiteList = null,
            ICollection<string> propertyBlackList = null,
            ICollection<KeyValuePair<string, Func<T1, T2, bool>>> propertyComparers = null,
            bool compareNullOrEmptyValues = true,
            ICollection<string> otherPropertyNamesToIgnore = null)
        {
            if (source.IsNull() || dest.IsNull())
            {
                // Two nulls are equal; one null alone is not.
                return source.IsNull() && dest.IsNull();
            }
            // Properties come from the runtime type of source, so properties that only dest has
            // are never checked.
            foreach (var property in SelectProperties(source.GetType(), propertyWhiteList, propertyBlackList, otherPropertyNamesToIgnore))
            {
                // A comparer found by name replaces the default check for that property, even when
                // the value is null or empty.
                var comparer = propertyComparers?.FirstOrDefault(c => c.Key == property.Name).Value;
                if (!comparer.IsNull())
                {
                    if (!comparer(source, dest))
                    {
                        return false;
                    }
                    continue;
                }
                var destProperty = dest.GetType().GetProperty(property.Name);
                // A property missing or unreadable on dest is skipped, not counted as a
                // difference.
                if (destProperty.IsNull() || !destProperty.CanRead)
                {
                    continue;
                }
                var value = property.GetValue(source);
                if (!compareNullOrEmptyValues && IsNullOrEmptyValue(value))
                {
                    continue;
                }
                var destValue = destProperty.GetValue(dest);
                // The JSON fallback makes, for example, two distinct lists with the same items
                // count as the same, though Equals compares their references.
                if (!Equals(value, destValue) && value.ToJSON() != destValue.ToJSON())
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Copies the public property values of source onto target in place and returns target.
        /// A value provider given for a property name supplies that value; null or empty source
        /// values are skipped unless updateWithNullOrEmptyValues is set.
        /// </summary>
        public static T UpdateData<T>(this T target, T source,
            ICollection<string> propertyWhiteList = null,
            ICollection<string> propertyBlackList = null,
            ICollection<KeyValuePair<string, Func<T, object>>> propertyValueProviders = null,
            bool updateWithNullOrEmptyValues = false,
            ICollection<string> ignorePropertyNames = null,
            ICollection<string> otherPropertyNamesToIgnore = null)
        {
            if (target.IsNull() || source.IsNull())
            {
                // With either side null nothing is copied and target comes back as is.
                return target;
            }
            // Both ignore lists merge into one for the shared filter.
            var ignored = (ignorePropertyNames ?? new List<string>()).Concat(otherPropertyNamesToIgnore ?? new List<string>()).ToList();
            foreach (var property in SelectProperties(target.GetType(), propertyWhiteList, propertyBlackList, ignored).Where(p => p.CanWrite))
            {
                var provider = propertyValueProviders?.FirstOrDefault(c => c.Key == property.Name).Value;
                // A provider for the name computes the value from the whole source object;
                // otherwise the same property is read from source.
                var value = provider.IsNull() ? property.GetValue(source) : provider(source);
                // By default null or empty values leave the target's current value, so a partial
                // update only overwrites what was supplied.
                if (!updateWithNullOrEmptyValues && IsNullOrEmptyValue(value))
                {
                    continue;
                }
                property.SetValue(target, value);
            }
            return target;
        }

        #endregion

        #region Tasks and time

        /// <summary>
        /// Blocks the calling thread until the task finishes; a failure is rethrown as its own
        /// exception rather than an AggregateException.
        /// </summary>
        public static T RunTask<T>(this Task<T> task) => task.GetAwaiter().GetResult();

        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        public static long ToTimestamp(this DateTime date) => new DateTimeOffset(date.ToUniversalTime()).ToUnixTimeSeconds();

        public static DateTime FromTimestamp(this long ts) => DateTimeOffset.FromUnixTimeSeconds(ts).UtcDateTime;

        public static DateTime FromTimestamp(this string ts) => long.Parse(ts, CultureInfo.InvariantCulture).FromTimestamp();

        /// <summary>
        /// Compares in UTC, so local and UTC times of the same moment agree; an Unspecified kind is
        /// treated as local by ToUniversalTime.
        /// </summary>
        public static bool IsExPired(this DateTime date) => date.ToUniversalTime() < DateTime.UtcNow;

        #endregion

        #region Lists, files and ids

        public static IEnumerable<T> ParseListString<T>(this string source, string separator = null)
        {
            if (source.IsNullOrEmpty())
            {
                return Enumerable.Empty<T>();
            }
            // Blank items are dropped after trimming, so "1, ,2," gives 1 and 2; each item goes
            // through ConvertTo, so an unconvertible item becomes default(T) instead of failing.
            return source.Split(separator ?? LIST_SEPARATOR, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(item => item.ConvertTo<T>())
                .ToList();
        }

        /// <summary>
        /// Items are joined by their ToString; null gives an empty string rather than null.
        /// </summary>
        public static string ToListString<T>(this IEnumerable<T> source, string separator = null) =>
            source.IsNull() ? string.Empty : string.Join(separator ?? LIST_SEPARATOR, source);

        public static byte[] ToByteArray(this IFormFile file)
        {
            using var stream = new MemoryStream();
            file.CopyTo(stream);
            return stream.ToArray();
        }

        public static void ValidateIntId(this int id)
        {
            // Zero and negative ids are rejected with InvalidArgs.
            if (id <= 0)
            {
                XException.InvalidArgs.Throw();
            }
        }

        #endregion
    }
}

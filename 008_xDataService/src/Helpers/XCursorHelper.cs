using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using xCommons.Extensions;

namespace xDataService.Helpers
{
    public class XCursorHelper
    {
        /// <summary>
        /// A null id throws on ToString. Ids whose text is all digits become four Int32 bytes, so
        /// values above Int32.MaxValue throw OverflowException. On a little-endian machine, 1 gives
        /// "AQAAAA==".
        /// </summary>
        public static string ToCursor<T>(T id)
        {
            if (id.ToString().IsDigits())
                return Convert.ToBase64String(BitConverter.GetBytes(Convert.ToInt32(id)));

            if (id.ToString().IsGuid())
                return Convert.ToBase64String(new Guid(id.ToString()).ToByteArray());

            return Convert.ToBase64String(id.ToString().ToBytes());
        }

        /// <summary>
        /// Get Original Raw Data From Base64 Cursor Encoding
        /// </summary>
        public static T FromCursor<T>(string cursor)
        {
            var type = typeof(T);

            // Long and decimal cursors are also read back as Int32. A cursor shorter than four
            // bytes throws.
            if (type == typeof(int) || type == typeof(long) || type == typeof(decimal))
                return Convert.ChangeType(BitConverter.ToInt32(Convert.FromBase64String(cursor), 0).ToDynamicObject(), type);

            if (type == typeof(Guid))
                return Convert.ChangeType(new Guid(Convert.FromBase64String(cursor)).ToDynamicObject(), type);

            return Convert.ChangeType(Convert.FromBase64String(cursor).FromBytes().ToDynamicObject(), type);
        }

        /// <summary>
        /// Get starting and ending cursor
        /// </summary>
        public static (string startCursor, string endCursor) GetFirstAndLastCursor<T>(IEnumerable<T> ids)
        {
            // A null or empty list gives (null, null). A single id gives two equal cursors.
            if (ids is null || !ids.Any())
                return (null, null);

            var firstId = ids.First();

            var lastId = ids.Last();

            var startCursor = ToCursor(firstId);

            var endCursor = ToCursor(lastId);

            return (startCursor, endCursor);
        }
    }
}

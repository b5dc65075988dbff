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
        /// A null id throws on ToString. Ids whose text is all digits become eight Int64 bytes, so
        /// long ids keep their whole range. On a little-endian machine, 1 gives "AQAAAAAAAAA=".
        /// </summary>
        public static string ToCursor<T>(T id)
        {
            if (id.ToString().IsDigits())
                return Convert.ToBase64String(BitConverter.GetBytes(Convert.ToInt64(id)));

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

            // Int, long and decimal cursors are all read back as Int64. A cursor shorter than eight
            // bytes throws.
            if (type == typeof(int) || type == typeof(long) || type == typeof(decimal))
                return Convert.ChangeType(BitConverter.ToInt64(Convert.FromBase64String(cursor), 0).ToDynamicObject(), type);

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

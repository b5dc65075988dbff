using GraphQL.Types;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Bson.Serialization.Options;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Mail;
using xCommons.Extensions;
using xDataService.Mongo;
using xExceptions.Constants;
using xModels.Base;
using xModels.Dtos;
using System.Runtime.CompilerServices;

namespace xDataService.Extensions
{
    /// <summary>
    /// XDataService MongoDb extensions methods.
    /// </summary>
    public static class XMongoDbExtensions
    {
        /// <summary>
        /// Convert a current ObjectId to a Guid type.
        /// </summary>
        /// <param name="source">The current ObjectId</param>
        /// <returns>The converted Guid</returns>
        // Take the 12 bytes of the ObjectId and append 4 bytes 5 in order to complete
        // fixed 16 bytes length for a valid Guid
        public static Guid ToGuid(this ObjectId source)
        {
            // Bytes 0 to 11 hold the ObjectId in its own order, so ToObjectId recovers it exactly:
            // ObjectId to Guid to ObjectId round-trips.
            var parts = source.ToByteArray().Concat(new byte[] { 5, 5, 5, 5 }).ToArray();
            Guid result = new Guid(parts);
            return result;
        }

        /// <summary>
        /// Convert a Guid type to an ObjectId type.
        /// </summary>
        /// <param name="source">The current Guid</param>
        /// <returns>The converted ObjectId</returns>
        // Take(12) for each part of the Object Id that consist of 12 bytes (4 time, 3 machineId, 2 pid, 3 increment)
        public static ObjectId ToObjectId(this Guid source)
        {
            // Guid.ToByteArray uses the same byte order as the Guid(byte[]) constructor, so these
            // are the 12 bytes ToGuid stored. The last 4 bytes are dropped, so Guid to ObjectId to
            // Guid gives the same Guid only when they were 5, 5, 5, 5.
            var parts = source.ToByteArray().Take(12).ToArray();
            ObjectId result = new ObjectId(parts);
            return result;
        }

        /// <summary>
        /// Convert a current IAsyncCursorSource to IAsyncEnumerable
        /// </summary>
        /// <typeparam name="T">The valid Model Type</typeparam>
        /// <param name="asyncCursorSource">The current source to convert</param>
        /// <returns>IAsyncEnumerable<T></returns>
        public static IAsyncEnumerable<T> ToAsyncEnumerable<T>(this IAsyncCursorSource<T> asyncCursorSource)
        {
            return new XAsyncEnumerableAdapter<T>(asyncCursorSource);
        }
        /// <summary>
        /// Convert a current IAsyncCursor to IAsyncEnumerable
        /// </summary>
        /// <typeparam name="T">The valid Model Type</typeparam>
        /// <param name="source">The current source to convert</param>
        /// <returns>IAsyncEnumerable<T></returns>
        public static async IAsyncEnumerable<T> ToAsyncEnumerable<T>(this IAsyncCursor<T> source)
        {
            // Each MoveNextAsync fetches one batch, and Current holds that batch. The cursor only
            // moves forward, so the sequence can be enumerated once.
            while (await source.MoveNextAsync())
                foreach (var element in source.Current)
                    yield return element;
        }

        /// <summary>
        /// Convert a current IQueryable to XMognoAsyncCursor
        /// </summary>
        /// <typeparam name="T">The valid Model Type</typeparam>
        /// <param name="source">The current source to convert</param>
        /// <returns>XMongoAsyncCursor<T></returns>
        public static XMongoAsyncCursor<T> ToAsyncCursor<T>(this IQueryable<T> source)
        {
            return new XMongoAsyncCursor<T>(source);
        }
    }
}

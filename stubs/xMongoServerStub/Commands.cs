// xMongoServerStub is a small stand-in for a MongoDB server for local runs and tests, not a
// database. This file answers the commands: the handshake, insert, update, delete, find,
// aggregate, getMore and killCursors, over collections kept in memory per "<db>.<collection>".
using MongoDB.Bson;

namespace xMongoServerStub;

public sealed class StubException(int code, string codeName, string message) : Exception(message)
{
    public int Code { get; } = code;
    public string CodeName { get; } = codeName;
}

public sealed class Commands(bool log)
{
    private const int MaxBatchBytes = 15 * 1024 * 1024;
    private readonly object gate = new();
    private readonly Dictionary<string, List<BsonDocument>> collections = new();
    private readonly Dictionary<long, (string Ns, List<BsonDocument> Docs, int Pos)> cursors = new();
    private long nextCursorId = 1000;

    public BsonDocument Handle(BsonDocument command, int connectionId)
    {
        var name = command.ElementCount > 0 ? command.GetElement(0).Name : "";
        if (log)
        {
            var json = command.ToJson();
            Console.WriteLine($"[conn {connectionId}] {(json.Length > 2000 ? json[..2000] + " ..." : json)}");
        }
        try
        {
            lock (gate)
            {
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(name, connectionId),
                    "ping" or "endSessions" => Ok(),
                    "insert" => Insert(command),
                    "update" => Update(command),
                    "delete" => Delete(command),
                    "find" => Find(command),
                    "aggregate" => Aggregate(command),
                    "getMore" => GetMore(command),
                    "killCursors" => KillCursors(command),
                    _ => throw new StubException(59, "CommandNotFound", $"no such command: '{name}' (xMongoServerStub)")
                };
            }
        }
        catch (Exception e)
        {
            var error = e as StubException ?? new StubException(8, "UnknownError", e.Message);
            if (log) Console.WriteLine($"[conn {connectionId}] error {error.Code}: {error.Message}");
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", error.Message }, { "code", error.Code }, { "codeName", error.CodeName } };
        }
    }

    private static BsonDocument Ok() => new() { { "ok", 1.0 } };

    // A standalone server: writable primary, no replica set name, sessions supported.
    private static BsonDocument Hello(string name, int connectionId) => new()
    {
        { name == "hello" ? "isWritablePrimary" : "ismaster", true },
        { "helloOk", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 },
        { "maxMessageSizeBytes", 48_000_000 },
        { "maxWriteBatchSize", 100_000 },
        { "localTime", new BsonDateTime(DateTime.UtcNow) },
        { "logicalSessionTimeoutMinutes", 30 },
        { "connectionId", connectionId },
        { "minWireVersion", 0 },
        { "maxWireVersion", 21 },
        { "readOnly", false },
        { "ok", 1.0 }
    };

    private static string Ns(BsonDocument command) => $"{command["$db"].AsString}.{command[0].AsString}";

    private List<BsonDocument> Collection(string ns)
    {
        if (!collections.TryGetValue(ns, out var docs)) collections[ns] = docs = new List<BsonDocument>();
        return docs;
    }

    private BsonDocument Insert(BsonDocument command)
    {
        var ns = Ns(command);
        var docs = Collection(ns);
        var ordered = command.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var n = 0;
        var input = command.GetValue("documents", new BsonArray()).AsBsonArray;
        for (var i = 0; i < input.Count; i++)
        {
            var doc = WithIdFirst(input[i].AsBsonDocument.DeepClone().AsBsonDocument);
            if (docs.Any(d => Query.SameValue(d["_id"], doc["_id"])))
            {
                errors.Add(WriteError(i, 11000, $"E11000 duplicate key error collection: {ns} index: _id_ dup key: {{ _id: {doc["_id"].ToJson()} }}"));
                if (ordered) break;
                continue;
            }
            docs.Add(doc);
            n++;
        }
        return WriteReply(n, errors);
    }

    private BsonDocument Update(BsonDocument command)
    {
        var ns = Ns(command);
        var docs = Collection(ns);
        var ordered = command.GetValue("ordered", true).ToBoolean();
        var errors = new BsonArray();
        var upserted = new BsonArray();
        int n = 0, modified = 0;
        var updates = command.GetValue("updates", new BsonArray()).AsBsonArray;
        for (var i = 0; i < updates.Count; i++)
        {
            var spec = updates[i].AsBsonDocument;
            var filter = spec.GetValue("q", new BsonDocument()).AsBsonDocument;
            if (spec["u"] is not BsonDocument update) throw new StubException(9, "FailedToParse", "pipeline updates are not supported by xMongoServerStub");
            var replacement = !update.Names.Any(k => k.StartsWith('$'));
            var multi = spec.GetValue("multi", false).ToBoolean();
            try
            {
                var matches = docs.Select((d, index) => (d, index)).Where(x => Query.Matches(x.d, filter)).ToList();
                if (!multi && matches.Count > 1) matches.RemoveRange(1, matches.Count - 1);
                foreach (var (old, index) in matches)
                {
                    var changed = replacement ? Replace(old, update) : Apply(old.DeepClone().AsBsonDocument, update, false);
                    if (!changed.Equals(old)) { docs[index] = changed; modified++; }
                    n++;
                }
                if (matches.Count == 0 && spec.GetValue("upsert", false).ToBoolean())
                {
                    var doc = replacement ? update.DeepClone().AsBsonDocument : Apply(SeedFromFilter(filter), update, true);
                    if (!doc.Contains("_id") && SeedFromFilter(filter).TryGetValue("_id", out var id)) doc["_id"] = id;
                    doc = WithIdFirst(doc);
                    docs.Add(doc);
                    upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                    n++;
                }
            }
            catch (StubException e)
            {
                errors.Add(WriteError(i, e.Code, e.Message));
                if (ordered) break;
            }
        }
        var reply = WriteReply(n, errors);
        reply.InsertAt(1, new BsonElement("nModified", modified));
        if (upserted.Count > 0) reply.InsertAt(2, new BsonElement("upserted", upserted));
        return reply;
    }

    private static BsonDocument Replace(BsonDocument old, BsonDocument replacement)
    {
        if (replacement.TryGetValue("_id", out var id) && !Query.SameValue(id, old["_id"]))
            throw new StubException(66, "ImmutableField", "After applying the update, the (immutable) field '_id' was found to have been altered");
        var doc = replacement.DeepClone().AsBsonDocument;
        doc["_id"] = old["_id"];
        return WithIdFirst(doc);
    }

    // Update operators: $set, $unset, and $setOnInsert (applied only when an upsert inserts).
    private static BsonDocument Apply(BsonDocument doc, BsonDocument update, bool inserting)
    {
        foreach (var op in update)
        {
            foreach (var field in op.Value.AsBsonDocument)
            {
                if (field.Name == "_id" && doc.Contains("_id") && !inserting && !Query.SameValue(doc["_id"], field.Value))
                    throw new StubException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
                switch (op.Name)
                {
                    case "$set": Query.SetPath(doc, field.Name, field.Value.DeepClone()); break;
                    case "$setOnInsert": if (inserting) Query.SetPath(doc, field.Name, field.Value.DeepClone()); break;
                    case "$unset": Query.RemovePath(doc, field.Name); break;
                    default: throw new StubException(9, "FailedToParse", $"Unknown modifier: {op.Name} (xMongoServerStub)");
                }
            }
        }
        return doc;
    }

    // The equality parts of an upsert's filter become fields of the inserted document.
    private static BsonDocument SeedFromFilter(BsonDocument filter)
    {
        var doc = new BsonDocument();
        foreach (var e in filter)
        {
            if (e.Name == "$and") foreach (var part in e.Value.AsBsonArray) doc.Merge(SeedFromFilter(part.AsBsonDocument), true);
            else if (e.Name.StartsWith('$')) continue;
            else if (e.Value is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$'))
            {
                if (ops.TryGetValue("$eq", out var eq)) Query.SetPath(doc, e.Name, eq.DeepClone());
            }
            else if (e.Value is not BsonRegularExpression) Query.SetPath(doc, e.Name, e.Value.DeepClone());
        }
        return doc;
    }

    private BsonDocument Delete(BsonDocument command)
    {
        var docs = Collection(Ns(command));
        var n = 0;
        foreach (var spec in command.GetValue("deletes", new BsonArray()).AsBsonArray.Select(d => d.AsBsonDocument))
        {
            var filter = spec.GetValue("q", new BsonDocument()).AsBsonDocument;
            var limit = spec.GetValue("limit", 0).ToInt32();
            for (var i = 0; i < docs.Count; i++)
            {
                if (!Query.Matches(docs[i], filter)) continue;
                docs.RemoveAt(i--);
                n++;
                if (limit == 1) break;
            }
        }
        return WriteReply(n, new BsonArray());
    }

    private BsonDocument Find(BsonDocument command)
    {
        var ns = Ns(command);
        IEnumerable<BsonDocument> docs = Collection(ns);
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        docs = docs.Where(d => Query.Matches(d, filter));
        if (command.TryGetValue("sort", out var sort)) docs = Pipeline.Sort(docs, sort.AsBsonDocument);
        if (command.TryGetValue("skip", out var skip)) docs = docs.Skip(skip.ToInt32());
        var limit = command.GetValue("limit", 0).ToInt32();
        if (limit != 0) docs = docs.Take(Math.Abs(limit));
        if (command.TryGetValue("projection", out var projection) && projection.AsBsonDocument.ElementCount > 0)
            docs = docs.Select(d => Pipeline.Project(d, projection.AsBsonDocument));
        var results = docs.Select(d => d.DeepClone().AsBsonDocument).ToList();
        var single = limit < 0 || command.GetValue("singleBatch", false).ToBoolean();
        return FirstBatch(ns, results, command.GetValue("batchSize", 101).ToInt32(), single);
    }

    private BsonDocument Aggregate(BsonDocument command)
    {
        if (!command[0].IsString) throw new StubException(73, "InvalidNamespace", "only collection aggregates are supported by xMongoServerStub");
        var ns = Ns(command);
        var pipeline = command.GetValue("pipeline", new BsonArray()).AsBsonArray;
        var results = Pipeline.Run(Collection(ns), pipeline).Select(d => d.DeepClone().AsBsonDocument).ToList();
        var cursor = command.GetValue("cursor", new BsonDocument()).AsBsonDocument;
        return FirstBatch(ns, results, cursor.GetValue("batchSize", 101).ToInt32(), false);
    }

    private BsonDocument FirstBatch(string ns, List<BsonDocument> results, int batchSize, bool single)
    {
        var batch = TakeBatch(results, 0, batchSize);
        long id = 0;
        if (!single && batch.Count < results.Count)
        {
            id = nextCursorId++;
            cursors[id] = (ns, results, batch.Count);
        }
        return CursorReply(ns, id, "firstBatch", batch);
    }

    private BsonDocument GetMore(BsonDocument command)
    {
        var id = command[0].ToInt64();
        var ns = $"{command["$db"].AsString}.{command.GetValue("collection", "").AsString}";
        if (!cursors.TryGetValue(id, out var cursor) || cursor.Ns != ns)
            throw new StubException(43, "CursorNotFound", $"cursor id {id} not found");
        var batch = TakeBatch(cursor.Docs, cursor.Pos, command.GetValue("batchSize", int.MaxValue).ToInt32());
        cursor.Pos += batch.Count;
        if (cursor.Pos >= cursor.Docs.Count) { cursors.Remove(id); id = 0; }
        else cursors[id] = cursor;
        return CursorReply(ns, id, "nextBatch", batch);
    }

    private BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        foreach (var id in command.GetValue("cursors", new BsonArray()).AsBsonArray)
            (cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
        return new BsonDocument { { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }, { "ok", 1.0 } };
    }

    private static List<BsonDocument> TakeBatch(List<BsonDocument> docs, int from, int batchSize)
    {
        var batch = new List<BsonDocument>();
        var bytes = 0;
        for (var i = from; i < docs.Count && batch.Count < (batchSize <= 0 ? int.MaxValue : batchSize); i++)
        {
            var size = docs[i].ToBson().Length;
            if (batch.Count > 0 && bytes + size > MaxBatchBytes) break;
            bytes += size;
            batch.Add(docs[i]);
        }
        return batch;
    }

    private static BsonDocument CursorReply(string ns, long id, string batchName, List<BsonDocument> batch) => new()
    {
        { "cursor", new BsonDocument { { batchName, new BsonArray(batch) }, { "id", id }, { "ns", ns } } },
        { "ok", 1.0 }
    };

    private static BsonDocument WriteError(int index, int code, string message) =>
        new() { { "index", index }, { "code", code }, { "errmsg", message } };

    private static BsonDocument WriteReply(int n, BsonArray errors)
    {
        var reply = new BsonDocument { { "n", n } };
        if (errors.Count > 0) reply["writeErrors"] = errors;
        reply["ok"] = 1.0;
        return reply;
    }

    private static BsonDocument WithIdFirst(BsonDocument doc)
    {
        var id = doc.GetValue("_id", ObjectId.GenerateNewId());
        doc.Remove("_id");
        doc.InsertAt(0, new BsonElement("_id", id));
        return doc;
    }
}

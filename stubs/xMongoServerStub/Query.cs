// xMongoServerStub is a small stand-in for a MongoDB server for local runs and tests, not a
// database. This file evaluates query filters over BsonDocuments: field equality, $eq, $ne, $gt,
// $gte, $lt, $lte, $in, $nin, $exists, $regex/$options, $not, $and, $or, $nor and $expr, plus the
// dotted-path helpers the rest of the stub uses.
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace xMongoServerStub;

public static class Query
{
    public static bool Matches(BsonDocument doc, BsonDocument filter)
    {
        foreach (var e in filter)
        {
            var ok = e.Name switch
            {
                "$and" => e.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument)),
                "$or" => e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$nor" => !e.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument)),
                "$expr" => Expressions.IsTrue(Expressions.Eval(e.Value, doc)),
                "$comment" => true,
                _ when e.Name.StartsWith('$') => throw new StubException(2, "BadValue", $"unknown top level operator: {e.Name} (xMongoServerStub)"),
                _ => MatchField(doc, e.Name, e.Value)
            };
            if (!ok) return false;
        }
        return true;
    }

    private static bool MatchField(BsonDocument doc, string path, BsonValue condition)
    {
        if (condition is BsonDocument ops && ops.ElementCount > 0 && ops.GetElement(0).Name.StartsWith('$'))
            return ops.All(op => MatchOperator(doc, path, op.Name, op.Value, ops));
        return MatchOperator(doc, path, "$eq", condition, null);
    }

    private static bool MatchOperator(BsonDocument doc, string path, string op, BsonValue arg, BsonDocument ops)
    {
        var values = Candidates(doc, path.Split('.'), 0).ToList();
        switch (op)
        {
            case "$eq": return Equal(values, arg);
            case "$ne": return !Equal(values, arg);
            case "$in": return arg.AsBsonArray.Any(a => Equal(values, a));
            case "$nin": return !arg.AsBsonArray.Any(a => Equal(values, a));
            case "$gt": return values.Any(v => Comparable(v, arg) && Compare(v, arg) > 0);
            case "$gte": return values.Any(v => Comparable(v, arg) && Compare(v, arg) >= 0);
            case "$lt": return values.Any(v => Comparable(v, arg) && Compare(v, arg) < 0);
            case "$lte": return values.Any(v => Comparable(v, arg) && Compare(v, arg) <= 0);
            case "$exists": return values.Count > 0 == arg.ToBoolean();
            case "$options": return true; // read together with $regex
            case "$regex":
                var regex = arg as BsonRegularExpression ?? new BsonRegularExpression(arg.AsString, ops.GetValue("$options", "").AsString);
                return values.Any(v => IsMatch(regex, v));
            case "$not":
                return arg is BsonRegularExpression notRegex ? !values.Any(v => IsMatch(notRegex, v)) : !MatchField(doc, path, arg);
            default: throw new StubException(2, "BadValue", $"unknown operator: {op} (xMongoServerStub)");
        }
    }

    // A value matches if the field, or one element of an array field, equals it. null also
    // matches a missing field; a regular expression matches strings.
    private static bool Equal(List<BsonValue> values, BsonValue arg)
    {
        if (arg is BsonRegularExpression regex) return values.Any(v => IsMatch(regex, v));
        if (arg.IsBsonNull) return values.Count == 0 || values.Any(v => v.IsBsonNull);
        return values.Any(v => SameValue(v, arg));
    }

    public static bool SameValue(BsonValue a, BsonValue b) => Comparable(a, b) && Compare(a, b) == 0;

    // BSON order across types (from MongoDB.Bson), with strings compared by code unit rather
    // than by culture, as the server's default (simple) collation does.
    public static int Compare(BsonValue a, BsonValue b) =>
        a.IsString && b.IsString ? Math.Sign(string.CompareOrdinal(a.AsString, b.AsString)) : a.CompareTo(b);

    public static readonly IComparer<BsonValue> Comparer = Comparer<BsonValue>.Create(Compare);

    // Query comparisons only hold between values of the same kind (all numbers are one kind).
    private static bool Comparable(BsonValue a, BsonValue b) => Kind(a) == Kind(b);

    private static int Kind(BsonValue v) => v.BsonType switch
    {
        BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => -1,
        BsonType.Symbol => (int)BsonType.String,
        _ => (int)v.BsonType
    };

    private static bool IsMatch(BsonRegularExpression regex, BsonValue v) =>
        v is BsonRegularExpression r ? r.Equals(regex) : v.IsString && Regex.IsMatch(v.AsString, regex.Pattern, Options(regex.Options), TimeSpan.FromSeconds(2));

    private static RegexOptions Options(string options)
    {
        var result = RegexOptions.CultureInvariant;
        foreach (var c in options)
            result |= c switch { 'i' => RegexOptions.IgnoreCase, 'm' => RegexOptions.Multiline, 's' => RegexOptions.Singleline, 'x' => RegexOptions.IgnorePatternWhitespace, _ => RegexOptions.None };
        return result;
    }

    // The values a dotted path reaches: arrays on the way are walked element by element, and an
    // array at the end yields itself and each of its elements.
    private static IEnumerable<BsonValue> Candidates(BsonValue value, string[] parts, int i)
    {
        if (i == parts.Length)
        {
            yield return value;
            if (value is BsonArray array) foreach (var item in array) yield return item;
            yield break;
        }
        if (value is BsonDocument doc)
        {
            if (doc.TryGetValue(parts[i], out var child)) foreach (var v in Candidates(child, parts, i + 1)) yield return v;
        }
        else if (value is BsonArray array)
        {
            if (int.TryParse(parts[i], out var index) && index >= 0 && index < array.Count)
                foreach (var v in Candidates(array[index], parts, i + 1)) yield return v;
            foreach (var item in array.OfType<BsonDocument>())
                foreach (var v in Candidates(item, parts, i)) yield return v;
        }
    }

    // The single value at a dotted path through sub-documents, or null when it is missing.
    public static BsonValue GetPath(BsonDocument doc, string path)
    {
        BsonValue current = doc;
        foreach (var part in path.Split('.'))
        {
            if (current is not BsonDocument d || !d.TryGetValue(part, out current)) return null;
        }
        return current;
    }

    public static void SetPath(BsonDocument doc, string path, BsonValue value)
    {
        var parts = path.Split('.');
        for (var i = 0; i < parts.Length - 1; i++)
        {
            if (!doc.TryGetValue(parts[i], out var child) || child is not BsonDocument)
            {
                if (child != null && child is not BsonDocument) throw new StubException(28, "PathNotViable", $"Cannot create field '{parts[i + 1]}' in element {{{parts[i]}: {child.ToJson()}}}");
                doc[parts[i]] = child = new BsonDocument();
            }
            doc = child.AsBsonDocument;
        }
        doc[parts[^1]] = value;
    }

    public static void RemovePath(BsonDocument doc, string path)
    {
        var dot = path.LastIndexOf('.');
        var parent = dot < 0 ? doc : GetPath(doc, path[..dot]) as BsonDocument;
        parent?.Remove(path[(dot + 1)..]);
    }
}

// xMongoServerStub is a small stand-in for a MongoDB server for local runs and tests, not a
// database. This file reads and writes the wire-protocol messages of one client connection:
// OP_MSG (2013) for every command and the legacy OP_QUERY (2004) / OP_REPLY (1) pair that the
// driver uses for its first hello/isMaster.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace xMongoServerStub;

public sealed class Connection(TcpClient client, Commands commands, int id)
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private const int MaxMessageSize = 48_000_000;
    private static int nextRequestId;

    public async Task RunAsync(CancellationToken cancellationToken)
    {
        using (client)
        {
            client.NoDelay = true;
            var stream = client.GetStream();
            var header = new byte[16];
            try
            {
                while (true)
                {
                    await stream.ReadExactlyAsync(header, cancellationToken);
                    var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 16 || length > MaxMessageSize) return;
                    var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                    var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                    var body = new byte[length - 16];
                    await stream.ReadExactlyAsync(body, cancellationToken);

                    byte[] reply;
                    if (opCode == OpMsg) reply = HandleMsg(body, requestId);
                    else if (opCode == OpQuery) reply = HandleQuery(body, requestId);
                    else
                    {
                        Console.Error.WriteLine($"xMongoServerStub: unsupported opCode {opCode}, closing connection {id}.");
                        return;
                    }
                    if (reply != null) await stream.WriteAsync(reply, cancellationToken);
                }
            }
            catch (Exception e) when (e is EndOfStreamException or IOException or OperationCanceledException or ObjectDisposedException) { }
        }
    }

    // OP_MSG: flagBits, then sections: kind 0 = the command document, kind 1 = a named sequence of
    // documents (e.g. "documents" of insert) that becomes an array field of the command.
    private byte[] HandleMsg(byte[] body, int requestId)
    {
        var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
        var end = body.Length - ((flags & 1) != 0 ? 4 : 0); // checksumPresent: trailing CRC-32C
        var pos = 4;
        BsonDocument command = null;
        var sequences = new List<BsonElement>();
        while (pos < end)
        {
            var kind = body[pos++];
            var size = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos));
            if (kind == 0)
            {
                command = ReadDocument(body, pos, size);
            }
            else
            {
                var sectionEnd = pos + size;
                var p = pos + 4;
                var identifier = ReadCString(body, ref p);
                var docs = new BsonArray();
                while (p < sectionEnd)
                {
                    var docSize = BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(p));
                    docs.Add(ReadDocument(body, p, docSize));
                    p += docSize;
                }
                sequences.Add(new BsonElement(identifier, docs));
            }
            pos += size;
        }
        command ??= new BsonDocument();
        foreach (var sequence in sequences) command[sequence.Name] = sequence.Value;

        var response = commands.Handle(command, id);
        if ((flags & 2) != 0) return null; // moreToCome: the client expects no reply

        var doc = response.ToBson();
        var message = new byte[16 + 4 + 1 + doc.Length];
        WriteHeader(message, requestId, OpMsg);
        message[20] = 0; // section kind 0; flagBits (16..19) stay 0
        doc.CopyTo(message, 21);
        return message;
    }

    // OP_QUERY against "<db>.$cmd": flags, fullCollectionName, numberToSkip, numberToReturn, query.
    private byte[] HandleQuery(byte[] body, int requestId)
    {
        var pos = 4;
        var collectionName = ReadCString(body, ref pos);
        pos += 8;
        var query = ReadDocument(body, pos, BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(pos)));
        if (query.ElementCount > 0 && query.GetElement(0).Name == "$query") query = query["$query"].AsBsonDocument;
        var dot = collectionName.IndexOf('.');
        query["$db"] = dot < 0 ? collectionName : collectionName[..dot];

        var doc = commands.Handle(query, id).ToBson();
        var message = new byte[16 + 20 + doc.Length];
        WriteHeader(message, requestId, OpReply);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(32), 1); // numberReturned; flags, cursorID, startingFrom = 0
        doc.CopyTo(message, 36);
        return message;
    }

    private static void WriteHeader(byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref nextRequestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset, int size) =>
        BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, size).ToArray());

    private static string ReadCString(byte[] buffer, ref int pos)
    {
        var zero = Array.IndexOf(buffer, (byte)0, pos);
        var text = Encoding.UTF8.GetString(buffer, pos, zero - pos);
        pos = zero + 1;
        return text;
    }
}

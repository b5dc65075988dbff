// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// Account/Friendship/* endpoints (Bearer token) and the open action Account/Open (no token).
// A follow is a record "From follows To" with an XFriendshipState (0 None, 1 Pending, 2 Accepted,
// 3 Rejected, 4 Blocked); entities are answered as {id, deleted, state, userId = From, destId = To}.
using System.Text.Json;

namespace xIdentityServerStub;

public static class FriendshipEndpoints
{
    public static void MapFriendshipEndpoints(this WebApplication app, Store s)
    {
        static object Dto(Rel x, bool deleted = false) => new { id = x.Id, deleted, state = x.State, userId = x.From, destId = x.To, user = (object)null, dest = (object)null };
        (User me, User other) Pair(HttpRequest r, string dest)
        {
            User me = s.Caller(r), other = s.Get(dest);
            return me.Id == other.Id ? throw new XErr(400, 102) : (me, other);
        }
        Rel Set(User from, User to, int state)
        {
            Rel x = s.Rel(from, to);
            if (x == null) s.Rels.Add(x = new Rel { Id = s.NextId(), From = from.Id, To = to.Id });
            x.State = state;
            return x;
        }
        bool Drop(Rel x) => x is { State: 1 or 2 or 3 } && s.Rels.Remove(x);
        Rel Need(Rel x, params int[] states) => x != null && states.Contains(x.State) ? x : throw new XErr(404, 200);

        var f = app.MapGroup("Account/Friendship");
        f.MapPost("{dest}/Follow", (string dest, HttpRequest r) =>
        {
            var (me, o) = Pair(r, dest);
            if (s.State(o, me) == 4 || s.State(me, o) == 4) throw new XErr(403, 201);
            return Dto(s.Rel(me, o) is { State: 1 or 2 } x ? x : Set(me, o, 1));
        });
        f.MapPost("{dest}/Cancel", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.Rel(me, o) is { State: 1 } x && s.Rels.Remove(x); });
        f.MapPost("{dest}/UnFollowFollower", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return Drop(s.Rel(o, me)); });
        f.MapPost("{dest}/UnFollowFollowing", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return Drop(s.Rel(me, o)); });
        f.MapPost("{dest}/Block", (string dest, HttpRequest r) =>
        {
            var (me, o) = Pair(r, dest);
            Drop(s.Rel(o, me));
            return Dto(Set(me, o, 4));
        });
        f.MapPost("{dest}/UnBlock", (string dest, HttpRequest r) =>
        {
            var (me, o) = Pair(r, dest);
            Rel x = Need(s.Rel(me, o), 4);
            s.Rels.Remove(x);
            x.State = 0;
            return Dto(x, true);
        });
        f.MapPost("{dest}/AcceptRequest", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); Rel x = Need(s.Rel(o, me), 1); x.State = 2; return Dto(x); });
        f.MapPost("{dest}/RejectRequest", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); Rel x = Need(s.Rel(o, me), 1); x.State = 3; return Dto(x); });
        f.MapGet("{dest}/FriendshipInfo", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.Info(me, o); });
        f.MapGet("{dest}/IsFollower", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.State(o, me) == 2; });
        f.MapGet("{dest}/Follower", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return Dto(Need(s.Rel(o, me), 1, 2, 3, 4)); });
        f.MapGet("{dest}/FollowerState", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.State(o, me); });
        f.MapGet("{dest}/IsFollowing", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.State(me, o) == 2; });
        f.MapGet("{dest}/Following", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return Dto(Need(s.Rel(me, o), 1, 2, 3, 4)); });
        f.MapGet("{dest}/FollowingState", (string dest, HttpRequest r) => { var (me, o) = Pair(r, dest); return s.State(me, o); });

        // Lists of the caller: Followers/Followings are accepted ones, All* every state, *List the user ids.
        foreach (bool followers in new[] { true, false })
        {
            string name = followers ? "Followers" : "Followings";
            IEnumerable<Rel> Mine(HttpRequest r, bool all)
            {
                User me = s.Caller(r);
                return s.Rels.Where(x => (followers ? x.To : x.From) == me.Id && (all || x.State == 2)).ToList();
            }
            f.MapGet(name, (HttpRequest r) => Mine(r, false).Select(x => Dto(x)));
            f.MapGet("All" + name, (HttpRequest r) => Mine(r, true).Select(x => Dto(x)));
            f.MapGet(name + "List", (HttpRequest r) => Mine(r, false).Select(x => followers ? x.From : x.To));
            f.MapGet("Query" + name, (HttpRequest r) =>
            {
                s.Caller(r);
                User d = s.Get(r.Query["destUser"]);
                var friends = s.Rels.Where(x => (followers ? x.To : x.From) == d.Id && x.State == 2).Select(x => (x, u: s.ById(followers ? x.From : x.To)));
                return Store.Page(friends.Select(p => new { avatar = p.u.Avatar, userId = p.u.Id, username = p.u.UserName, lastname = p.u.LastName,
                    firstname = p.u.FirstName, type = followers ? 0 : 1, state = p.x.State }), r);
            });
        }

        // Open action: query "request" = AES-b64 of an XOpenActionRequestDto JSON, header "token" = its Checksum.
        // The answer is a JSON string holding an XOpenActionRequestDto whose Payload is the AES-b64 of the
        // user info (GetUserInfo) or list of them (GetUserInfos, comma-separated ids); its Checksum, also sent
        // as the response header "token", is the md5 hex of that JSON with an empty Checksum.
        app.MapGet("Account/Open", (HttpRequest r, HttpResponse resp) =>
        {
            JsonElement q;
            try { q = JsonDocument.Parse(s.Decrypt(r.Query["request"])).RootElement; } catch { throw new XErr(400, 102); }
            JsonElement Get(string name) => q.EnumerateObject().FirstOrDefault(p => Store.Eq(p.Name, name)).Value;
            string Str(string name) => Get(name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
            string token = r.Headers["token"], action = Str("Action"), payload = Str("Payload"), timestamp = Str("Timestamp");
            if (string.IsNullOrEmpty(token) || token != Str("Checksum")) throw new XErr(400, 105);
            if (!long.TryParse(timestamp, out long ts) || ts < Store.Now) throw new XErr(400, 403); // unix seconds, as xCommons ToTimestamp
            object Info(User u) => new { Username = u.UserName, Firstname = u.FirstName, Lastname = u.LastName, Avatar = u.Avatar };
            object info = action switch
            {
                "GetUserInfo" => Info(s.Get(payload)),
                "GetUserInfos" => (payload ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(s.Find).Where(u => u != null).Select(Info).ToList(),
                _ => throw new XErr(400, 103),
            };
            var reply = new Dictionary<string, object> { ["Action"] = action, ["Payload"] = s.Encrypt(JsonSerializer.Serialize(info, Store.Plain)),
                ["Checksum"] = "", ["Device"] = Get("Device") is { ValueKind: JsonValueKind.Object } d ? d : null, ["Timestamp"] = timestamp };
            reply["Checksum"] = Store.Md5Hex(JsonSerializer.Serialize(reply, Store.Plain));
            resp.Headers["token"] = (string)reply["Checksum"];
            return Results.Json(JsonSerializer.Serialize(reply, Store.Plain), Store.Plain);
        });
    }
}

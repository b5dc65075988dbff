// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// Account/* endpoints for profiles, avatars, user queries and bans. All need a Bearer token.
using System.Text.Json;

namespace xIdentityServerStub;

public static class ProfileEndpoints
{
    public static void MapProfileEndpoints(this WebApplication app, Store s)
    {
        static bool Detail(HttpRequest r) => bool.TryParse(r.Query["ContainsDetail"], out bool d) && d;
        var p = app.MapGroup("Account/Profile");

        p.MapGet("{ids}/GetNames", (string ids, HttpRequest r) =>
        {
            s.Caller(r);
            return ids.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(s.Find).Where(u => u != null).Select(u => u.UserName).ToList();
        });
        p.MapPost("GetNameIds", (Body b, HttpRequest r) =>
        {
            s.Caller(r);
            return (b.Ids ?? new()).Select(s.Find).Where(u => u != null).Select(u => new { id = u.Id, userName = u.UserName }).ToList();
        });
        p.MapGet("{usp}", (string usp, HttpRequest r) => s.Profile(s.Get(usp), s.Caller(r)));

        // Headers "role"/"forceRole": forceRole=true keeps users holding that role, false those of that rank or higher.
        p.MapGet("Query", (HttpRequest r) =>
        {
            User me = s.Caller(r);
            string role = r.Headers["role"];
            bool force = bool.TryParse(r.Headers["forceRole"], out bool f) && f;
            int rank = Array.IndexOf(Store.RoleRanks, role?.ToLowerInvariant());
            var users = s.Users.Where(u => u.Registered && (string.IsNullOrEmpty(role) ||
                (force ? u.Roles.Contains(role) : rank >= 0 && u.Roles.Any(x => Array.IndexOf(Store.RoleRanks, x) >= rank))));
            return Store.Page(users.Select(u => s.Profile(u, me, Detail(r))), r);
        });
        app.MapGet("Account/OpenToSearch/Query", (HttpRequest r) =>
        {
            User me = s.Caller(r);
            return Store.Page(s.Users.Where(u => u.Registered && u.OpenToSearch).Select(u => s.Profile(u, me, Detail(r))), r);
        });

        p.MapGet("Avatars/Query/{usp}", (string usp, HttpRequest r) =>
        {
            s.Caller(r);
            User u = s.Get(usp);
            return Store.Page(s.Images.Where(i => i.UserId == u.Id).Select(Store.ImageDto), r);
        });

        p.MapPost("Update/{usp}", (string usp, Body b, HttpRequest r) => Update(usp, b, r, false));
        p.MapPost("{usp}", (string usp, Body b, HttpRequest r) => Update(usp, b, r, true));
        // Update keeps what the request leaves null; the full update takes every member. Roles, ban,
        // enabled and confirmed flags change only when an admin asks.
        object Update(string usp, Body b, HttpRequest r, bool full)
        {
            User me = s.Caller(r), u = s.Get(usp);
            Store.Actor(me, u);
            T Pick<T>(T v, T old) => full || v != null ? v : old;
            string email = Pick(b.Email, u.Email), phone = Pick(b.PhoneNumber, u.PhoneNumber);
            if (email != null && s.Users.Any(x => x != u && Store.Eq(x.Email, email))) throw new XErr(400, 310);
            if (phone != null && s.Users.Any(x => x != u && x.PhoneNumber == phone)) throw new XErr(400, 309);
            (u.Email, u.PhoneNumber, u.FirstName, u.LastName) = (email, phone, Pick(b.FirstName, u.FirstName), Pick(b.LastName, u.LastName));
            (u.Avatar, u.Bio, u.CoverImage, u.DateOfBirth) = (Pick(b.Avatar, u.Avatar), Pick(b.Bio, u.Bio), Pick(b.CoverImage, u.CoverImage), Pick(b.DateOfBirth, u.DateOfBirth));
            u.Gender = b.Gender switch
            {
                { ValueKind: JsonValueKind.Number } n => n.GetInt32(),
                { ValueKind: JsonValueKind.String } t => int.TryParse(t.GetString(), out int g) ? g : Store.Eq(t.GetString(), "Female") ? 1 : 0,
                _ => full ? 0 : u.Gender,
            };
            u.OpenToSearch = b.OpenToSearch;
            if (Store.IsAdmin(me))
            {
                (u.EmailConfirmed, u.PhoneNumberConfirmed) = (b.EmailConfirmed ?? (!full && u.EmailConfirmed), b.PhoneNumberConfirmed ?? (!full && u.PhoneNumberConfirmed));
                (u.IsEnabled, u.IsBanned) = (b.IsEnable ?? (!full && u.IsEnabled), b.IsBanned ?? (!full && u.IsBanned));
                if (full || b.Roles?.Count > 0) u.Roles = b.Roles ?? new();
            }
            return s.Profile(u, me);
        }

        p.MapPost("Avatar", async (HttpRequest r) => await AddImages(r, "file"));
        p.MapPost("Avatars", async (HttpRequest r) => await AddImages(r, "files"));
        async Task<object> AddImages(HttpRequest r, string field)
        {
            User me = s.Caller(r);
            var files = (await r.ReadFormAsync()).Files.GetFiles(field);
            if (files.Count == 0) throw new XErr(400, 500);
            foreach (var f in files) await s.AddImage(me, f);
            return s.Profile(me, me);
        }
        p.MapPost("Avatars/{id:int}/Set", (int id, HttpRequest r) =>
        {
            User me = s.Caller(r);
            Img i = s.Images.FirstOrDefault(x => x.Id == id && x.UserId == me.Id) ?? throw new XErr(404, 200);
            me.Avatar = "/avatars/" + i.Id;
            return s.Profile(me, me);
        });
        p.MapDelete("Avatars/{ids}", (string ids, HttpRequest r) =>
        {
            User me = s.Caller(r);
            var gone = ids.Split(',', StringSplitOptions.TrimEntries).Select(x => int.TryParse(x, out int n) ? n : 0).ToHashSet();
            if (s.Images.RemoveAll(i => i.UserId == me.Id && gone.Contains(i.Id)) == 0) throw new XErr(404, 200);
            if (me.Avatar != null && !s.Images.Any(i => "/avatars/" + i.Id == me.Avatar))
                me.Avatar = s.Images.LastOrDefault(i => i.UserId == me.Id) is { } last ? "/avatars/" + last.Id : null;
            return s.Profile(me, me);
        });

        app.MapPost("Account/Ban", (Body b, HttpRequest r) => Ban(b, r, true));
        app.MapPost("Account/UnBan", (Body b, HttpRequest r) => Ban(b, r, false));
        List<string> Ban(Body b, HttpRequest r, bool banned)
        {
            if (!Store.IsAdmin(s.Caller(r))) throw new XErr(403, 201);
            var users = (b.Ids ?? new()).Select(s.Find).Where(u => u != null).ToList();
            users.ForEach(u => u.IsBanned = banned);
            return users.Select(u => u.Id).ToList();
        }
        app.MapGet("Account/IsBanned/{usp}", (string usp, HttpRequest r) => { s.Caller(r); return s.Get(usp).IsBanned; });
    }
}

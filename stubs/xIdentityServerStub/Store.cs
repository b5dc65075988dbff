// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// Settings and users come from appsettings.json (section "Stub"); all other state lives in this
// class, in memory, and is lost on restart.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace xIdentityServerStub;

public class StubSettings
{
    public string Url { get; set; } = "https://localhost:5443";
    public string Authority { get; set; }
    public string CertFile { get; set; } = ".certs/localhost.crt";
    public string KeyFile { get; set; } = ".certs/localhost.key";
    public int TokenLifetimeSeconds { get; set; } = 3600;
    public int RefreshTokenLifetimeSeconds { get; set; } = 86400;
    public int ActionTokenLifetimeSeconds { get; set; } = 3600;
    public string ScopeTokenType { get; set; } = "Reference";
    public string Audience { get; set; } = "xapi"; // the API a JWT access token is issued for (aud)
    public List<string> Scopes { get; set; } = new();
    public Dictionary<string, string> ApiClients { get; set; } = new();
    public string XRevisionSecretKey { get; set; } = "";
    public string VerificationCode { get; set; } = "";
    public List<User> Users { get; set; } = new();
    public User NewUser { get; set; } = new(); // roles, scopes and token type given to users who register
    public string Issuer => (string.IsNullOrEmpty(Authority) ? Url : Authority).TrimEnd('/');
}

public class User
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string UserName { get; set; }
    public string Password { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string PhoneNumber { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Scopes { get; set; } = new();
    public bool IsBanned { get; set; }
    public bool IsEnabled { get; set; } = true;
    public string TokenType { get; set; } = "Reference";
    public int? TokenLifetimeSeconds { get; set; } // this user's access tokens, else Stub:TokenLifetimeSeconds
    public string Audience { get; set; } // the API of this user's JWT access tokens, else Stub:Audience
    public bool EmailConfirmed { get; set; }
    public bool PhoneNumberConfirmed { get; set; }
    public bool OpenToSearch { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public DateTime CreationDate { get; set; } = DateTime.UtcNow;
    public DateTime? LastLogin { get; set; }
    public string Avatar { get; set; }
    public int Gender { get; set; }
    public string Bio { get; set; }
    public string CoverImage { get; set; }
    public bool Registered { get; set; } = true; // false while a registration is unfinished
}

public class Tok { public string Access, Refresh, UserId, Kind; public List<string> Scopes; public long Exp, RefreshExp; }
public class Act { public string Token, Purpose, UserId, Value; public DateTime Expiration; }
public class Img { public int Id; public string UserId, Name, ContentType; public byte[] Data; public DateTime CreationDate; }
public class Rel { public int Id, State; public string From, To; } // From follows To; State: XFriendshipState 0-4

/// <summary>Any JSON body the client sends (RestSharp, PascalCase); unknown members are ignored.</summary>
public class Body
{
    public string UserSelectBy { get; set; }
    public string Password { get; set; }
    public string NewPassword { get; set; }
    public JsonElement? Device { get; set; }
    public string ActionToken { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public DateTime? DateOfBirth { get; set; }
    public string UserId { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string MobileNumber { get; set; }
    public string EmailVerificationCode { get; set; }
    public string MobileVerificationCode { get; set; }
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
    public List<string> Ids { get; set; }
    public bool? EmailConfirmed { get; set; }
    public string PhoneNumber { get; set; }
    public bool? PhoneNumberConfirmed { get; set; }
    public string Avatar { get; set; }
    public DateTime? CreationDate { get; set; }
    public DateTime? LastLogin { get; set; }
    public JsonElement? Gender { get; set; }
    public bool? IsEnable { get; set; }
    public bool? IsBanned { get; set; }
    public string Bio { get; set; }
    public string CoverImage { get; set; }
    public bool OpenToSearch { get; set; }
    public List<string> Roles { get; set; }
    public string Usp => new[] { UserId, UserName, Email, MobileNumber }.FirstOrDefault(v => !string.IsNullOrEmpty(v));
}

/// <summary>An error answered as XError {id, message} with an HTTP status.</summary>
public class XErr(int status, int id) : Exception(Texts.GetValueOrDefault(id, "Error ..."))
{
    public int Status => status;
    public int Id => id;
    static readonly Dictionary<int, string> Texts = new()
    {
        [102] = "Bad Request ...", [103] = "Invalid Args ...", [105] = "Invalid Token ...", [106] = "Invalid Verification Code ...",
        [109] = "Invalid Password ...", [111] = "Invalid Device ...", [114] = "Invalid Username ...", [200] = "Not Found ...",
        [201] = "Not Allowed ...", [202] = "Not Authorized ...", [301] = "Login Failed ...", [302] = "User Registered Before ...",
        [306] = "Passwords Same ...", [309] = "Mobile In Used ...", [310] = "Email In Used ...", [403] = "Expired Date ...", [500] = "Empty File ...",
    };
}

public class Store(StubSettings s)
{
    public StubSettings S => s;
    public List<User> Users { get; } = s.Users;
    public Dictionary<string, Tok> Tokens { get; } = new();
    public Dictionary<string, Tok> Refreshes { get; } = new();
    public Dictionary<string, Act> Actions { get; } = new();
    public List<Img> Images { get; } = new();
    public List<Rel> Rels { get; } = new();
    public RSA Rsa { get; } = RSA.Create(2048);
    public string Kid { get; } = Guid.NewGuid().ToString("N");
    int nextId;
    public int NextId() => ++nextId;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static readonly string[] RoleRanks = { "user", "agent", "reporter_assistant", "reporter", "actuary_assistant", "actuary",
        "chief_clerk_assistant", "chief_clerk", "journalist", "responsible_manager", "admin" };

    public static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    public static string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    public static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    public static string Md5Hex(string v) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(v ?? ""))).ToLowerInvariant();
    public static bool IsAdmin(User u) => u.Roles.Contains("admin");

    /// <summary>Finds a registered user by id, user name, e-mail or mobile number.</summary>
    public User Find(string p) => string.IsNullOrEmpty(p) ? null : Users.FirstOrDefault(u => u.Registered &&
        (u.Id == p || Eq(u.UserName, p) || Eq(u.Email, p) || u.PhoneNumber == p));
    public User Get(string p) => Find(p) ?? throw new XErr(404, 200);
    public User ById(string id) => id == null ? null : Users.FirstOrDefault(u => u.Id == id);
    public bool InUse(string v) => Users.Any(u => Eq(u.UserName, v) || Eq(u.Email, v) || u.PhoneNumber == v);

    public Tok Live(string access) => access != null && Tokens.TryGetValue(access, out var t) && t.Exp > Now ? t : null;

    /// <summary>The user behind the Bearer token (reference or JWT, as issued here), or 401.</summary>
    public User Caller(HttpRequest r)
    {
        string h = r.Headers.Authorization.ToString();
        Tok t = h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? Live(h[7..].Trim()) : null;
        return ById(t?.UserId) ?? throw new XErr(401, 202);
    }

    public static void Actor(User caller, User target)
    {
        if (caller.Id != target.Id && !IsAdmin(caller)) throw new XErr(403, 201);
    }

    /// <summary>Issues an access token of the given kind ("Jwt" or reference) and a refresh token.</summary>
    public Tok Issue(string userId, List<string> scopes, string kind)
    {
        var t = new Tok { UserId = userId, Scopes = scopes, Kind = kind, Exp = Now + (ById(userId)?.TokenLifetimeSeconds ?? s.TokenLifetimeSeconds),
            RefreshExp = Now + s.RefreshTokenLifetimeSeconds, Refresh = Rand() };
        t.Access = Eq(kind, "Jwt") ? Jwt(Claims(t, true)) : Rand();
        Tokens[t.Access] = t;
        Refreshes[t.Refresh] = t;
        return t;
    }

    public static object TokenResponse(Tok t) => new { accessToken = t.Access, refreshToken = t.Refresh, expiresAt = t.Exp };

    /// <summary>Claims of a token from the current user state; scope is an array in a JWT and a string in introspection.</summary>
    public Dictionary<string, object> Claims(Tok t, bool jwt)
    {
        User u = ById(t.UserId);
        var c = new Dictionary<string, object>
        {
            ["iss"] = s.Issuer, ["exp"] = t.Exp, ["iat"] = t.Exp - s.TokenLifetimeSeconds, ["client_id"] = "xIdentityServerStub",
            ["scope"] = jwt ? t.Scopes : string.Join(' ', t.Scopes),
        };
        if (jwt) { c["nbf"] = c["iat"]; c["jti"] = Guid.NewGuid().ToString("N"); c["aud"] = u?.Audience ?? s.Audience; }
        if (u != null)
        {
            c["sub"] = u.Id; c["unique_name"] = u.UserName; c["name"] = u.UserName; c["given_name"] = u.FirstName;
            c["family_name"] = u.LastName; c["email"] = u.Email; c["phone_number"] = u.PhoneNumber; c["role"] = u.Roles;
            c["is_banned"] = u.IsBanned.ToString(); c["is_enabled"] = u.IsEnabled.ToString();
            c["email_verified"] = u.EmailConfirmed.ToString(); c["phone_number_verified"] = u.PhoneNumberConfirmed.ToString();
        }
        return c.Where(kv => kv.Value != null).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public static readonly JsonSerializerOptions Plain = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    string Jwt(Dictionary<string, object> claims)
    {
        string head = B64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", kid = Kid, typ = "at+jwt" }, Plain));
        string body = B64Url(JsonSerializer.SerializeToUtf8Bytes(claims, Plain));
        byte[] sig = Rsa.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return head + "." + body + "." + B64Url(sig);
    }

    public object NewAction(string purpose, string userId, string value = null)
    {
        var a = new Act { Token = Rand(), Purpose = purpose, UserId = userId, Value = value,
            Expiration = DateTime.UtcNow.AddSeconds(s.ActionTokenLifetimeSeconds) };
        Actions[a.Token] = a;
        return ActionResponse(a);
    }

    public static object ActionResponse(Act a) => new { token = a.Token, expiration = a.Expiration };

    /// <summary>A live action token of the given purpose, or 400 InvalidToken.</summary>
    public Act Action(string token, string purpose) => token != null && Actions.TryGetValue(token, out var a) &&
        a.Purpose == purpose && a.Expiration > DateTime.UtcNow ? a : throw new XErr(400, 105);

    public async Task<Img> AddImage(User u, IFormFile f)
    {
        if (f == null || f.Length == 0) throw new XErr(400, 500);
        using var ms = new MemoryStream();
        await f.CopyToAsync(ms);
        var i = new Img { Id = NextId(), UserId = u.Id, Name = f.FileName, ContentType = f.ContentType, Data = ms.ToArray(), CreationDate = DateTime.UtcNow };
        Images.Add(i);
        u.Avatar = "/avatars/" + i.Id;
        return i;
    }

    // AES-CBC/PKCS7 as in 009 XSecurityProvider: key = first 32, IV = first 16 bytes of UTF-8(md5 hex of XRevisionSecretKey).
    Aes Cipher()
    {
        var a = Aes.Create();
        byte[] k = Encoding.UTF8.GetBytes(Md5Hex(s.XRevisionSecretKey));
        (a.Key, a.IV) = (k[..32], k[..16]);
        return a;
    }
    public string Encrypt(string text) { using var a = Cipher(); return Convert.ToBase64String(a.EncryptCbc(Encoding.UTF8.GetBytes(text), a.IV)); }
    public string Decrypt(string b64) { using var a = Cipher(); return Encoding.UTF8.GetString(a.DecryptCbc(Convert.FromBase64String(b64), a.IV)); }

    /// <summary>XUserProfileDto of a user; friendshipInfo is seen from the caller.</summary>
    public object Profile(User u, User caller = null, bool detail = true) => new
    {
        userId = u.Id, userName = u.UserName, email = u.Email, emailConfirmed = u.EmailConfirmed, phoneNumber = u.PhoneNumber,
        phoneNumberConfirmed = u.PhoneNumberConfirmed, firstName = u.FirstName, lastName = u.LastName, dateOfBirth = u.DateOfBirth,
        creationDate = u.CreationDate, lastLogin = u.LastLogin, avatar = u.Avatar, gender = u.Gender, bio = u.Bio,
        coverImage = u.CoverImage, openToSearch = u.OpenToSearch, friendshipInfo = detail && caller != null ? Info(caller, u) : null,
        isEnable = u.IsEnabled, isBanned = u.IsBanned, roles = u.Roles,
        avatars = detail ? Images.Where(i => i.UserId == u.Id).Select(ImageDto).ToList() : new List<ImageView>(),
    };

    public record ImageView(int id, bool deleted, string userId, string name, string thumb, string path, string thumbPath, DateTime creationDate);
    public static ImageView ImageDto(Img i) => new(i.Id, false, i.UserId, i.Name, i.Name, "/avatars/" + i.Id, "/avatars/" + i.Id, i.CreationDate);

    public Rel Rel(User from, User to) => Rels.FirstOrDefault(r => r.From == from.Id && r.To == to.Id);
    public int State(User from, User to) => Rel(from, to)?.State ?? 0;

    /// <summary>XFriendshipInfoDto of other, seen from me.</summary>
    public object Info(User me, User other) => new
    {
        userId = other.Id, isFollower = State(other, me) == 2, isFollowing = State(me, other) == 2,
        followerState = State(other, me), followingState = State(me, other),
        followers = Rels.Count(r => r.To == other.Id && r.State == 2), followings = Rels.Count(r => r.From == other.Id && r.State == 2),
    };

    /// <summary>XQueryResult of the items, using the XQuery query string (Filter, SortBy, IsAscending, Page, PageSize).</summary>
    public static object Page<T>(IEnumerable<T> all, HttpRequest r)
    {
        var q = r.Query;
        List<T> items = all.ToList();
        string filter = q["Filter"];
        List<T> hits = string.IsNullOrEmpty(filter) ? items : items.Where(x => x.GetType().GetProperties().Any(p => p.PropertyType == typeof(string) &&
            (p.GetValue(x) as string)?.Contains(filter, StringComparison.OrdinalIgnoreCase) == true)).ToList();
        string sortBy = q["SortBy"];
        var props = hits.FirstOrDefault()?.GetType().GetProperties() ?? [];
        var key = string.IsNullOrEmpty(sortBy) ? null : props.FirstOrDefault(p => Eq(p.Name, sortBy)) ??
            props.FirstOrDefault(p => p.Name.EndsWith(sortBy, StringComparison.OrdinalIgnoreCase)); // "Id" sorts profiles by userId
        if (key != null)
        {
            hits = hits.OrderBy(x => key.GetValue(x), Comparer<object>.Default).ToList();
            if (bool.TryParse(q["IsAscending"], out bool asc) && !asc) hits.Reverse();
        }
        int page = int.TryParse(q["Page"], out int p1) && p1 > 0 ? p1 : 1;
        int size = int.TryParse(q["PageSize"], out int p2) && p2 > 0 ? p2 : Math.Max(hits.Count, 1);
        int Pages(int n) => (n + size - 1) / size;
        return new { items = hits.Skip((page - 1) * size).Take(size), page, pageSize = size, totalPages = Pages(items.Count),
            totalFilteredPages = Pages(hits.Count), totalFilteredItems = hits.Count, totalItems = items.Count };
    }
}

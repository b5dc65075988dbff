// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// Account/* endpoints that issue tokens: login, authenticate, refresh and scope tokens.
namespace xIdentityServerStub;

public static class TokenEndpoints
{
    public static void MapTokenEndpoints(this WebApplication app, Store s)
    {
        User CheckLogin(Body b)
        {
            User u = s.Get(b.UserSelectBy);
            if (u.Password != b.Password) throw new XErr(401, 301);
            u.LastLogin = DateTime.UtcNow;
            return u;
        }

        app.MapPost("Account/Login", (Body b) =>
        {
            if (b.Device is not { ValueKind: System.Text.Json.JsonValueKind.Object }) throw new XErr(400, 111);
            User u = CheckLogin(b);
            Tok t = s.Issue(u.Id, u.Scopes, u.TokenType);
            return new { accessToken = t.Access, refreshToken = t.Refresh, expiresAt = t.Exp, profile = s.Profile(u, u) };
        });

        app.MapPost("Account/Authenticate", (Body b) =>
        {
            User u = CheckLogin(b);
            return Store.TokenResponse(s.Issue(u.Id, u.Scopes, u.TokenType));
        });

        // The access token may have expired; the refresh token (body, else header) identifies the pair.
        // A bad refresh token answers 400 InvalidToken.
        app.MapPost("Account/RefreshTokens", (Body b, HttpRequest r) =>
        {
            string refresh = string.IsNullOrEmpty(b?.RefreshToken) ? r.Headers["refresh_token"].FirstOrDefault() : b.RefreshToken;
            if (refresh == null || !s.Refreshes.TryGetValue(refresh, out Tok old) || old.RefreshExp <= Store.Now ||
                (!string.IsNullOrEmpty(b?.AccessToken) && b.AccessToken != old.Access)) throw new XErr(400, 105);
            s.Refreshes.Remove(old.Refresh);
            s.Tokens.Remove(old.Access);
            return Store.TokenResponse(s.Issue(old.UserId, old.Scopes, old.Kind));
        });

        // Scope token without a user: header "scope" holds one or more space-separated scopes out of Stub:Scopes.
        app.MapPost("Account/RequestScopeAccessToken", (HttpRequest r) =>
        {
            var scopes = r.Headers["scope"].ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries).Distinct().ToList();
            if (scopes.Count == 0 || scopes.Any(x => !s.S.Scopes.Contains(x))) throw new XErr(400, 103);
            return Store.TokenResponse(s.Issue(null, scopes, s.S.ScopeTokenType));
        });
    }
}

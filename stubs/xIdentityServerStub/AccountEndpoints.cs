// Plain stand-in identity server for local runs and tests, not a real sign-in service.
// Account/* endpoints for passwords, registration and confirmation. Action tokens live in memory;
// the verification "sent" for a mobile number or e-mail is Stub:VerificationCode.
namespace xIdentityServerStub;

public static class AccountEndpoints
{
    public static void MapAccountEndpoints(this WebApplication app, Store s)
    {
        static string IdOrName(Body b) => string.IsNullOrEmpty(b.UserId) ? b.UserName : b.UserId;
        User Checked(string usp, string password)
        {
            User u = s.Get(usp);
            return u.Password == password ? u : throw new XErr(400, 109);
        }

        app.MapPost("Account/ChangePassword", (Body b, HttpRequest r) =>
        {
            User me = s.Caller(r), u = string.IsNullOrEmpty(b.Usp) ? me : s.Get(b.Usp);
            Store.Actor(me, u);
            if (u.Password != b.Password || string.IsNullOrEmpty(b.NewPassword)) throw new XErr(400, 109);
            if (b.NewPassword == b.Password) throw new XErr(400, 306);
            u.Password = b.NewPassword;
            return true;
        });

        app.MapPost("Account/RequestResetPassword", (Body b) => s.NewAction("reset", s.Get(IdOrName(b)).Id));
        app.MapPost("Account/ResetPassword", (Body b) =>
        {
            Act a = s.Action(b.ActionToken, "reset");
            if (string.IsNullOrEmpty(b.NewPassword)) throw new XErr(400, 109);
            s.ById(a.UserId).Password = b.NewPassword;
            return s.Actions.Remove(a.Token);
        });

        app.MapGet("Account/CanRegisterUserName/{v}", (string v) => !s.InUse(v));
        app.MapGet("Account/CanRegisterEmail/{v}", (string v) => !s.InUse(v));
        app.MapGet("Account/CanRegisterMobileNumber/{v}", (string v) => !s.InUse(v));
        app.MapGet("Account/IsConfirmedEmail", (HttpRequest r) => s.Caller(r).EmailConfirmed);
        app.MapGet("Account/IsConfirmedMobile", (HttpRequest r) => s.Caller(r).PhoneNumberConfirmed);

        app.MapPost("Account/InviteUser", (Body b, HttpRequest r) =>
        {
            User me = s.Caller(r);
            if (string.IsNullOrEmpty(b.Email)) throw new XErr(400, 103);
            if (s.InUse(b.Email)) throw new XErr(400, 310);
            return s.NewAction("invite", me.Id, b.Email);
        });

        // Registration: RequestRegistration makes an unfinished user and a "register" token, which
        // AddAccountInfo, AttachProfileImage, FinishRegistration and ConfirmRegistration take.
        app.MapPost("Account/RequestRegistration", (Body b) =>
        {
            if (string.IsNullOrEmpty(b.FirstName) || string.IsNullOrEmpty(b.LastName)) throw new XErr(400, 103);
            string email = b.Email;
            if (!string.IsNullOrEmpty(b.ActionToken)) { Act invite = s.Action(b.ActionToken, "invite"); email = invite.Value; s.Actions.Remove(invite.Token); }
            if (!string.IsNullOrEmpty(email) && s.InUse(email)) throw new XErr(400, 310);
            User t = s.S.NewUser;
            var u = new User { Registered = false, IsEnabled = false, FirstName = b.FirstName, LastName = b.LastName, Email = email,
                DateOfBirth = b.DateOfBirth, Roles = new(t.Roles), Scopes = new(t.Scopes), TokenType = t.TokenType };
            s.Users.Add(u);
            return s.NewAction("register", u.Id);
        });

        Act Draft(string token, out User u)
        {
            Act a = s.Action(token, "register");
            u = s.ById(a.UserId);
            return u.Registered ? throw new XErr(400, 302) : a;
        }

        app.MapPost("Account/AddAccountInfo", (Body b) =>
        {
            Act a = Draft(b.ActionToken, out User u);
            if (string.IsNullOrEmpty(b.UserName) || string.IsNullOrEmpty(b.Password)) throw new XErr(400, 103);
            if (!Store.Eq(u.UserName, b.UserName) && s.InUse(b.UserName)) throw new XErr(400, 114);
            (u.UserName, u.Password) = (b.UserName, b.Password);
            return Store.ActionResponse(a);
        });

        app.MapPost("Account/AttachProfileImage", async (HttpRequest r) =>
        {
            var form = await r.ReadFormAsync();
            Act a = Draft(form["actionToken"], out User u);
            await s.AddImage(u, form.Files.GetFile("file"));
            return Store.ActionResponse(a);
        });

        app.MapPost("Account/FinishRegistration", (Body b) =>
        {
            Act a = Draft(b.ActionToken, out User u);
            if (u.UserName == null) throw new XErr(400, 114);
            if (u.Password != b.Password) throw new XErr(400, 109);
            u.Registered = true;
            return Store.ActionResponse(a);
        });

        app.MapPost("Account/RequestConfirmRegistration", (Body b) => s.NewAction("register", Checked(b.Usp, b.Password).Id));
        app.MapPost("Account/ConfirmRegistration", (Body b) =>
        {
            Act a = s.Action(b.ActionToken, "register");
            User u = s.ById(a.UserId);
            if (!u.Registered) throw new XErr(400, 102);
            u.IsEnabled = true;
            return s.Actions.Remove(a.Token);
        });

        // Mobile number and e-mail: request a token for the new value, then confirm it with the code.
        app.MapPost("Account/RequestConfirmMobile", (Body b) => Request("mobile", b, b.MobileNumber, 309));
        app.MapPost("Account/RequestConfirmEmail", (Body b) => Request("email", b, b.Email, 310));
        object Request(string purpose, Body b, string value, int inUse)
        {
            User u = Checked(IdOrName(b), b.Password);
            if (string.IsNullOrEmpty(value)) throw new XErr(400, 103);
            if (s.Users.Any(x => x != u && (Store.Eq(x.Email, value) || x.PhoneNumber == value))) throw new XErr(400, inUse);
            return s.NewAction(purpose, u.Id, value);
        }

        app.MapPost("Account/ConfirmMobileNumber", (Body b) => Confirm("mobile", b.ActionToken, b.MobileVerificationCode));
        app.MapPost("Account/ConfirmEmailAddress", (Body b) => Confirm("email", b.ActionToken, b.EmailVerificationCode));
        object Confirm(string purpose, string token, string code)
        {
            Act a = s.Action(token, purpose);
            if (string.IsNullOrEmpty(code) || code != s.S.VerificationCode) throw new XErr(400, 106);
            User u = s.ById(a.UserId);
            if (purpose == "mobile") (u.PhoneNumber, u.PhoneNumberConfirmed) = (a.Value, true);
            else (u.Email, u.EmailConfirmed) = (a.Value, true);
            s.Actions.Remove(a.Token);
            return Store.ActionResponse(a);
        }
    }
}

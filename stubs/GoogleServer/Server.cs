// Stands in for Google's sign-in (authorize, token, userinfo, logout) and Drive v3 hosts on 127.0.0.1:
// https://HOST/PATH is served as {BaseUrl}/HOST/PATH; each account's files live in dataDir/{e-mail}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace GoogleServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var s = Server.Start(args.Length > 0 ? int.Parse(args[0]) : 5199, args.Length > 1 ? args[1]
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".xforms", "google"));
            Console.WriteLine("Google replacement at " + s.BaseUrl + ", data in " + s.DataDir);
            s.App.WaitForShutdown();
        }
    }

    public partial class Server : IDisposable
    {
        internal WebApplication App;
        readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        readonly Dictionary<string, string> codes = new Dictionary<string, string>();
        Dictionary<string, string> tokens;
        public string BaseUrl { get; private set; }
        public string DataDir { get; private set; }

        public static Server Start(int port, string dataDir)
        {
            Directory.CreateDirectory(dataDir);
            var s = new Server { DataDir = Path.GetFullPath(dataDir) };
            s.tokens = File.Exists(s.TokenFile) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(s.TokenFile)) : new Dictionary<string, string>();
            var b = WebApplication.CreateSlimBuilder();
            b.Logging.ClearProviders();
            b.WebHost.UseUrls("http://127.0.0.1:" + port);
            s.App = b.Build();
            s.App.Run(s.Handle);
            Task.Run(() => s.App.StartAsync()).GetAwaiter().GetResult();
            s.BaseUrl = s.App.Urls.First().TrimEnd('/');
            return s;
        }
        public void Stop() => Task.Run(() => App.StopAsync()).GetAwaiter().GetResult();
        public void Dispose() { Stop(); ((IDisposable)App).Dispose(); }

        /// <summary>Every file's metadata in an account (the root folder included).</summary>
        public List<Meta> Files(string email) => new Acct(DataDir, email).All();
        public byte[] Content(string email, string id) { var a = new Acct(DataDir, email); var m = a.Get(id); return m == null ? null : a.Head(m); }

        string TokenFile => Path.Combine(DataDir, "tokens.json");
        internal static string Rand() => Convert.ToHexString(RandomNumberGenerator.GetBytes(14)).ToLowerInvariant();

        async Task Handle(HttpContext c)
        {
            var seg = c.Request.Path.Value.Trim('/').Split('/');
            bool hosted = seg[0].Contains('.');
            string host = hosted ? seg[0] : "www.googleapis.com", path = string.Join("/", seg.Skip(hosted ? 1 : 0));
            await gate.WaitAsync();
            try
            {
                if (host == "accounts.google.com" && path.EndsWith("auth")) Authorize(c);
                else if (path.EndsWith("token") && c.Request.Method == "POST") await Token(c);
                else if (path.Contains("userinfo")) await UserInfo(c);
                else if (host == "accounts.google.com") { c.Response.ContentType = "text/html"; await c.Response.WriteAsync("<html><body>Signed out.</body></html>"); }
                else if (host == "drive.google.com" || host == "lh3.googleusercontent.com") await Public(c, c.Request.Query["id"].FirstOrDefault() ?? seg.Last());
                else if (path.StartsWith("drive/v3/") || path.StartsWith("upload/drive/v3/")) await Drive(c, path);
                else await Error(c, 404, "notFound", "Not Found");
            }
            catch (Exception e) { Console.Error.WriteLine(e); await Error(c, 500, "backendError", e.Message); }
            finally { gate.Release(); }
        }

        void Authorize(HttpContext c)
        {
            var q = c.Request.Query;
            string hint = q["login_hint"], state = Uri.EscapeDataString(q["state"].ToString()), to = q["redirect_uri"];
            // Real Google sign-in shows its own page where the user picks or enters an account.
            // This stub asks for no password and signs in whatever account login_hint names at
            // once. Without a hint it redirects straight back with error=access_denied.
            if (string.IsNullOrEmpty(hint)) { c.Response.Redirect(to + "?error=access_denied&state=" + state); return; }
            var code = "4" + Rand();
            codes[code] = hint;
            c.Response.Redirect(to + "?code=" + code + "&state=" + state);
        }

        async Task Token(HttpContext c)
        {
            var f = await c.Request.ReadFormAsync();
            string email = null, grant = f["grant_type"], code = f["code"], refresh = f["refresh_token"];
            // Google access tokens stop working once expires_in seconds pass. Here they stay valid
            // for as long as tokens.json keeps them, so the 3599 is never enforced.
            var o = new Dictionary<string, object> { ["expires_in"] = 3599, ["token_type"] = "Bearer", ["scope"] = "https://www.googleapis.com/auth/drive email" };
            // Google's token endpoint also checks client_id, client_secret and redirect_uri. This
            // stub ignores all three and checks only the grant type and the code or refresh token
            // it issued itself.
            if (grant == "authorization_code" && code != null && codes.Remove(code, out email))
                tokens[(string)(o["refresh_token"] = "1" + Rand() + Rand())] = email;
            else if (grant != "refresh_token" || refresh == null || !refresh.StartsWith("1") || !tokens.TryGetValue(refresh, out email))
            {
                await Json(c, 400, new { error = "invalid_grant", error_description = "Bad Request" });
                return;
            }
            tokens[(string)(o["access_token"] = "ya29." + Rand() + Rand())] = email;
            File.WriteAllText(TokenFile, JsonSerializer.Serialize(tokens));
            await Json(c, 200, o);
        }

        string Account(HttpContext c)
        {
            string h = c.Request.Headers.Authorization, t = h != null && h.StartsWith("Bearer ") ? h.Substring(7)
                : c.Request.Query["access_token"].FirstOrDefault() ?? c.Request.Query["oauth_token"].FirstOrDefault();
            return t != null && t.StartsWith("ya29.") && tokens.TryGetValue(t, out var e) ? e : null;
        }

        async Task UserInfo(HttpContext c)
        {
            var e = Account(c);
            if (e == null) { await Error(c, 401, "authError", "Invalid Credentials"); return; }
            string name = e.Split('@')[0];
            var id = BitConverter.ToUInt64(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(e))).ToString();
            await Json(c, 200, new { id, email = e, verified_email = true, name, given_name = name, family_name = "", picture = "", locale = "en" });
        }

        static Task Json(HttpContext c, int status, object o)
        {
            c.Response.StatusCode = status;
            c.Response.ContentType = "application/json; charset=UTF-8";
            return c.Response.WriteAsync(JsonSerializer.Serialize(o));
        }
        static Task Error(HttpContext c, int code, string reason, string message) =>
            Json(c, code, new { error = new { code, message, errors = new[] { new { domain = "global", reason, message } } } });
    }
}

// With XFORMS_GOOGLE set (the Google replacement's base URL), https://HOST/PATH becomes {XFORMS_GOOGLE}/HOST/PATH.
using System;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;

namespace Cloud.Classes
{
    public static class GoogleHosts
    {
        public static string Url(string url)
        {
            var baseUrl = Environment.GetEnvironmentVariable("XFORMS_GOOGLE");
            return string.IsNullOrEmpty(baseUrl) || !url.StartsWith("https://") ? url : baseUrl.TrimEnd('/') + "/" + url.Substring(8);
        }

        /// <summary>A GoogleAuthorizationCodeFlow initializer whose authorize, token and revoke URLs go through Url.</summary>
        public class FlowInitializer : GoogleAuthorizationCodeFlow.Initializer
        {
            public FlowInitializer() : base(Url(GoogleAuthConsts.OidcAuthorizationUrl), Url(GoogleAuthConsts.OidcTokenUrl), Url(GoogleAuthConsts.RevokeTokenUrl)) { }
        }
    }
}

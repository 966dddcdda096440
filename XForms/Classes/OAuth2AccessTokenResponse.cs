/*
 * Fields of an OAuth 2.0 token response; expires_in counts seconds.
 */
namespace XForms.Classes
{
    public class OAuth2AccessTokenResponse
    {
        public string access_token;
        public int expires_in;
        public string token_type;
        
    }
}

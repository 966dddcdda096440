namespace XForms.Classes
{
    public class OAuth2AccessTokenReponse
    {
        public string access_token;
        public int expires_in;
        public string token_type;
        
    }
}

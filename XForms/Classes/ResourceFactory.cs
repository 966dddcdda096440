/*
 * Exposes one instance method that returns a constant key string.
 */
namespace XForms.Classes
{
    public class ResourceFactory
    {
        public string GetGoogleApiKey()
        {
            return "";
        }
    }
}

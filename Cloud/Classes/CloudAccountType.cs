/*
 * Kinds of cloud account the Cloud library serves; Google keeps the value zero, as in the app's own list.
 */
namespace Cloud.Classes
{
    public enum CloudAccountType
    {
        Google = 0,
        security
    }
}

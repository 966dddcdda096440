/*
 * Declares how to show a full-screen ad without the caller naming an ad unit.
 */
namespace XForms
{
    public interface IAdInterstitial
    {
        void ShowAd();
    }
}

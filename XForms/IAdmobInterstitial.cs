/*
 * Declares how to show a full-screen ad for a given ad unit identifier.
 */
namespace XForms {
	public interface IAdmobInterstitial {
		void Show(string adUnit);
	}
}

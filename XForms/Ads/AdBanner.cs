/*
 * Describes a banner ad view whose only setting is its size, chosen from a fixed list of ad
 * formats.
 */
using Xamarin.Forms;

namespace Ads
{
	public class AdBanner : View
	{
		public enum Sizes
		{
			Standardbanner,
			LargeBanner,
			MediumRectangle,
			FullBanner,
			Leaderboard,
			SmartBannerPortrait
		}
		public Sizes Size { get; set; }
	}
}

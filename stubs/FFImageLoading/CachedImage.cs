// Stand-in for FFImageLoading.Forms' CachedImage: a plain Xamarin.Forms Image (no cache).
using Xamarin.Forms;

namespace FFImageLoading.Forms
{
    public class CachedImage : Image { }
}

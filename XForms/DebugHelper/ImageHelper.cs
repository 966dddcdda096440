/*
 * Debugging aid for image loading; the pages only construct it.
 */
namespace DebugHelper
{
    public class ImageHelper
    {
    }
}

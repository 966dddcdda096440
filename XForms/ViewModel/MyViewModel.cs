/*
 * Adds nothing to FileOrFolder beyond a parameterless constructor.
 */
using XForms.Model;

namespace XForms.ViewModel
{
    public class MyViewModel : FileOrFolder
    {
        public MyViewModel()
        {
        }
    }
}

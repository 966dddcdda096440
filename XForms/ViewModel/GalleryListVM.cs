/*
 * Wraps an observable collection of gallery models for data binding.
 */
using System.Collections.ObjectModel;
using XForms.Model;

namespace XForms.ViewModel
{
    public class GalleryListVM
    {
        public ObservableCollection<GalleryModel> GalleryModels { get; set; }



    }
}

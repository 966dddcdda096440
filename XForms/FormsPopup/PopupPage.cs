/*
 * A ContentPage whose Popup views lie over its content: when Content is set, the popups are taken
 * out of it and Content becomes a grid holding the page's own views and then the popups.
 */
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace FormsPopup
{
	public class PopupPageInitializer
	{
		public PopupPageInitializer(PopupPage parentPage) { ParentPage = parentPage; }
		public PopupPage ParentPage { get; }
		public View PageContent { get; internal set; }
		public List<Popup> Popups { get; } = new List<Popup>();
	}

	public class PopupPage : ContentPage
	{
		readonly PopupPageInitializer initializer;
		Grid overlay;

		public PopupPage()
		{
			initializer = new PopupPageInitializer(this);
		}

		public PopupPageInitializer getPopupPageInitializer()
		{
			return initializer;
		}

		// Builds the grid again from the page's own views and its popups.
		public void ReInitialize()
		{
			overlay?.Children.Clear();
			overlay = new Grid();
			Content = overlay;
		}

		// The grid is filled once the page holds it; new content of the page is wrapped in a grid.
		protected override void OnChildAdded(Element child)
		{
			base.OnChildAdded(child);
			if (child == overlay)
			{
				if (initializer.PageContent != null)
					overlay.Children.Add(initializer.PageContent);
				foreach (var popup in initializer.Popups)
					overlay.Children.Add(popup);
			}
			else if (child == Content)
			{
				initializer.PageContent = Content;
				initializer.Popups.Clear();
				TakePopups(Content);
				ReInitialize();
			}
		}

		void TakePopups(Element element)
		{
			foreach (var child in ((IElementController)element).LogicalChildren.ToList())
			{
				if (child is Popup popup)
				{
					initializer.Popups.Add(popup);
					if (element is Layout<View> layout)
						layout.Children.Remove(popup);
					else if (element is ContentView view)
						view.Content = null;
				}
				else
					TakePopups(child);
			}
		}
	}
}

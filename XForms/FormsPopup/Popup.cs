/*
 * A box shown over a PopupPage's content: a backdrop and a bordered box of header, body and footer.
 * It stays hidden until Show(); Tapped tells which part was tapped.
 */
using System;
using Xamarin.Forms;

namespace FormsPopup
{
	/// <summary>
	/// Carries which part of the popup was tapped, so one Tapped handler can tell them apart.
	/// </summary>
	public class PopupTappedEventArgs : EventArgs
	{
		public PopupTappedEventArgs(PopupSectionType section) { Section = section; }
		public PopupSectionType Section { get; }
	}

	/// <summary>
	/// Child content written inside a Popup in XAML lands in Body.
	/// </summary>
	[ContentProperty("Body")]
	public class Popup : ContentView
	{
		/// <summary>
		/// Each part property hands its new view to a fixed inner ContentView. Setting Header, for
		/// example, replaces header.Content, so the layout built in the constructor never changes.
		/// </summary>
		public static readonly BindableProperty HeaderProperty = Part(nameof(Header), p => p.header);
		public static readonly BindableProperty BodyProperty = Part(nameof(Body), p => p.body);
		public static readonly BindableProperty FooterProperty = Part(nameof(Footer), p => p.footer);

		readonly ContentView header = new ContentView(), body = new ContentView(), footer = new ContentView();

		public event EventHandler<PopupTappedEventArgs> Tapped;

		public View Header { get => (View)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		public View Body { get => (View)GetValue(BodyProperty); set => SetValue(BodyProperty, value); }
		public View Footer { get => (View)GetValue(FooterProperty); set => SetValue(FooterProperty, value); }

		public Popup()
		{
			// Hidden at first; only Show and Hide change this.
			IsVisible = false;
			var backdrop = new BoxView { Color = Color.FromRgba(0, 0, 0, 0.5) };
			var border = new Frame
			{
				BorderColor = Color.Gray,
				Padding = 0,
				HorizontalOptions = LayoutOptions.Center,
				VerticalOptions = LayoutOptions.Center,
				Content = new StackLayout { Spacing = 0, Children = { header, body, footer } }
			};
			// Every part raises Tapped with its own section. No tap hides the popup; a handler
			// must call Hide, for example on Backdrop.
			OnTap(backdrop, PopupSectionType.Backdrop);
			OnTap(border, PopupSectionType.Border);
			OnTap(header, PopupSectionType.Header);
			OnTap(body, PopupSectionType.Body);
			OnTap(footer, PopupSectionType.Footer);
			// The backdrop comes first so the bordered box is drawn above it in the same cell.
			Content = new Grid { Children = { backdrop, border } };
		}

		public void Show()
		{
			IsVisible = true;
		}

		public void Hide()
		{
			IsVisible = false;
		}

		void OnTap(View view, PopupSectionType section)
		{
			var tap = new TapGestureRecognizer();
			tap.Tapped += (s, e) => Tapped?.Invoke(this, new PopupTappedEventArgs(section));
			view.GestureRecognizers.Add(tap);
		}

		/// <summary>
		/// The host is taken as a selector, because a static property cannot reach the instance
		/// fields; a null view clears that part.
		/// </summary>
		static BindableProperty Part(string name, Func<Popup, ContentView> host) =>
			BindableProperty.Create(name, typeof(View), typeof(Popup), null, propertyChanged: (b, o, n) => host((Popup)b).Content = (View)n);
	}
}

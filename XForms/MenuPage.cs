/*
 * Builds the side menu: a table of three tappable rows and an Exit button stacked on a white
 * background. Each row's command passes a page key to NavigateTo. NavigateTo sends "Purchase" to
 * the platform file service, which opens the store listing, and hands every other key to the app's
 * master-detail page to switch the detail view. Exit asks the same platform service to close the
 * app.
 */
using Google.Apis.Drive.v3;
using PCLStorage;
using System;
using Xamarin.Forms;

namespace XForms
{
    public class MenuPage : ContentPage
    {
        MasterDetailPage masterDetail;
        TableView tableView;

        public MenuPage(ILoginManager loginManager)
        {
            // The cast requires App.MasterDetail to be a MainPage; any other type throws
            // InvalidCastException when the menu is built.
            masterDetail = ((MainPage)App.MasterDetail);

            this.Title = "Cloud Simple";

            this.Icon = (FileImageSource)"Menu.png";
            this.IsEnabled = true;
            this.IsVisible = true;
            TableSection tableSection = new TableSection
            {
                new TextCell
                {
                    Text="Main",
                    Command = new Command(() =>
                    {
                        NavigateTo("Main");
                    })
                },
                new TextCell
                {
                    Text="Admin",
                    Command = new Command(()=>
                    {
                        NavigateTo("Setting");
                    })
                },
                new TextCell
                {
                    Text="Purchase standard version",
                    Command = new Command(()=>
                    {
                        NavigateTo("Purchase");
                    })
                }
            };



            TableRoot tableRoot = new TableRoot { tableSection };

            // The Menu intent presents the table as a list of navigation choices rather than as a
            // data-entry form.
            tableView = new TableView { Root = tableRoot, Intent = TableIntent.Menu };

            Button exit = new Button { Text = "Exit" };
            exit.Clicked += (sender, e) =>
            {
                DependencyService.Get<IFileInterface>().CloseApp();
            };

            var stackLayout = new StackLayout { BackgroundColor = Xamarin.Forms.Color.White, VerticalOptions = LayoutOptions.FillAndExpand };
            stackLayout.Children.Add(tableView);

            stackLayout.Children.Add(exit);


            this.Content = stackLayout;
        }

        /// <summary>
        /// Null or empty keys do nothing. Keys are compared case-sensitively, so only the exact
        /// string "Purchase" reaches the store, and "Main" and "Setting" go to MainPage.NavigateTo.
        /// </summary>
        void NavigateTo(String page)
        {
            if (!String.IsNullOrEmpty(page))
            {
                if (page == "Purchase")
                {
                    DependencyService.Get<IFileInterface>().openSKProInStore();
                }
                else
                {
                    ((MainPage)App.MasterDetail).NavigateTo(page);
                }
            }
        }


    }
}

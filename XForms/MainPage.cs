using PCLStorage;
using System;
using Xamarin.Forms;
using XForms.Classes;

using Xamarin.Forms.Xaml;
using XForms.DAL;

namespace XForms
{
    public class MainPage : MasterDetailPage
    {
        private MenuPage Menu;
        private DefaultPage mainpage;
        public SettingPage settingPage;
        public MainPage(ILoginManager ilm)
        {
            mainpage = new DefaultPage();
            settingPage = new SettingPage();
            Master = new MenuPage(ilm);
            App.NavPage = new NavigationPage(mainpage);

            Detail = App.NavPage;
        }
        public void NavigateTo(string page)
        {
            if (String.IsNullOrEmpty(page))
                return;
            switch (page)
            {
                case "Main":
                    App.NavPage = new NavigationPage(mainpage);
                    Detail = App.NavPage;
                    break;

                case "Setting":
                    settingPage.refresh();
                    App.NavPage = new NavigationPage(settingPage);
                    Detail = App.NavPage;
                    break;
            }
            IsPresented = false;
        }
    }
}

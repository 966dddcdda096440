/*
 * Root master-detail page: the menu is the master, and the detail is a NavigationPage kept in
 * App.NavPage, which other pages push onto. NavigateTo puts a fresh NavigationPage over the reused
 * default or setting page, refreshing settings first.
 */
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
        private DefaultPage defaultPage;
        public SettingPage settingPage;
        public MainPage(ILoginManager loginManager)
        {
            defaultPage = new DefaultPage();
            settingPage = new SettingPage();
            Master = new MenuPage(loginManager);
            App.NavPage = new NavigationPage(defaultPage);

            Detail = App.NavPage;
        }
        public void NavigateTo(string page)
        {
            if (String.IsNullOrEmpty(page))
                return;
            switch (page)
            {
                case "Main":
                    App.NavPage = new NavigationPage(defaultPage);
                    Detail = App.NavPage;
                    break;

                case "Setting":
                    settingPage.refresh();
                    App.NavPage = new NavigationPage(settingPage);
                    Detail = App.NavPage;
                    break;
            }
            // The menu closes even for an unknown page name.
            IsPresented = false;
        }
    }
}

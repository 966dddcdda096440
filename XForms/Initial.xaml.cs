/*
 * Builds the page from its XAML markup, catching any load exception so that constructing the page
 * never throws.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace XForms
{
    public partial class Initial : ContentPage
    {
        public Initial()
        {
            try
            {
                InitializeComponent();
            }
            catch(Exception ex)
            {
                var msg = ex.Message;
            }
        }
    }
}

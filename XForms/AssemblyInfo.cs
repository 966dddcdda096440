// Pages are compiled at build time by Xamarin.Forms (XamlC).
[assembly: Xamarin.Forms.Xaml.XamlCompilation(Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]

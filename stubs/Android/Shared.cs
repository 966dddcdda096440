// Part of the Android stand-in (Mono.Android): the few types the shared code (XForms) names.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;
        public bool Conditional;
    }
}

namespace Android.Net
{
    public partial class Uri
    {
        readonly System.Uri uri;
        readonly string text;
        Uri(string s) { text = s; System.Uri.TryCreate(s, UriKind.RelativeOrAbsolute, out uri); }
        /// <summary>
        /// In this stub a null string gives a Uri whose text is null, whereas Android's Uri.parse
        /// throws a NullPointerException.
        /// </summary>
        public static Uri Parse(string uriString) { return new Uri(uriString); }
        public string Scheme { get { return uri != null && uri.IsAbsoluteUri ? uri.Scheme : null; } }
        public string Path { get { return uri != null && uri.IsAbsoluteUri ? System.Uri.UnescapeDataString(uri.AbsolutePath) : text; } }
        public override string ToString() { return text; }
    }
}

namespace Android.Text.Format
{
    public static class DateUtils
    {
        public const long SecondInMillis = 1000, MinuteInMillis = 60 * SecondInMillis, HourInMillis = 60 * MinuteInMillis, DayInMillis = 24 * HourInMillis, WeekInMillis = 7 * DayInMillis;
    }
}

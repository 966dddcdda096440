/*
 * Splits a URL query ("?a=1&b=2") into its decoded names and values; a missing name reads as null.
 */
using System;
using System.Collections.Specialized;

namespace XForms.ViewModels
{
    public static class Helper
    {
        public static NameValueCollection ParseQueryString(string query)
        {
            var result = new NameValueCollection();
            foreach (var pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                var name = i < 0 ? pair : pair.Substring(0, i);
                var value = i < 0 ? string.Empty : pair.Substring(i + 1);
                result[Decode(name)] = Decode(value);
            }
            return result;
        }

        static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }
    }
}

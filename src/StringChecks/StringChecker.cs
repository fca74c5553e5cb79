using System;

namespace StringChecks
{
    public static class StringChecker
    {
        /// <summary>
        /// True for an absolute http or https address.
        /// </summary>
        public static bool IsValidURL(string value)
        {
            Uri uri;
            return Uri.TryCreate(value, UriKind.Absolute, out uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// True for null, blank text, or the JSON literal null.
        /// </summary>
        public static bool IsJSONNullOrEmpty(string value)
        {
            return IsBlank(value) || value.Trim() == "null";
        }

        public static bool IsBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        public static bool IsNullOrEmpty(string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}

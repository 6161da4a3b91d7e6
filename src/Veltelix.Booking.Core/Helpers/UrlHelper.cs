/*
 * Builds absolute URLs from a protocol and a host. Both are fixed once from the process arguments:
 * https and the default host, unless the "http" flag or a non-blank "server" value overrides them.
 */
namespace Veltelix.Booking.Core.Helpers
{
    public static class UrlHelper
    {
        /// <summary>
        /// The field initializers run before this body, so the assignments here replace the
        /// defaults rather than being overwritten by them.
        /// </summary>
        static UrlHelper()
        {
            if (ArgumentsInstanceManager.Instance.HasFlag("http"))
            {
                _protocol = "http:";
            }
            var server = ArgumentsInstanceManager.Instance.GetValue("server");
            if (!string.IsNullOrWhiteSpace(server))
            {
                _baseUrl = string.Format("//{0}", server);
            }
        }

        private static string _protocol = "https:";

        private static string _baseUrl = "//service.example";

        public static string ToAbsoluteUrl(this string relativeUrl)
        {
            if (!relativeUrl.StartsWith("/"))
            {
                relativeUrl = "/" + relativeUrl;
            }
            return string.Format("{0}{1}{2}", _protocol, _baseUrl, relativeUrl);
        }

        public static string GetBaseUrl()
        {
            return string.Format("{0}{1}", _protocol, _baseUrl);
        }
    }
}

/*
 * Assembles a GET URL from a base address plus URL-encoded query parameters, which subclasses add
 * in BuildUrl.
 */
namespace Nordetia.Core.Services.Api
{
    using System.Text;
    using System.Web;

    public abstract class HttpGetRequestBuilderBase
    {
        private readonly StringBuilder _url;
        private bool _parameterAdded;

        public HttpGetRequestBuilderBase(string baseUri)
        {
            _url = new StringBuilder(baseUri);

            if (!baseUri.EndsWith("/")) { _url.Append("/"); }
        }

        public void AddParameter(string parameter, object value)
        {
            // The first parameter opens the query with '?', and later ones use '&'.
            if (_parameterAdded) { _url.Append("&"); } else { _url.Append("?"); }

            _url.Append(HttpUtility.UrlEncode(parameter));
            _url.Append('=');
            _url.Append(HttpUtility.UrlEncode(value.ToString()));

            _parameterAdded = true;
        }

        protected abstract void BuildUrl();

        public string GetEncodedUrl()
        {
            // BuildUrl appends to the same buffer on every call, so calling this twice adds the
            // parameters twice.
            BuildUrl();

            var url = _url.ToString();

            return url;
        }
    }
}

/*
 * Builds a GET URL step by step. The constructor makes sure the base ends in '?', AddParameter
 * appends URL-encoded name=value pairs joined by '&', and GetEncodedUrl runs the subclass's
 * BuildUrl on the same builder before returning the text.
 */
using System.Text;
using HttpUtility = System.Web.HttpUtility;

namespace Nordetia.Core.Services.Api
{
    /// <summary>
    /// Helper class to build an encoded GET request
    /// </summary>
    public abstract class HttpGetRequestBuilderBase
    {
        private StringBuilder urlBuilder;
        private bool atLeastOneQueryParameterAdded;

        protected abstract void BuildUrl();

        public HttpGetRequestBuilderBase( string baseUri )
        {
            urlBuilder = new StringBuilder( baseUri );

            if( !baseUri.EndsWith( "?" ) )
                urlBuilder.Append( "?" );
        }

        public void AddParameter( string parameter, object value )
        {
            if( atLeastOneQueryParameterAdded ) urlBuilder.Append( "&" );

            urlBuilder.Append( HttpUtility.UrlEncode( parameter ) );
            urlBuilder.Append( '=' );
            // The value's ToString uses the current culture, so subclasses pass doubles already
            // formatted with invariant culture.
            urlBuilder.Append( HttpUtility.UrlEncode( value.ToString() ) );

            atLeastOneQueryParameterAdded = true;
        }

        public string GetEncodedUrl()
        {
            BuildUrl();
            return urlBuilder.ToString();
        }
    }
}

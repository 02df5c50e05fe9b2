/*
 * Splits a URI's query part into name and value pairs through HttpUtility's query parser.
 */
using System;
using System.Collections.Specialized;
using System.Web;

namespace Ixtarex.Engine
{
    public static class UriExtensions
    {
        public static NameValueCollection ParseQueryString(this Uri uri)
        {
            return HttpUtility.ParseQueryString(uri.Query);
        }
    }
}

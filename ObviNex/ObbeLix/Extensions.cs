/*
 * Builds an ampersand-joined name=value query string from an object's non-null public property
 * values, optionally Base64-encoded behind a looked-up prefix.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Web;

namespace ObbeLix
{
    public static class Extensions
    {
        public static string ToQueryString(this Object obj, bool hashIt = false)
        {
            // Null-valued properties are skipped; only values are URL-encoded, while property
            // names go in unchanged.
            IEnumerable<string> properties = obj.GetType().GetProperties().Where(p => p.GetValue(obj, null) != null)
                .Select(p => p.Name + "=" + HttpUtility.UrlEncode(p.GetValue(obj, null).ToString()));

            string queryStr = string.Join("&", properties.ToArray());

            if (hashIt)
            {
                var queryBytes = Encoding.UTF8.GetBytes(queryStr);
                // Encodes rather than hashes, so the query remains recoverable.
                queryStr = LiteralStrings.StringTable.LookupString(11156) + Convert.ToBase64String(queryBytes);
            }

            return queryStr;
        }
    }
}

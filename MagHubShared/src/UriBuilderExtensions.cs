/*
 * Builds a URI query string from an object's public properties or from a dictionary, replacing any
 * query the builder already has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace MagHubShared
{
    public static class UriBuilderExtensions
    {
        public static void SetQuery(this UriBuilder builder, object queryParams)
        {
            var qp = queryParams
                .GetType().GetTypeInfo().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0)
                .ToDictionary(p => p.Name, p => p.GetValue(queryParams, null));

            SetQuery(builder, qp);
        }

        public static void SetQuery(this UriBuilder builder, IDictionary<string, string> queryParams)
        {
            SetQuery(builder, queryParams.ToDictionary(k => k.Key, v => (object)v.Value));
        }

        public static void SetQuery(this UriBuilder builder, IDictionary<string, object> queryParams)
        {
            // Values are escaped but keys are not; for example, { a = 1, b = "x y" } gives
            // a=1&b=x%20y. A null value throws on ToString.
            builder.Query = string.Join("&", queryParams.Select(kp => kp.Key + "=" + Uri.EscapeDataString(kp.Value.ToString())));
        }
    }
}

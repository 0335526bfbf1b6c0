/*
 * Joins two URL parts with one slash, trimming all slashes at the join, e.g. "api/" and "/jobs"
 * give "api/jobs".
 */
using System;

namespace BGRendererMax
{
    public static class URLUtils
    {
        public static string Combine(string uri1, string uri2)
        {

            uri1 = uri1.TrimEnd('/');
            uri2 = uri2.TrimStart('/');

            return $"{uri1}/{uri2}";
        }
    }
}

/*
 * Small string helpers: a case-insensitive replacement of the last match, and float formatting
 * that always uses a dot.
 */
using System.Globalization;

namespace BGRendererMax
{
    public static class StringUtils
    {
        public static string ReplaceLastOccurrence(string source, string find, string replace)
        {
            // OrdinalIgnoreCase lets "%5b" match "%5B"; when nothing matches, the source is
            // returned unchanged.
            var place = source.LastIndexOf(find, System.StringComparison.OrdinalIgnoreCase);

            if (place == -1)
                return source;

            var result = source.Remove(place, find.Length).Insert(place, replace);
            return result;
        }
        
        public static string ToStringWithCorrectDecimalPoint(float source)
        {
            // A new NumberFormatInfo ignores the current culture, so 1.5f gives "1.5" even where
            // the decimal separator is a comma.
            NumberFormatInfo format = new NumberFormatInfo();
            format.NumberDecimalSeparator = ".";
            var result = source.ToString(format);
            return result;
        }
    }
}

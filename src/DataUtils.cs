/*
 * Parses text as an int, giving -1 whenever parsing fails.
 */
namespace BGRendererMax
{
    public static class DataUtils
    {
        public static int GetPositiveNumberFromString(string str) => int.TryParse(str, out var result) ? result : -1;
    }
}

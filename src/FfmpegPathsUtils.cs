/*
 * Rewrites a trailing URL-encoded bracket tag made only of '#' characters into an ffmpeg
 * zero-padded frame-number pattern, itself URL-encoded. Any other shape of path is returned as it
 * was.
 */
using System;
using System.Web;

namespace BGRendererMax
{
    public static class FfmpegPathsUtils
    {
        public static string FixFfmpegPath(string path)
        {
            var indexStart = path.LastIndexOf("%5B", System.StringComparison.OrdinalIgnoreCase);
            var indexEnd = path.LastIndexOf("%5D", System.StringComparison.OrdinalIgnoreCase);
            // Gives up unless both encoded brackets are present and the last opening one comes
            // before the last closing one.
            if (indexStart == -1 || indexEnd == -1 || indexStart > indexEnd) return path;
            var foundedNums = 0;
            for (var i = indexStart + 3; i < indexEnd; i++)
            {
                if (path[i].Equals('#'))
                    foundedNums += 1;
                else
                    return path;
            }

            string tagToChange = "%5B" + new string('#', foundedNums) + "%5D";
            // For "shot_%5B####%5D.png", foundedNums is 4, so "%5B####%5D" becomes "%2504d", which
            // decodes to "%04d".
            string ffmpegPattern = "%250" + foundedNums.ToString() + "d";
            return StringUtils.ReplaceLastOccurrence(path, tagToChange, ffmpegPattern);
        }
    }
}

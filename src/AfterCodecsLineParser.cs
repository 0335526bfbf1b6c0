using System.Text.RegularExpressions;
using BGRendererMax.Models;

namespace BGRendererMax
{
    /// <summary>
    /// Reads the frame from the encoder's progress lines, e.g. "frame=   12 fps=..."; any other
    /// line gives null.
    /// </summary>
    static class AfterCodecsLineParser
    {
        private static readonly Regex FrameRegex = new Regex(@"frame=\s*(?<Frame>\d+)");

        public static AfterCodecsPostRenderProgressUpdate Parse(string line)
        {
            var match = FrameRegex.Match(line);
            return match.Success ? new AfterCodecsPostRenderProgressUpdate {Frame = match.Groups["Frame"].Value} : null;
        }
    }
}

/*
 * Unit tests, with no worker started, for the renderer and encoder line parsers and for the
 * rewriting of ffmpeg paths. AeLineParser turns one renderer output line into a frame, seconds per
 * frame, total seconds or an error. AfterCodecsLineParser reads the frame from encoder progress
 * lines, and FfmpegPathsUtils.FixFfmpegPath rewrites a URL-encoded frame mask.
 */
using Xunit;

namespace BGRendererMax.Tests;

public class ParserTests
{
    [Theory]
    [InlineData("PROGRESS:  0:00:00:05 (5) : 1", "5", "1", null)]
    [InlineData("PROGRESS:  (Skipping 0:00:01:02) (27) : 0", "27", "0", null)]
    [InlineData("PROGRESS:  00123 (123) : 2", "123", "2", null)]
    [InlineData("PROGRESS:  Total Time Elapsed: 963 Seconds", "7", null, "963")]
    [InlineData("PROGRESS:  Starting composition", "7", null, null)]
    public void RendererLineGivesFrameAndTimes(string line, string frame, string secFrame, string secTotal)
    {
        // The second argument is the frame known so far; lines that carry no frame number, such as
        // the total-time and starting lines, give it back unchanged as "7".
        var update = AeLineParser.Parse(line, "7");

        Assert.Equal(frame, update.Frame);
        Assert.Equal(secFrame, update.SecFrame);
        Assert.Equal(secTotal, update.SecTotal);
        Assert.Null(update.Error);
    }

    [Theory]
    [InlineData("aerender ERROR -1701: AEGetParamPt failed at line 12", "This is generic error")]
    [InlineData("After Effects can't continue: The Common Extensibility Platform (CEP) suite couldn't be loaded. You may need to reinstall.", "After Effects CEP issue detected")]
    [InlineData("File 'C:\\cache\\aecache.tmp' could not be found", "After Effects cache issue detected")]
    public void RendererErrorLineGivesItsMessage(string line, string message)
    {
        var update = AeLineParser.Parse(line, "");

        // Each error begins with its category message and ends with the whole original line.
        Assert.StartsWith(message, update.Error);
        Assert.EndsWith(line, update.Error);
    }

    [Fact]
    public void EncoderProgressLineGivesItsFrame()
    {
        Assert.Equal("12", AfterCodecsLineParser.Parse("frame=   12 fps=0.0 q=-1.0 size=       1kB time=00:00:00.44").Frame);
        // A line without frame= gives null rather than an update.
        Assert.Null(AfterCodecsLineParser.Parse("Input #0, image2, from 'frame_%04d.ppm':"));
    }

    /// <summary>
    /// Encoded brackets around # signs become an encoded %0Nd, N being the number of # signs, so
    /// [####] turns into %2504d; both %5B and %5b are accepted, and brackets around other text or
    /// paths with no mask are left as they are.
    /// </summary>
    [Theory]
    [InlineData("%2Fout%2Fframe_%5B####%5D.ppm", "%2Fout%2Fframe_%2504d.ppm")]
    [InlineData("%2Fout%2Fframe_%5b###%5d.ppm", "%2Fout%2Fframe_%2503d.ppm")]
    [InlineData("%2Fout%2Fframe_%5Bab%5D.ppm", "%2Fout%2Fframe_%5Bab%5D.ppm")]
    [InlineData("%2Fout%2Fmovie.mp4", "%2Fout%2Fmovie.mp4")]
    public void FfmpegPathTurnsTheFrameMaskIntoAPattern(string path, string expected)
    {
        Assert.Equal(expected, FfmpegPathsUtils.FixFfmpegPath(path));
    }
}

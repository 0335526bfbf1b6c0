/*
 * Unit tests of BgRendererArgsProxy and FileSystemOperations with no running worker. The proxy
 * expands each BGRendererArgs into one entry per thread and builds the renderer command line for
 * each entry. The mask helper calls an action for each existing file of a frame mask that falls
 * inside a frame range, or for a single plainly named file.
 */
using BGRendererMax.Models;
using Xunit;

namespace BGRendererMax.Tests;

public class QueueRulesTests
{
    [Fact]
    public void ArgsAreFlattenedByThreadsAndCommandsKeepTheirOrder()
    {
        var first = new BGRendererArgs
        {
            aepath = "render", project = "p.aep", comp = "Main", output = "out_[##].png", version = true, v = "ERRORS",
            mem_usage = "50 0", reuse = true, s = "1", e = "9", i = "2", OMtemplate = "om", RStemplate = "rs",
            sound = "ON", close = "DO_NOT_SAVE_CHANGES", mp = true, rqitem = "3", threads = 3
        };
        var second = new BGRendererArgs { aepath = "other", project = "q.aep", threads = 1 };

        var proxy = new BgRendererArgsProxy(new[] { first, second });

        // Threads 3 and 1 give four entries, so index 3 is the second args, and second.threads
        // stays 1 after the flattening.
        Assert.Equal(new[] { first, first, first, second }, proxy.GetRawList());
        Assert.Equal(1, second.threads);
        Assert.Equal("other", proxy.GetAeRenderPathForIndex(3));
        // aepath and threads become no flags, true bools become bare flags and rqitem is passed as
        // -rqindex; in both lists -continueOnMissingFootage comes last.
        Assert.Equal(new[]
        {
            "-project", "p.aep", "-comp", "Main", "-output", "out_[##].png", "-version", "-v", "ERRORS",
            "-mem_usage", "50 0", "-reuse", "-s", "1", "-e", "9", "-i", "2", "-OMtemplate", "om",
            "-RStemplate", "rs", "-sound", "ON", "-close", "DO_NOT_SAVE_CHANGES", "-mp", "-rqindex", "3",
            "-continueOnMissingFootage"
        }, proxy.GetCommandsList()[0]);
        Assert.Equal(new[] { "-project", "q.aep", "-continueOnMissingFootage" }, proxy.GetCommandsList()[3]);
    }

    [Fact]
    public void FileMaskTakesTheFramesInRangeOrOneNamedFile()
    {
        var folder = Directory.CreateTempSubdirectory("bgrenderer").FullName;
        foreach (var name in new[] { "f_0001.png", "f_0002.png", "f_0003.png", "f_0004.png", "f_12345.png", "g_0002.png", "f_0002.jpg" })
        {
            File.WriteAllText(Path.Combine(folder, name), "");
        }
        var taken = new List<string>();

        // Range 2..3 takes f_0002 and f_0003, and range 5..int.MaxValue takes f_12345, so a frame
        // number longer than the mask's four digits still matches; other prefixes and extensions
        // never match.
        FileSystemOperations.ApplyOperationToFilesRangeByMask(Path.Combine(folder, "f_[####].png"), 2, 3, file => taken.Add(file.Name));
        FileSystemOperations.ApplyOperationToFilesRangeByMask(Path.Combine(folder, "f_[####].png"), 5, int.MaxValue, file => taken.Add(file.Name));
        // A path without a mask names a single file, taken if it exists and skipped if not,
        // whatever the range: frame 2 of g_0002 lies outside 0..0 and is still taken.
        FileSystemOperations.ApplyOperationToFilesRangeByMask(Path.Combine(folder, "g_0002.png"), 0, 0, file => taken.Add(file.Name));
        FileSystemOperations.ApplyOperationToFilesRangeByMask(Path.Combine(folder, "missing.png"), 0, 0, file => taken.Add(file.Name));

        // Order() makes the check independent of the order in which files are enumerated.
        Assert.Equal(new[] { "f_0002.png", "f_0003.png", "f_12345.png", "g_0002.png" }, taken.Order());
        Directory.Delete(folder, true);
    }
}

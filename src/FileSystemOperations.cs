using System;
using System.IO;
using System.Text.RegularExpressions;

namespace BGRendererMax
{
    public static class FileSystemOperations
    {
        /// <summary>
        /// The "[###]" in the file name stands for the frame number: the action runs on each
        /// existing file of that folder whose number is within start..end (inclusive), e.g.
        /// "out/frame_[####].png" with 3..5 takes frame_0003.png to frame_0005.png. A path
        /// with no mask names one file.
        /// </summary>
        public static void ApplyOperationToFilesRangeByMask(string path, int start, int end, Action<FileInfo> action)
        {
            var mask = Regex.Match(Path.GetFileName(path), @"^(.*)\[#+\](.*)$");
            if (!mask.Success)
            {
                var file = new FileInfo(path);
                if (file.Exists) action(file);
                return;
            }

            var folder = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path)));
            if (!folder.Exists) return;
            var name = new Regex("^" + Regex.Escape(mask.Groups[1].Value) + @"(\d+)" + Regex.Escape(mask.Groups[2].Value) + "$");
            foreach (var file in folder.GetFiles())
            {
                var frame = name.Match(file.Name);
                if (frame.Success && int.TryParse(frame.Groups[1].Value, out var number) && number >= start && number <= end)
                {
                    action(file);
                }
            }
        }
    }
}

/*
 * Replaces a posted PostRender with one that runs an external ffmpeg executable and records the
 * outcome in the shared state proxy. The constructor copies the posted fields and keeps the
 * executable path. Run marks the step Started, passes the arguments, waits for the exit, and marks
 * the step Finished or Error.
 */
using System;
using System.Diagnostics;
using System.Net;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Runs ffmpeg on the rendered frames; a "[####]" mask in an argument becomes "%04d".
    /// </summary>
    public class FfmpegPostRender : PostRender
    {
        /// <summary>
        /// Set at construction and never taken from Args.
        /// </summary>
        private readonly string _ffmpegPath;

        public FfmpegPostRender(PostRender postRender, string ffmpegPath)
        {
            Type = postRender.Type;
            Args = postRender.Args;
            State = postRender.State;
            Frame = postRender.Frame;
            ErrorMessage = postRender.ErrorMessage;
            _ffmpegPath = ffmpegPath;
        }

        public override async Task Run(AeRendererStateProxy state)
        {
            state.markPostRenderStarted(this);
            try
            {
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        FileName = _ffmpegPath
                    }
                })
                {
                    foreach (string arg in Args)
                    {
                        // The mask conversion runs on the still-encoded text, before URL-decoding.
                        // ArgumentList quotes each entry separately, so a decoded path with spaces
                        // stays one argument.
                        process.StartInfo.ArgumentList.Add(WebUtility.UrlDecode(FfmpegPathsUtils.FixFfmpegPath(arg)));
                    }

                    process.Start();
                    await process.WaitForExitAsync();
                    if (process.ExitCode == 0)
                    {
                        state.markPostRenderFinished(this);
                    }
                    else
                    {
                        // A nonzero exit records only the code, because ffmpeg's output is not
                        // captured.
                        state.markPostRenderError(this, "ffmpeg exit code " + process.ExitCode);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed start, such as a missing executable, ends here as Error with the
                // exception message instead of propagating.
                state.markPostRenderError(this, e.Message);
            }
        }
    }
}

using System;
using System.IO;
using System.Net;
using Serilog;

namespace BGRendererMax.Models
{
    /// <summary>
    /// Deletes every existing file of the output mask in Args[0] before rendering starts, so those
    /// frames are rendered again instead of skipped.
    /// </summary>
    public class RemoveExistingPreRender : PreRender
    {
        public RemoveExistingPreRender(PreRender preRender)
        {
            Type = preRender.Type;
            Args = preRender.Args;
            State = preRender.State;
        }

        /// <summary>
        /// Every thread of an item calls this, so it works only while still Scheduled; later
        /// threads must not delete what the first one has rendered.
        /// </summary>
        public override Task Run(AeRendererStateProxy state)
        {
            if (State != PreRenderState.Scheduled)
            {
                return Task.CompletedTask;
            }
            State = PreRenderState.Started;
            try
            {
                FileSystemOperations.ApplyOperationToFilesRangeByMask(
                    WebUtility.UrlDecode(Args[0]),
                    0,
                    int.MaxValue,
                    (FileInfo file) =>
                    {
                        Log.Information("Deleting existing: " + file.Name);
                        file.Delete();
                    });
                State = PreRenderState.Finished;
            }
            catch (Exception e)
            {
                State = PreRenderState.Error;
                state.setErrorState(e.Message);
            }

            return Task.CompletedTask;
        }
    }
}

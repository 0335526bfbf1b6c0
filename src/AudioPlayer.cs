using System;
using System.Diagnostics;
using Microsoft.Extensions.Configuration;

namespace BGRendererMax
{
    /// <summary>
    /// Plays the end-of-render sound through the configured audioPlayer program.
    /// </summary>
    public class AudioPlayer
    {
        private readonly AeRendererStateProxy _state;
        private readonly IConfiguration _configuration;

        public AudioPlayer(AeRendererStateProxy state, IConfiguration configuration)
        {
            _state = state;
            _configuration = configuration;
        }

        /// <summary>
        /// True when the player exits with 0; a failed start goes to the state's error message.
        /// </summary>
        public async Task<bool> Play()
        {
            try
            {
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        FileName = _configuration.GetValue<string>("audioPlayer")?.Replace("\"", "")
                    }
                })
                {
                    process.Start();
                    await process.WaitForExitAsync();
                    return process.ExitCode == 0;
                }
            }
            catch (Exception e)
            {
                _state.setErrorState(e.Message);
                return false;
            }
        }
    }
}

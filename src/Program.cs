using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BGRendererMax
{
    public class Program
    {
        /// <summary>
        /// Tool paths come from the command line, e.g. --ffmpeg=/usr/bin/ffmpeg --aftercodecs=...
        /// --processThrottler=... --audioPlayer=...; Startup only logs a missing one.
        /// </summary>
        public static void Main(string[] args)
        {
            Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .UseSerilog()
                .ConfigureWebHostDefaults(webBuilder => webBuilder.UseStartup<Startup>());
    }
}

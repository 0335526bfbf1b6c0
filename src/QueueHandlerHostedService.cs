/*
 * Runs a render queue kept in the shared app state and starts the external processes for it.
 * FillQueue and RemoveFromQueue change the queue. StartProcessingNextRenders pops scheduled items
 * while the next one allows more threads than are running, and sends each through optional
 * pre-renders to one renderer process. Output from the renderer becomes job updates. On exit, the
 * job is finished, sound and post-renders may run, more renders are started, and the optional
 * notifier is synced. A CPU throttler process can be started against the running renderers. All
 * shared data is reached through GetState().
 */
using BGRendererMax.Factories;
using BGRendererMax.Models;
using Microsoft.Extensions.Configuration;
using Serilog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace BGRendererMax
{

    public class QueueHandlerHostedService : AppStateAccessBackgroundService
    {

        /// <summary>
        /// Read by key for executable paths ("ffmpeg", "processThrottler", "aftercodecs"), with
        /// double quotes stripped, and passed to AudioPlayer.
        /// </summary>
        protected readonly IConfiguration Configuration;

        /// <summary>
        /// 0 or 1 flag, changed only through Interlocked, so overlapping renderer starts schedule
        /// at most one throttler launch at a time.
        /// </summary>
        int _limiterScheduledToStart = 0;
        /// <summary>
        /// Protected, so the service can only be built by a derived class.
        /// </summary>
        protected QueueHandlerHostedService(IConfiguration configuration)
        {
            Configuration = configuration;
        }
        /// <summary>
        /// Holds at most one notifier; it stays null until AddOnOutputNotifications and is synced
        /// after output lines and process exits.
        /// </summary>
        ISyncable _onOutputNotifications;
        /// <summary>
        /// Keeps only the latest notifier; a second call replaces the first.
        /// </summary>
        public void AddOnOutputNotifications(ISyncable notifier) {
            _onOutputNotifications = notifier;
        }
        /// <summary>
        /// Returns the notifier's Disconnect result and needs a notifier set beforehand; the field
        /// itself is left set.
        /// </summary>
        public async Task<bool> removeOnOutputNotifications()
        {
            return await _onOutputNotifications.Disconnect();

        }

        // OPERATIONS FOR QUEUE MANAGEMENT

        public void FillQueue(BgRendererArgsProxy argsProxy)
                {
                    // Items are only appended to state here; rendering begins when
                    // StartProcessingNextRenders runs.
                    List<RenderQueueItem> items = QueueFactory.CreateRenderQueueFromArgs(argsProxy);

                    GetState().AddToQueue(items);

                }
        /// <summary>
        /// State reports whether a running job was removed and which frame names belong to the
        /// removed work; the matching files are then deleted from disk.
        /// </summary>
        public bool RemoveFromQueue(RenderQueueItemRemoveOperation operation) // return true if processed job was removed
        {
            (bool removeRunning, List<string> framesToDelete) = GetState().removeFromQueue(operation);
            var removedFrameNumbers = framesToDelete.Select(DataUtils.GetPositiveNumberFromString).Where( x => x > 0).ToArray();
            // Deletion spans Min to Max + 1, so frames 10, 12 and 15 give the range 10 to 16. If
            // every name parsed to zero or less, nothing is deleted.
            if(removedFrameNumbers.Length > 0){
                // The operation's path is URL-decoded before it is used as the file mask.
                FileSystemOperations.ApplyOperationToFilesRangeByMask(
                    WebUtility.UrlDecode(operation.Path), 
                    removedFrameNumbers.Min(), 
                    removedFrameNumbers.Max() + 1, 
                    (FileInfo file) => {
                    Console.WriteLine("Deleting because canceled: " + file.Name);
                    file.Delete();
                }
                );

            }

            return removeRunning;
        }

        /// <summary>
        /// No scheduled items gives false; otherwise the next item's MaxThreads must exceed the
        /// current thread count, e.g. MaxThreads 2 with 1 running gives true and with 2 running
        /// gives false.
        /// </summary>
        bool shouldSpawnThread()
        {
            int threadsNum = GetState().GetCurrentThreadsNumber();
            int length = GetState().getScheduledQueueItemsCount();
            if (length == 0)
            {
                return false;
            }
            // Only peeks at the next index; StartProcessingNextRenders pops it after this check
            // passes.
            int nextIndex = GetState().getNextScheduledItem();
            RenderQueueItem queueItem = GetState().getQueueItemByIndex(nextIndex);
            return queueItem.MaxThreads > threadsNum;
        }

        /// <summary>
        /// Adds a thread in state, raises the limit of the item behind the last started job by one,
        /// then tries to start more renders.
        /// </summary>
        public void AddThread()
        {
            GetState().AddThreadToScheduledItems();
            Job lastJob = GetState().getLastStartedJob();

            // With no started job, the state change above stays in place, but no item limit is
            // raised and nothing is started here.
            if (lastJob == null) { return; }
            RenderQueueItem itemToModify = GetState().getQueueItemByKey(lastJob.GetKey());

            // E.g. MaxThreads 2 becomes 3, so shouldSpawnThread can pass again while 2 threads
            // run.
            itemToModify.MaxThreads += 1;
            StartProcessingNextRenders();
        }

        public async void StartProcessingNextRenders()
        {
            // startProcessingFor is not awaited, so each check sees whatever thread count state
            // holds when the previous call returns.
            while(shouldSpawnThread()){

                int nextIndex = GetState().popNextScheduledItem();
                RenderQueueItem queueItem = GetState().getQueueItemByIndex(nextIndex);
                startProcessingFor(queueItem);
            }

        }

        private async Task<bool> StartPreRenders(RenderQueueItem queueItem){

                // Only the first pre-render is examined; any type other than "REMOVE_EXISTING" is
                // left as it is, and true is returned either way.
                if (queueItem.PreRenders[0].Type == "REMOVE_EXISTING")
                {
                    // The list entry is replaced, so the item keeps the typed pre-render that was
                    // run.
                    queueItem.PreRenders[0] = new RemoveExistingPreRender(queueItem.PreRenders[0]);
                    await queueItem.PreRenders[0].Run(GetState());

                    return true;
                }

            return true;

        }

        private async void StartPostRenderers(RenderQueueItem queueItem){


                // Only the first post-render is handled; types other than "FFMPEG" and
                // "AFTERCODECS" do nothing.
                switch(queueItem.PostRenders[0].Type)
                {
                    case "FFMPEG": 
                        Console.WriteLine("Starting FFMPEG");
                        queueItem.PostRenders[0] = new FfmpegPostRender(queueItem.PostRenders[0], Configuration.GetValue<string>("ffmpeg").Replace("\"", ""));
                        // Started without awaiting, so this method returns while FFmpeg still
                        // runs.
                        queueItem.PostRenders[0].Run(GetState());
                        break;
                    case "AFTERCODECS": 
                        Console.WriteLine("Starting AERENDER");
                        runAfterCodecsWithArgs(queueItem.PostRenders[0]);
                        break;
                }

        }

        public bool HasUnfinishedJobs()
        {
            AeRendererStateProxy state = GetState();
            // False only when no threads run and nothing is scheduled, e.g. 0 threads with 1
            // scheduled item gives true.
            return state.GetCurrentThreadsNumber() == 0 && state.getScheduledQueueItemsCount() == 0 ? false: true;
        }
        public void ClearFinishedJobs()
        {
            GetState().FlushQueue();
        }

        public async Task<bool> RunAudioPlayer()
        {
            // A new player is built on each call, with the current state and configuration.
            AudioPlayer audioPlayer = new AudioPlayer(GetState(), Configuration);
            return await audioPlayer.Play();
        }

        public async void RunProcessThrottler()
        {
            AeRendererStateProxy state = GetState();
            TaskCompletionSource<int> eventHandled = new TaskCompletionSource<int>();

            List<string> args = new List<string>();

            // Renderer processes are found by process name, not by the jobs tracked in state.
            Process[] ae = System.Diagnostics.Process.GetProcessesByName("aerendercore");
            Process[] afx = System.Diagnostics.Process.GetProcessesByName("AfterFX.com");
            Process[] processes = ae.Concat(afx).ToArray();
            List<int> pids = GetState().getCPUThrottlerPids();
            // Earlier throttlers are killed before the check below, so they stop even when no
            // renderer process remains.
            foreach(int id in pids)
            {
                Process.GetProcessById(id).Kill();
            }
            if(processes.Length == 0) { return; }
            
            // E.g. renderer ids 101 and 202 with a limit of 50 give the arguments
            // "-pids=[101,202]" and "-cpu=50".
            string PIDs = string.Join(",", Array.ConvertAll(processes, proc => proc.Id.ToString()));
            args.Add("-pids=["+ PIDs +"]");
            args.Add("-cpu=" + state.getCPULimit());
            try
            {
                // The throttler executable comes from the "processThrottler" setting with double
                // quotes removed.
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = this.Configuration.GetValue<string>("processThrottler").Replace("\"", "")

                    }
                })
                {
                    foreach(string arg in args)
                    {
                        Console.WriteLine("ARG: " + arg);
                        // ArgumentList passes each entry as its own argument, so the runtime
                        // quotes values that contain spaces.
                        process.StartInfo.ArgumentList.Add(arg);
                    }
                    
                    process.StartInfo.CreateNoWindow = true;
                    // Redirection is required before BeginOutputReadLine and BeginErrorReadLine
                    // can be called.
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    // Attach event handler for each output
                    process.OutputDataReceived += new DataReceivedEventHandler(EchoOutputDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(EchoOutputDataReceived);

                    process.Start();
                    // The id is recorded right after Start, so the next call can kill this
                    // throttler; the Exited handler removes it again.
                    state.addLimiterToList(process.Id);
                    // Start reading
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    process.Exited += delegate(object sender, EventArgs _args)
                    {
                        Serilog.Log.Warning("ProcessThrottler Exit time    : {0}\n" +
                        "ProcessThrottler Exit code    : {1}\n",
                        process.ExitTime, process.ExitCode);
                        state.removeLimiterFromList(process.Id);
                        eventHandled.SetResult(process.ExitCode);
                    };
                    // Set after Exited is attached, so a process that has already ended still
                    // calls the handler, once.
                    process.EnableRaisingEvents = true;
                
                    // Holds the using block open until Exited sets the result, so the Process is
                    // not disposed while the throttler runs.
                    await eventHandled.Task;



                }
                
            }
            catch (Exception e)
            {
                // A failure to configure or start the throttler is recorded as the state's error
                // text.
                state.setErrorState(e.ToString());
                eventHandled.SetResult(120);
            }

        }
        /// <summary>
        /// Echoes throttler output to the console once; the null that ends a stream is skipped.
        /// </summary>
        internal async static void EchoOutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
        {
            if (outLine.Data != null)
            {
                System.Console.WriteLine(outLine.Data);

            }
        }


        private async void runAfterCodecsWithArgs(PostRender afterCodecsPostRender)
        {
            AeRendererStateProxy state = GetState();
            // The post-render is marked as started before launch, so a launch failure leaves that
            // mark and sets the error state.
            state.markPostRenderStarted(afterCodecsPostRender);
            TaskCompletionSource<int> eventHandled = new TaskCompletionSource<int>();
            
            List<string> args = afterCodecsPostRender.Args;

            try
            {
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = this.Configuration.GetValue<string>("aftercodecs").Replace("\"", "")

                    }
                })
                {
                    foreach(string arg in args)
                    {
                        System.Console.WriteLine("ARG: " + WebUtility.UrlDecode(arg));
                        // Each argument is URL-decoded before it is logged and passed, e.g. "%20"
                        // becomes a space.
                        process.StartInfo.ArgumentList.Add(WebUtility.UrlDecode(arg));
                    }
                    
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    // Attach event handler for each output
                    process.OutputDataReceived += new DataReceivedEventHandler(outputParseDataHandler);
                    process.ErrorDataReceived += new DataReceivedEventHandler(outputParseDataHandler);

                    process.Start();
                    // Start reading
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    process.Exited += delegate(object sender, EventArgs _args)
                    {
                        // Exited can come before the last output lines; this waits for them.
                        process.WaitForExit();
                        Serilog.Log.Warning("AfterCodecs Exit time    : {0}\n" +
                        "AfterCodecs Exit code    : {1}\n",
                        process.ExitTime, process.ExitCode);
                        // A non-zero exit marks the post-render as failed with an empty message;
                        // zero marks it finished.
                        if(process.ExitCode != 0)
                        {
                            state.markPostRenderError(afterCodecsPostRender, "");
                        }
                        else
                        {
                            state.markPostRenderFinished(afterCodecsPostRender);

                        }
                        eventHandled.SetResult(process.ExitCode);
                    };
                    // Set after Exited is attached, so a process that has already ended still
                    // calls the handler, once.
                    process.EnableRaisingEvents = true;
                
                    await eventHandled.Task;
                }
                
            }
            catch (Exception e)
            {
                state.setErrorState(e.ToString());
                eventHandled.SetResult(120);
            }

            // A null line ends a stream and is skipped; lines the parser returns null for are only
            // logged, and others update the post-render's progress.
            async void outputParseDataHandler(object sendingProcess, DataReceivedEventArgs outLine)
            {
                if (outLine.Data == null) {
                    return;
                }
                AfterCodecsPostRenderProgressUpdate update = AfterCodecsLineParser.Parse(outLine.Data);
                if (update != null) {
                    state.updatePostRender(afterCodecsPostRender, update);
                }
                // The millisecond timestamp is printed directly before the line, with no
                // separator.
                System.Console.WriteLine(DateTimeOffset.Now.ToUnixTimeMilliseconds().ToString() + outLine.Data);
            }

        }

        /// <summary>
        /// Starts one renderer process from the item's ExecutionArgs, registers a Job for it in
        /// state, turns its output into job updates, and on exit finishes the job and starts
        /// further work.
        /// </summary>
        private async void runAEWorkerFor(RenderQueueItem queueItem)
        {
            AeRendererStateProxy state = GetState();
            // Captured by the output handler and the Exited handler, so both refer to the job
            // created after Start.
            string currentJobId = "";

            TaskCompletionSource<int> eventHandled = new TaskCompletionSource<int>();
            ExecutionArgs execArgs = queueItem.GetExecutionArgs();
            try
            {
                using (Process process = new Process()
                {
                    StartInfo =
                    {
                        UseShellExecute = false,
                        FileName = execArgs.GetExecutable()

                    }
                })
                {
                    List<string> commands = execArgs.GetCommandsList();

                    foreach(var command in commands){
                        process.StartInfo.ArgumentList.Add(command);

                    }

                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.RedirectStandardOutput = true;
                    process.StartInfo.RedirectStandardError = true;

                    // Attach event handler for each output
                    process.OutputDataReceived += new DataReceivedEventHandler(ParseAndLogOutputDataReceived);
                    process.ErrorDataReceived += new DataReceivedEventHandler(ParseAndLogOutputDataReceived);

                    // If Start throws, no job is registered and the catch below records the error.
                    process.Start();
                    queueItem.Threads.Add(process);
                    Job job = JobFactory.CreateJobFromQueueItem(queueItem);
                    job.ParentId = state.GetId();
                    // The id is set before output reading begins, so the output handler never
                    // looks up a job before it exists.
                    currentJobId = job.Id;
                    state.StartedJob(job);
                    // Start reading
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();

                    // Runs 3 seconds later without being awaited; a limit from 1 to 99 starts the
                    // throttler, so 50 throttles while 0 or 100 does not.
                    Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        int cpuLimit = GetState().getCPULimit();
                        // CompareExchange returns the old value; 0 means this task won the flag
                        // and the others skip.
                        if (cpuLimit > 0 && cpuLimit < 100 && Interlocked.CompareExchange(ref _limiterScheduledToStart, 1, 0) == 0)
                        {
                            try
                            {
                                Console.WriteLine("required throttling");
                                await Task.Delay(TimeSpan.FromSeconds(1));
                                RunProcessThrottler();
                                Console.WriteLine("throttling");
                            }
                            finally
                            {
                                // RunProcessThrottler is not awaited, so the flag clears as soon
                                // as the launch call returns, not when the throttler exits.
                                Interlocked.Exchange(ref _limiterScheduledToStart, 0);
                            }
                        }
                    });
                    // The last-job check and item lookup run before FinishJobWithId; more renders
                    // are started only after the job has been finished in state.
                    process.Exited += delegate(object sender, EventArgs args)
                    {
                        // Exited can come before the last output lines; this waits for them.
                        process.WaitForExit();
                        bool isLastForQueueItem = state.IsLastJobForRelatedQueueItem(currentJobId, process.ExitCode);
                        Serilog.Log.Warning("Checking" + isLastForQueueItem);
                        if (isLastForQueueItem) {
                            // The item is found through the ended job's key; a null result is
                            // logged as fatal and skips sound and post-renders.
                            RenderQueueItem finishedQueueItem = state.getQueueItemByKey(state.getJobById(currentJobId).GetKey());
                            Serilog.Log.Warning("Checking related" + isLastForQueueItem);
                            if(finishedQueueItem != null){
                                // Maybe play the sound.
                                if(finishedQueueItem.PlaySound) {
                                // Not awaited; playback runs while the handler continues.
                                RunAudioPlayer();   
                                }
                                if (finishedQueueItem.PostRenders.Count > 0){
                                    Console.WriteLine("SHOULD START POSTRENDERS");
                                    StartPostRenderers(finishedQueueItem);
                                }

                            }
                            else {
                                Log.Fatal("Can't find QItem for ended JobId {@currentJobId}", currentJobId);
                            }

                        }
                        Serilog.Log.Warning("Finishing Job" + currentJobId);
                        state.FinishJobWithId(currentJobId, process.ExitCode);
                        Serilog.Log.Warning("Starting next renders");
                        StartProcessingNextRenders();
                        Serilog.Log.Warning("Exit time    : {0}\n" +
                        "Exit code    : {1}\n",
                        process.ExitTime, process.ExitCode);
                        // Both branches come down to calling Sync when a notifier is set and
                        // giving false when it is not; the result is discarded.
                        _ = Task.Run(() =>
                        {
                            return _onOutputNotifications != null ? 
                            _onOutputNotifications?.Sync() : 
                            Task.Run<bool>(async () => {
                                bool hasStarted = _onOutputNotifications != null;

                                if(hasStarted)
                                {
                                    hasStarted = await _onOutputNotifications?.Sync();
                                }
                                return hasStarted; 
                            });
                        });

                        // Completing the source lets the awaiting method leave the using block.
                        eventHandled.SetResult(process.ExitCode);
                    };
                    // Set after Exited is attached, so a process that has already ended still
                    // calls the handler, once.
                    process.EnableRaisingEvents = true;
                    await eventHandled.Task;
                    

                }
                
            }
            catch (Exception e)
            {
                // A configuration or start failure is recorded as the state's error text and
                // logged.
                state.setErrorState(e.ToString());
                eventHandled.SetResult(120);
                Log.Warning("Catch error here. Error: " + e);
            }

            // Prints each raw line, parses it against the job's frame, and writes the update to
            // state; after every line it also syncs the notifier when one is set.
            async void ParseAndLogOutputDataReceived(object sendingProcess, DataReceivedEventArgs outLine)
            {
                Console.WriteLine(outLine.Data);
                if (outLine.Data == null) {
                    return;
                }

                Job job = this.GetState().getJobById(currentJobId);
                JobActionUpdate jobActionUpdate = AeLineParser.Parse(outLine.Data, job.Frame);

                    Serilog.Log.Warning(outLine.Data);


                this.GetState().UpdateJobWithId(jobActionUpdate, currentJobId);
                // IsDone is a string, and only the exact text "true" counts.
                if(job.IsDone.Equals("true"))
                {
                    // A renderer that reports done but is still running 3 seconds later is killed
                    // together with its child processes.
                    Task.Run(async () =>
                    {
                        await Task.Delay(3000);
                        Process process = sendingProcess as Process;
                        if(!process.HasExited) {
                            try {

                            Serilog.Log.Warning("Manually killing process");
                            // Kill(true) ends the whole process tree, not just the renderer.
                            process.Kill(true);
                            }
                            catch(Exception ex) {
                            Serilog.Log.Warning("Can't kill process " + ex);
                            }

                        }

                    });

                }

                _ = Task.Run(() =>
                {
                    return _onOutputNotifications != null ? _onOutputNotifications?.Sync() : null;
                });
            }

        }
        
        /// <summary>
        /// Runs the item's pre-renders, if it has any, then starts one renderer for it.
        /// </summary>
        /// <param name="queueItem"></param>
        private async void startProcessingFor(RenderQueueItem queueItem)
        {
            // A null or empty pre-render list skips straight to the renderer.
            if(queueItem.PreRenders != null && queueItem.PreRenders.Count > 0) {
                await StartPreRenders(queueItem);
            }
            // The renderer starts only after any pre-renders have been awaited.
            runAEWorkerFor(queueItem);

        }

        /// <summary>
        /// Only logs start-up; queue work is driven by the public methods, not by this loop.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stopToken)
        {
            Console.WriteLine("Initialized Service");
        }

    }
}

using BGRendererMax.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BGRendererMax
{
    /// <summary>
    /// Wraps one AeRendererState. Process output and exits arrive on many threads, so every
    /// method takes the same lock.
    /// </summary>
    public class AeRendererStateProxy
    {
        private readonly AeRendererState _state;
        private readonly object _lock = new object();
        /// <summary>
        /// Jobs whose process exit has been seen by IsLastJobForRelatedQueueItem.
        /// </summary>
        private readonly HashSet<string> _endedJobIds = new HashSet<string>();

        public AeRendererStateProxy(AeRendererState state)
        {
            _state = state;
        }

        // QUEUE

        /// <summary>
        /// Appends the items and schedules each item's key once for every thread it may run.
        /// </summary>
        public void AddToQueue(List<RenderQueueItem> items)
        {
            lock (_lock)
            {
                foreach (RenderQueueItem item in items)
                {
                    _state.Queue.Add(item);
                    _state.ScheduledQueueItems.AddRange(Enumerable.Repeat(item.Key, item.MaxThreads));
                }
                refreshDoneAndPause();
            }
        }

        public int getScheduledQueueItemsCount()
        {
            lock (_lock) return _state.ScheduledQueueItems.Count;
        }

        /// <summary>
        /// The queue index of the first scheduled key.
        /// </summary>
        public int getNextScheduledItem()
        {
            lock (_lock) return _state.Queue.FindIndex(item => item.Key == _state.ScheduledQueueItems[0]);
        }

        public int popNextScheduledItem()
        {
            lock (_lock)
            {
                int index = getNextScheduledItem();
                _state.ScheduledQueueItems.RemoveAt(0);
                return index;
            }
        }

        public RenderQueueItem getQueueItemByIndex(int index)
        {
            lock (_lock) return _state.Queue[index];
        }

        public RenderQueueItem getQueueItemByKey(string key)
        {
            lock (_lock) return _state.Queue.FirstOrDefault(item => item.Key == key);
        }

        public void FlushQueue()
        {
            lock (_lock)
            {
                _state.Jobs.Clear();
                _state.Queue.Clear();
                _state.ScheduledQueueItems.Clear();
                _endedJobIds.Clear();
                _state.ErrorMessage = "";
                refreshDoneAndPause();
            }
        }

        /// <summary>
        /// Kills the item's live processes and drops it with its scheduled keys. Returns whether
        /// the item was found and the frames its running jobs had reached.
        /// </summary>
        public (bool, List<string>) removeFromQueue(RenderQueueItemRemoveOperation operation)
        {
            lock (_lock)
            {
                RenderQueueItem item = getQueueItemByKey(operation.Key);
                if (item == null)
                {
                    return (false, new List<string>());
                }
                foreach (var process in item.Threads)
                {
                    try
                    {
                        if (!process.HasExited) process.Kill(true);
                    }
                    catch (InvalidOperationException)
                    {
                        // Its job ended and disposed it.
                    }
                }
                _state.ScheduledQueueItems.RemoveAll(key => key == item.Key);
                _state.Queue.Remove(item);
                List<string> frames = _state.Jobs
                    .Where(job => job.GetKey() == item.Key && job.IsDone != "true" && job.Frame != "")
                    .Select(job => job.Frame).ToList();
                refreshDoneAndPause();
                return (true, frames);
            }
        }

        /// <summary>
        /// Puts the key of the last started job's item first in the schedule, if the item is
        /// still queued.
        /// </summary>
        public void AddThreadToScheduledItems()
        {
            lock (_lock)
            {
                Job lastJob = getLastStartedJob();
                if (lastJob != null && getQueueItemByKey(lastJob.GetKey()) != null)
                {
                    _state.ScheduledQueueItems.Insert(0, lastJob.GetKey());
                }
            }
        }

        // JOBS

        public void StartedJob(Job job)
        {
            lock (_lock)
            {
                _state.Jobs.Add(job);
                refreshDoneAndPause();
            }
        }

        public Job getJobById(string id)
        {
            lock (_lock) return _state.Jobs.FirstOrDefault(job => job.Id == id);
        }

        public Job getLastStartedJob()
        {
            lock (_lock) return _state.Jobs.LastOrDefault();
        }

        public int GetCurrentThreadsNumber()
        {
            lock (_lock) return _state.Jobs.Count(job => job.IsDone != "true");
        }

        public void UpdateJobWithId(JobActionUpdate update, string id)
        {
            lock (_lock)
            {
                Job job = getJobById(id);
                if (job == null)
                {
                    return;
                }
                if (update.Frame != null) job.Frame = update.Frame;
                if (update.SecFrame != null) job.SecFrame = update.SecFrame;
                if (update.SecTotal != null) job.SecTotal = update.SecTotal;
                if (update.Error != null)
                {
                    job.ErrorMessage = update.Error;
                    _state.ErrorMessage = update.Error;
                }
            }
        }

        /// <summary>
        /// True when the job ended well and no other job of its item runs or is scheduled. Each
        /// exit asks this before FinishJobWithId and counts as ended from then on, so of two jobs
        /// that end at once only the later one is the last.
        /// </summary>
        public bool IsLastJobForRelatedQueueItem(string id, int exitCode)
        {
            lock (_lock)
            {
                _endedJobIds.Add(id);
                Job job = getJobById(id);
                if (exitCode != 0 || job == null)
                {
                    return false;
                }
                return !_state.Jobs.Any(other => other.GetKey() == job.GetKey() && other.IsDone != "true" && !_endedJobIds.Contains(other.Id))
                       && !_state.ScheduledQueueItems.Contains(job.GetKey());
            }
        }

        public void FinishJobWithId(string id, int exitCode)
        {
            lock (_lock)
            {
                Job job = getJobById(id);
                if (job != null)
                {
                    job.IsDone = "true";
                    if (exitCode != 0 && job.ErrorMessage == "")
                    {
                        job.ErrorMessage = "Exit code " + exitCode;
                    }
                }
                refreshDoneAndPause();
            }
        }

        /// <summary>
        /// The state is done once nothing runs or is scheduled; a pause can be asked for only
        /// while a job runs.
        /// </summary>
        private void refreshDoneAndPause()
        {
            bool running = GetCurrentThreadsNumber() > 0;
            _state.IsDone = running || _state.ScheduledQueueItems.Count > 0 ? "" : "true";
            _state.Pause.Controllable = running ? PauseProcessControllable.Allowed : PauseProcessControllable.Denied;
        }

        // STATE

        public string GetId()
        {
            lock (_lock) return _state.Id;
        }

        public AeRendererState GetModel()
        {
            lock (_lock) return _state;
        }

        public void setErrorState(string message)
        {
            lock (_lock) _state.ErrorMessage = message;
        }

        public void setPauseState(PauseProcessState pauseState)
        {
            lock (_lock) _state.Pause.State = pauseState;
        }

        // CPU

        public void setCPUStats(CPUStats cpuStats)
        {
            lock (_lock) _state.RenderCpuStats.Percents = cpuStats.Percents;
        }

        public void setCPULimit(double limit)
        {
            lock (_lock) _state.RenderCpuStats.Limit = limit;
        }

        /// <summary>
        /// 0 while paused, so a throttler then holds the renderers stopped.
        /// </summary>
        public int getCPULimit()
        {
            lock (_lock) return _state.Pause.State == PauseProcessState.Paused ? 0 : (int)_state.RenderCpuStats.Limit;
        }

        public List<int> getCPUThrottlerPids()
        {
            lock (_lock) return new List<int>(_state.RenderCpuStats.LimiterPIDs);
        }

        public void addLimiterToList(int pid)
        {
            lock (_lock) _state.RenderCpuStats.LimiterPIDs.Add(pid);
        }

        public void removeLimiterFromList(int pid)
        {
            lock (_lock) _state.RenderCpuStats.LimiterPIDs.Remove(pid);
        }

        // POST-RENDERS

        public void markPostRenderStarted(PostRender postRender)
        {
            lock (_lock) postRender.State = PostRenderState.Started;
        }

        public void markPostRenderFinished(PostRender postRender)
        {
            lock (_lock) postRender.State = PostRenderState.Finished;
        }

        public void markPostRenderError(PostRender postRender, string message)
        {
            lock (_lock)
            {
                postRender.State = PostRenderState.Error;
                postRender.ErrorMessage = message;
            }
        }

        internal void updatePostRender(PostRender postRender, AfterCodecsPostRenderProgressUpdate update)
        {
            lock (_lock) postRender.Frame = update.Frame;
        }
    }
}

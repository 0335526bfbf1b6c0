using System.Collections.Generic;
using BGRendererMax.Models;

namespace BGRendererMax.Factories
{
    public static class QueueFactory
    {
        /// <summary>
        /// One queue item for each run of consecutive entries that are the same object, i.e. one
        /// request with threads N, which may then run on N threads.
        /// </summary>
        public static List<RenderQueueItem> CreateRenderQueueFromArgs(BgRendererArgsProxy argsProxy)
        {
            List<BGRendererArgs> rawList = argsProxy.GetRawList();
            List<List<string>> commandsList = argsProxy.GetCommandsList();
            var items = new List<RenderQueueItem>();
            for (int index = 0; index < rawList.Count;)
            {
                BGRendererArgs args = rawList[index];
                int threads = 1;
                while (index + threads < rawList.Count && ReferenceEquals(rawList[index + threads], args))
                {
                    threads++;
                }
                items.Add(new RenderQueueItem
                {
                    Key = KeyGenerator.GetUniqueKey(10),
                    Executable = argsProxy.GetAeRenderPathForIndex(index),
                    Commands = commandsList[index],
                    MaxThreads = threads,
                    PlaySound = args.playSound,
                    PreRenders = args.preRenders ?? new List<PreRender>(),
                    PostRenders = args.postRenders ?? new List<PostRender>()
                });
                index += threads;
            }

            return items;
        }
    }
}

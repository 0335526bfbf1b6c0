/*
 * Creates the Job record for one renderer thread of a queue item, tied to it by the item's Key.
 */
using BGRendererMax.Models;

namespace BGRendererMax.Factories
{
    public static class JobFactory
    {
        public static Job CreateJobFromQueueItem(RenderQueueItem queueItem)
        {
            return new Job
            {
                Id = KeyGenerator.GetUniqueKey(10),
                QueueItemKey = queueItem.Key
            };
        }
    }
}

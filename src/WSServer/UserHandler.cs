using System.Collections.Generic;

namespace BGRendererMax.WSServer
{
    public static class UserHandler
    {
        /// <summary>
        /// This set is shared across all hub instances; connects and disconnects may call it
        /// concurrently, so they change it under a lock on the set.
        /// </summary>
        public static HashSet<string> ConnectedIds = new HashSet<string>();
    }
}

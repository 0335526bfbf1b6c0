/*
 * Shares one Random across threads under a lock, since Random is not thread-safe; max stays
 * exclusive.
 */
using System;


namespace BGRendererMax
{
    public static class RandomUtils
    {
        private static readonly Random Getrandom = new Random();

        public static int GetRandomNumber(int min, int max)
        {
            lock (Getrandom)
            {
                return Getrandom.Next(min, max);
            }
        }
    }
}

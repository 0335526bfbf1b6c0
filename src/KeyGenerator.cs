using System.Security.Cryptography;

namespace BGRendererMax
{
    public static class KeyGenerator
    {
        private const string Chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        /// <summary>
        /// Random letters and digits from a cryptographic generator.
        /// </summary>
        public static string GetUniqueKey(int size)
        {
            return RandomNumberGenerator.GetString(Chars, size);
        }
    }
}

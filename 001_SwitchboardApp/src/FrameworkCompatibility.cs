using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Controls;

namespace Switchboard.App
{
    internal static class FrameworkCompatibility
    {
        public static string InstanceKey(string identity)
        {
            using (var sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, so the result is always 64 uppercase hex characters once
                // the dashes are removed.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(identity)))
                    .Replace("-", "");
            }
        }

        public static int ProcessId => Process.GetCurrentProcess().Id;
        /// <summary>
        /// Extension method for a Contains that takes a comparison. An empty text always matches.
        /// </summary>
        public static bool Contains(this String value, String text, StringComparison comparison) =>
            value.IndexOf(text, comparison) >= 0;
        /// <summary>
        /// When min is greater than max, max wins; for example Clamp(5, 10, 3) returns 3.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Min(max, Math.Max(min, value));
        /// <summary>
        /// Returns false with value set to default when the key is absent.
        /// </summary>
        public static bool Remove<TKey, TValue>(this Dictionary<TKey, TValue> values, TKey key, out TValue value)
        {
            if (!values.TryGetValue(key, out value))
            {
                return false;
            }
            return values.Remove(key);
        }
    }
}

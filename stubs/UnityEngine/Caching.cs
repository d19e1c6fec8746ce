// Stands in for the Unity engine: Hash128 and the download cache, kept in memory. A download with a
// non-zero hash is recorded under the file name of its URL.
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public readonly record struct Hash128(ulong u64_0, ulong u64_1)
    {
        /// <summary>
        /// Reads 32 hex digits, as ToString writes them.
        /// </summary>
        public static Hash128 Parse(string hashString)
        {
            return new Hash128(ulong.Parse(hashString.Substring(0, 16), NumberStyles.HexNumber), ulong.Parse(hashString.Substring(16, 16), NumberStyles.HexNumber));
        }

        public override string ToString()
        {
            return u64_0.ToString("x16") + u64_1.ToString("x16");
        }
    }

    public static class Caching
    {
        /// <summary>
        /// Kept only in memory and lost when the process ends, unlike Unity, whose cache persists
        /// on disk.
        /// </summary>
        static readonly Dictionary<string, List<Hash128>> cachedVersions = new Dictionary<string, List<Hash128>>();

        internal static void Record(string url, Hash128 hash)
        {
            lock (cachedVersions)
            {
                string name = Path.GetFileName(url);
                if (!cachedVersions.ContainsKey(name))
                {
                    cachedVersions[name] = new List<Hash128>();
                }
                if (!cachedVersions[name].Contains(hash))
                {
                    cachedVersions[name].Add(hash);
                }
            }
        }

        public static bool IsVersionCached(string url, Hash128 hash)
        {
            lock (cachedVersions)
            {
                return cachedVersions.TryGetValue(Path.GetFileName(url), out List<Hash128> versions) && versions.Contains(hash);
            }
        }

        public static void GetCachedVersions(string assetBundleName, List<Hash128> outCachedVersions)
        {
            lock (cachedVersions)
            {
                outCachedVersions.Clear();
                if (cachedVersions.TryGetValue(assetBundleName, out List<Hash128> versions))
                {
                    outCachedVersions.AddRange(versions);
                }
            }
        }

        /// <summary>
        /// Always returns true in this stub, unlike Unity, where ClearCache returns false while
        /// cached files are in use.
        /// </summary>
        public static bool ClearCache()
        {
            lock (cachedVersions)
            {
                cachedVersions.Clear();
                return true;
            }
        }

        public static bool ClearAllCachedVersions(string assetBundleName)
        {
            lock (cachedVersions)
            {
                return cachedVersions.Remove(assetBundleName);
            }
        }
    }
}

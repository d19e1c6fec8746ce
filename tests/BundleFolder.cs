/*
 * Builds throwaway bundle files and manifests for the tests. Each instance owns a uniquely named
 * temp directory, and Dispose deletes that directory with everything in it. Write packs named text
 * assets into a zip archive. Manifest and Entry build an AssetManifest, and WriteManifest
 * serializes one to JSON and stores it inside a bundle under the given asset name.
 */
using System;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using LANNOLIX.AssetBundleSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A temporary folder of bundles: zip archives, the stand-in engine's bundle format.
    /// </summary>
    public sealed class BundleFolder : IDisposable
    {
        public const string HashA = "0123456789abcdef0123456789abcdef";
        public const string HashB = "fedcba9876543210fedcba9876543210";

        /// <summary>
        /// The GUID in "N" form gives every instance its own folder, so leftovers from an earlier
        /// run cannot collide with it.
        /// </summary>
        public readonly string path = Path.Combine(Path.GetTempPath(), "bundles-" + Guid.NewGuid().ToString("N"));

        public BundleFolder()
        {
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// The trailing slash lets callers append a file name directly, as in Url + "solo.bundle".
        /// </summary>
        public string Url => "file://" + path + "/";

        public string File(string name) => Path.Combine(path, name);

        public static void Write(string file, params (string name, string text)[] assets)
        {
            // Parent folders are created first so that callers can write into nested paths, such
            // as a streaming subfolder.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using ZipArchive zip = ZipFile.Open(file, ZipArchiveMode.Create);
            foreach ((string name, string text) in assets)
            {
                using StreamWriter writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        public static AssetManifest Manifest(params AssetManifest.ManifestEntry[] entries)
        {
            // The "1.0" argument is what the manager's local manifest details report as the app
            // version.
            AssetManifest manifest = new AssetManifest("test", "1.0", "7");
            manifest.assetList.AddRange(entries);
            return manifest;
        }

        public static void WriteManifest(string file, string assetName, params AssetManifest.ManifestEntry[] entries)
        {
            Write(file, (assetName + ".json", JsonUtility.ToJson(Manifest(entries))));
        }

        public static AssetManifest.ManifestEntry Entry(string name, string hash, params string[] dependencies)
        {
            // Every entry gets the same size, 1048576, which the info queries later read back.
            return new AssetManifest.ManifestEntry(name, 12, hash, 1048576, dependencies);
        }

        public void Dispose()
        {
            Directory.Delete(path, true);
        }
    }
}

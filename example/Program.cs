using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Interfaces.RestWorkers;
using LANNOLIX.AssetBundleSystem;
using LANNOLIX.NetworkSystem;

namespace Example
{
    /// <summary>
    /// Does the engine's part: builds the sample bundles, creates the manager, calls Awake, runs its
    /// coroutines and destroys it. The same asset is then loaded through the Task-based provider.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main()
        {
            // The engine's build step: each folder of Bundles/ is packed into a bundle, in a folder
            // that stands for the content server.
            string server = Path.Combine(Path.GetTempPath(), "asset-bundle-example-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(server);
            foreach (string folder in Directory.GetDirectories(Path.Combine(AppContext.BaseDirectory, "Bundles")))
            {
                ZipFile.CreateFromDirectory(folder, Path.Combine(server, Path.GetFileName(folder)));
            }
            try
            {
                return await Run(server);
            }
            finally
            {
                Directory.Delete(server, true);
            }
        }

        static async Task<int> Run(string server)
        {
            AssetBundleManager manager = new AssetBundleManager();
            manager.Awake();
            manager.StartCoroutine(manager.LoadAssetManifest("file://" + server + "/manifest.bundle"));

            TextAsset level = null;
            manager.StartCoroutine(manager.LoadAssetBundleAndAsset<TextAsset>("example", "levels.bundle", "level1", asset => level = asset));
            if (!level)
            {
                Console.Error.WriteLine("The manager could not load level1 from levels.bundle");
                return 1;
            }
            Console.WriteLine("Manager loaded level1: " + level.text);
            Console.WriteLine(manager.GetAssetBundleDetails("levels.bundle"));

            // The provider's caller builds the available bundles from the manifest.
            AssetManifest manifest = AssetBundle.LoadFromFile(Path.Combine(server, "manifest.bundle")).LoadAsset<AssetManifest>("manifest");
            Dictionary<string, AssetBundleObject> availableBundles = new Dictionary<string, AssetBundleObject>();
            foreach (AssetManifest.ManifestEntry entry in manifest.assetList)
            {
                availableBundles[entry.assetName] = new AssetBundleObject("file://" + server + "/", entry);
            }
            AssetBundleProvider provider = new AssetBundleProvider(availableBundles, new LowerCaseNameConverter(), new RestHandler(2), Debug.unityLogger);
            TextAsset providedLevel = await provider.LoadAssetFromAssetBundleAsync(new AssetBundleManager.AssetRequest<TextAsset>
            {
                bundleName = "Levels.bundle",
                assetName = "level1",
                instancKey = "example",
                bundleDataProvider = new AssetBundleObjectRestWorkerProvider(new BundleFileProvider(Path.Combine(server, "levels.bundle")))
            });
            if (!providedLevel)
            {
                Console.Error.WriteLine("The provider could not load level1 from levels.bundle");
                return 1;
            }
            Console.WriteLine("Provider loaded level1: " + providedLevel.text);

            provider.UnloadAssetBundle("levels.bundle", "example");
            manager.UnloadAssetBundle("levels.bundle", "example");
            UnityEngine.Object.DestroyImmediate(manager);
            Console.WriteLine("Unloaded; manager destroyed: " + (AssetBundleManager.instance == null));
            return 0;
        }
    }

    /// <summary>
    /// Bundle names are the manifest's, in lower case.
    /// </summary>
    class LowerCaseNameConverter : IAssetBundleNameConverter
    {
        public string Convert(string bundleName, Dictionary<string, AssetBundleObject> availableBundles)
        {
            return bundleName.ToLowerInvariant();
        }
    }

    /// <summary>
    /// Reads one bundle file. Every worker of a provider reads from the same data provider, so the
    /// dependency is read from this file too.
    /// </summary>
    class BundleFileProvider : IDataProvider<AssetBundle>
    {
        readonly string path;

        public BundleFileProvider(string path)
        {
            this.path = path;
        }

        public Task<AssetBundle> GetDataAsync(CancellationToken cancellationToken)
        {
            return Task.Run(() => AssetBundle.LoadFromFile(path), cancellationToken);
        }
    }
}

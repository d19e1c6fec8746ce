using UnityEngine;
using UnityEngine.Networking;
using System.IO;
using LANNOLIX.NetworkSystem;
using System.Collections;
using System.Collections.Generic;
using LANNOLIX.Commands;
using System;
using System.Linq;

namespace LANNOLIX.AssetBundleSystem
{
    /// <summary>
    /// Manager for loading Asset Bundles and Asset Bundle manifest files.
    ///</summary>
    public class AssetBundleManager : MonoBehaviour
    {
        public int assetBundleWorkers = 5;
        public bool dontDestroyOnLoad = true;

        private readonly Dictionary<string, AssetBundleObject> availableBundles = new Dictionary<string, AssetBundleObject>();
        private readonly Dictionary<string, AssetBundleObject> loadedBundles = new Dictionary<string, AssetBundleObject>();
        private readonly Dictionary<string, List<string>> loadedBundleKeys = new Dictionary<string, List<string>>();

        private Dictionary<string, AssetBundleObject> debugRemovedBundles = new Dictionary<string, AssetBundleObject>();

        /// <summary>
        /// Headers sent with the asset bundle requests.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>();

        public List<string> pendingDependencies = new List<string>();

        private RestHandler assetBundleRestHandler;

        private AssetBundleSettings settings => AssetBundleSettings.instance;

        private string localManifestUrl;
        private string remoteManifestUrl;
        private string _remoteContentFolder;
        private AssetManifest localManifest;
        private AssetBundle localManifestBundle;

        private bool hasLocalManifestError = false;
        private bool hasRemoteManifestError = false;

        public Action<RestWorkerBase> onMonitorFullCallback;

        private bool compressionSupportChecked;
        private bool supportsASTC;

        

        /// <summary>
        /// Gets the currently set Asset Bundle Manager.
        /// A manager can be set to this on Awake for simple access to the manager from derived classes.
        /// 
        /// Will return null if no instance has been manually created, and not using singleton.
        /// </summary>
        public static AssetBundleManager instance
        {
            get
            {
                if (m_instance == null)
                    return null;
                return m_instance;
            }
        }

        static AssetBundleManager m_instance = null;
        ///<summary>
        /// Will set this object to Instance on Awake if the instance has not been created yet.
        /// </summary>
        public void Awake()
        {
            if (m_instance != null)
            {
                DestroyImmediate(this);
                return;
            }

            m_instance = this;

            if (dontDestroyOnLoad)
            {
                DontDestroyOnLoad(this);
            }
        }

        public string RemoteContentFolder
        {
            get
            {
                return _remoteContentFolder;
            }

            set
            {
                _remoteContentFolder = value;
            }
        }

        /// <summary>
        /// Loads the Asset Manifest file containing asset bundle information.
        /// This must be loaded before any Asset Bundle is loaded in the Asset Bundle Manager.
        /// This method currently does not check for <param>manifestURL</param> to be a valid url.
        ///</summary>
        public IEnumerator LoadAssetManifest(string manifestURL, Hash128 manifestHash = new Hash128())
        {
            assetBundleRestHandler = new RestHandler(assetBundleWorkers);

            GenerateLocalManifestUrl();

            if(!string.IsNullOrEmpty(settings.overrideManifestUrl))
            {
                remoteManifestUrl = settings.overrideManifestUrl;
            }
            else
            {
                remoteManifestUrl = manifestURL;
            }

            RemoteContentFolder = manifestURL.Substring(0, manifestURL.LastIndexOf("/") + 1);

            yield return LoadLocalManifest();
            yield return LoadRemoteManifest();
        }

        /// <summary>
        /// Creates the local manifest url.
        /// This local url will be fetched from /StreamingAssets/AssetBundles/Final/
        /// </summary>
        void GenerateLocalManifestUrl()
        {
            localManifestUrl = "file:///" + Application.streamingAssetsPath + "/AssetBundles/Final/";
        }

        /// <summary>
        /// Local method for loading the manifest file from local source ( /StreamingAssets/ )
        /// </summary>
        IEnumerator LoadLocalManifest()
        {
            // Create a dummy AssetBundleObject to track this manifest file loading. Fill it with sensible defaults.
            AssetBundleObject info = new AssetBundleObject();
            info.bundleHash = new Hash128();
            info.bundleName = "manifest.bundle";
            info.bundlePath = localManifestUrl + "manifest.bundle";

            // Queue the worker
            RestWorkerBase worker = new AssetBundleRestWorker(info, "",
                ParamCommand.Obtain<AssetBundleManager, RestWorkerBase>(this, (self, w) =>
            {
                self.ParseLocalAssetManifest(w);
            }));
            yield return assetBundleRestHandler.QueueWorker(worker);

            // Cache the other bundles listed by the local manifest
            yield return CacheLocalAssets();
        }

        void ParseLocalAssetManifest(RestWorkerBase worker)
        {
            AssetBundleRestWorker assetBundleRestWorker = (AssetBundleRestWorker) worker;

            if (!assetBundleRestWorker.WasSuccessful())
            {
                hasLocalManifestError = true;
                return;
            }
            
            localManifestBundle = assetBundleRestWorker.GetAssetBundle();
            localManifest = localManifestBundle.LoadAsset<AssetManifest>("manifest");

            foreach (AssetManifest.ManifestEntry assetEntry in localManifest.assetList)
            {
                if (availableBundles.ContainsKey(assetEntry.assetName))
                {
                    availableBundles.Remove(assetEntry.assetName);
                }

                availableBundles.Add(assetEntry.assetName, new AssetBundleObject(localManifestUrl, assetEntry));
            }
        }

        /// <summary>
        /// Loads the asset bundles that settings.localBundles names from the manifest.
        /// </summary>
        IEnumerator CacheLocalAssets()
        {
            foreach (AssetBundleSettings.localBundleInfo info in settings.localBundles)
            {
                foreach (string key in availableBundles.Keys)
                {
                    if (key == info.bundleID && !IsAssetBundleDownloaded(key, false))
                    {
                        // Download
                        yield return CacheAssetBundle(key);
                    }
                }
            }
        }

        public bool HasLocalManifestError()
        {
            return hasLocalManifestError;
        }
        
		/// <summary>
        /// Loads the remote manifest file containing information about asset names, versions, and paths.
        /// </summary>
        IEnumerator LoadRemoteManifest()
        {
            // Create a dummy AssetBundleObject to track the manifest file loading. Fill it with sensible defaults.
            AssetBundleObject info = new AssetBundleObject();
            info.bundleHash = new Hash128();

            // Use the last segment of the url as the bundle name.
            var urlSplits = remoteManifestUrl.Split('/');
            info.bundleName = urlSplits[urlSplits.Length - 1];
            info.bundlePath = remoteManifestUrl;

            // Queue the worker
            RestWorkerBase worker = new AssetBundleRestWorker(info, "",
                ParamCommand.Obtain<AssetBundleManager, RestWorkerBase>(this, (self, w) => 
                {
                    self.ParseRemoteAssetManifest(w);
                }),
                ParamCommand.Obtain<AssetBundleManager, RestWorkerBase>(this, (self, w) =>
                {
                    if (self.onMonitorFullCallback != null)
                    {
                        self.onMonitorFullCallback(w); 
                    }
                }),
                Headers);

            worker.Timeout = 30;
            yield return assetBundleRestHandler.QueueWorker(worker);
        }

        void ParseRemoteAssetManifest(RestWorkerBase worker)
        {
            AssetBundleRestWorker assetBundleRestWorker = (AssetBundleRestWorker)worker;
            AssetBundle ab = null;
            try
            {
                if(!assetBundleRestWorker.WasSuccessful())
                {
                    hasRemoteManifestError = true;
                    return;
                }

                ab = assetBundleRestWorker.GetAssetBundle();

                //retrieve all the asset names
                string[] items = ab.GetAllAssetNames();

                string manifestAssetName = "manifest_en";
                if (items.Length == 1)
                {
                    manifestAssetName = items[0];
                }

                AssetManifest manifest = ab.LoadAsset<AssetManifest>(manifestAssetName);

                if (manifest && manifest.assetList != null)
                {
                    foreach (AssetManifest.ManifestEntry assetEntry in manifest.assetList)
                    {
                        if (availableBundles.ContainsKey(assetEntry.assetName))
                        {
                            string hash = availableBundles[assetEntry.assetName].bundleHash.ToString();
                            if (hash != assetEntry.hash)
                            {
                                availableBundles.Remove(assetEntry.assetName);
                            }
                            else if (hash == assetEntry.hash)
                            {
                                continue;
                            }
                        }

                        availableBundles.Add(assetEntry.assetName, new AssetBundleObject(_remoteContentFolder, assetEntry));
                    }
                }

                ab.Unload(true);
            }
            catch (Exception)
            {
                hasRemoteManifestError = true;
                if (ab != null)
                {
                    ab.Unload(true);
                }
            }
        }

        public bool HasRemoteManifestError()
        {
            return hasRemoteManifestError;
        }

        /// <summary>
        /// Returns true if the device supports ASTC compression for android.
        ///</summary>
        private bool CheckCompressionSupport()
        {
            if (!compressionSupportChecked)
            {
                TextureFormat textureFormat = TextureFormat.ASTC_RGB_6x6;
                supportsASTC = SystemInfo.SupportsTextureFormat(textureFormat);
                compressionSupportChecked = true;
            }

            return supportsASTC;
        }

        private string GetAndroidBundleName(string bundleName)
        {
            return bundleName;
        }

        /// <summary>
        /// Returns true if the asset bundle exists in the manifest file.
        ///</summary>
        public bool DoesAssetBundleExist(string bundleName)
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            return availableBundles.ContainsKey(bundleName);
        }

        /// <summary>
        /// Returns true if the asset bundle is currently loaded by a call to <see cref="LoadAssetBundle(string, bool)">LoadAssetBundle</see>.
        ///</summary>
        public bool IsAssetBundleLoaded(string bundleName)
        {
            if(string.IsNullOrEmpty(bundleName))
            {
                return false;
            }

            if(settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly ||
               settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                return true;
            }
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            return loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading == false;
        }

        /// <summary>
        /// Returns true if the asset bundle is currently loading ( done by <see cref="LoadAssetBundle(string, bool)">LoadAssetBundle</see> )
        ///</summary>
        public bool IsAssetBundleCurrentlyLoading(string bundleName)
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            return loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading == true;
        }

        /// <summary>
        /// Returns if the bundle data is on the device cache or not
        ///</summary>
        public bool IsAssetBundleDownloaded(string bundleName, bool checkVersion=true)
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            if (availableBundles.ContainsKey(bundleName))
            {
                if(checkVersion)
                {
                    return Caching.IsVersionCached(availableBundles[bundleName].bundleName, availableBundles[bundleName].bundleHash);
                }
                else
                {
                    List<Hash128> cachedVersions = new List<Hash128>();
                    Caching.GetCachedVersions(bundleName, cachedVersions);
                    return cachedVersions.Count > 0;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns if the Asset Bundle has a new version on the remote. This will require a re-download of the bundle data
        ///</summary>
        public bool IsAssetBundleUpdateAvailiable(string bundleName)
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            if (!availableBundles.ContainsKey(bundleName))
            {
                return false;
            }

            List<Hash128> cachedVersions = new List<Hash128>();
            Caching.GetCachedVersions(bundleName, cachedVersions);
            return (cachedVersions.Count != 0 && cachedVersions[0] != availableBundles[bundleName].bundleHash);
        }

        /// <summary>
        /// Gets the asset bundle from a path, if it has already been loaded through a call to <see cref="LoadAssetBundle(string, bool)">LoadAssetBundle</see>.
        /// This will also set the onAssetBundleUnloaded function to be called when the asset bundle becomes unloaded.
        /// Will return null if the asset bundle has not been loaded yet.
        ///</summary>
        public AssetBundle GetLoadedAssetBundle(string bundleName, IParamCommand<string> onAssetBundleUnloaded = null)
        {
            string bundleLower = bundleName;
            ToLower(ref bundleLower);

            AssetBundleObject assetBundleInfo;
            if (IsAssetBundleLoaded(bundleLower) && loadedBundles.TryGetValue(bundleLower, out assetBundleInfo))
            {
                assetBundleInfo.AddUnloadListener(onAssetBundleUnloaded);

                return assetBundleInfo.GetAssetBundle();
            }

            return null;
        }

        /// <summary>
        /// Returns an array of asset bundle names that are currently loaded ( containing the .bundle extension )
        /// </summary>
        [Obsolete]
        public string[] GetLoadedBundleNames()
        {
            List<string> availableBundlesNames = new List<string>();
            foreach (KeyValuePair<string, AssetBundleObject> entry in loadedBundles)
            {
                availableBundlesNames.Add(entry.Key);
            }
            return availableBundlesNames.ToArray();
        }

        /// <summary>
        /// Populate the provided list with bundle name strings that are currently loaded ( containing the .bundle extension )
        /// </summary>
        public void GetLoadedBundleNames(List<string> outNames)
        {
            if (outNames != null)
            {
                outNames.Clear();
                foreach (KeyValuePair<string, AssetBundleObject> entry in loadedBundles)
                {
                    outNames.Add(entry.Key);
                }
            }
        }

        /// <summary>
        /// Returns the assets of a certain asset bundle that is listed on the remote asset bundle manifest.
        ///</summary>
        public string GetAvailableAssets(string bundleName)
        {
            if (!availableBundles.ContainsKey(bundleName))
            {
                return "Bundle Not Found";
            }

            return availableBundles[bundleName].GetAvailiableAssets();
        }

        /// <summary>
        /// Returns the assets of a certain asset bundle that is listed on the remote asset bundle manifest.
        ///</summary>
        public string[] GetAvailableAssetsList(string bundleName)
        {
            if (!availableBundles.ContainsKey(bundleName))
            {
                return null;
            }

            return availableBundles[bundleName].GetAvailiableAssetsList();
        }

        /// <summary>
        /// Returns an array of bundle names that are available on the remote asset bundle manifest ( containing the .bundle extension )
        /// </summary>
        [Obsolete]
        public string[] GetAvailableBundleNames()
        {
            List<string> availableBundlesNames = new List<string>();
            foreach (KeyValuePair<string, AssetBundleObject> entry in availableBundles)
            {
                availableBundlesNames.Add(entry.Key);
            }
            return availableBundlesNames.ToArray();
        }

        /// <summary>
        /// Populate the provided list with bundle name strings that are available on the remote asset bundle manifest ( containing the .bundle extension )
        /// </summary>
        public void GetAvailableBundleNames(List<string> outNames)
        {
            if (outNames != null)
            {
                outNames.Clear();
                foreach (KeyValuePair<string, AssetBundleObject> entry in availableBundles)
                {
                    outNames.Add(entry.Key);
                }
            }
        }

        /// <summary>
        /// Returns a size value for a given asset bundle file, if it exists on the manifest file.
        ///</summary>
        public bool GetBundleSize(string bundleName, out uint size)
        {
            
            size = 0;
            bool found = false;
            
            AssetBundleObject assetBundleInfo;
            
            if (availableBundles.TryGetValue(bundleName, out assetBundleInfo))
            {
                found = true;
                size = assetBundleInfo.bundleSize;
            }
            
            return found;
        }

        /// <summary>
        /// Returns the URL to the bundle manifest. The bundle manifest is a bundle of all the available bundles.
        /// This can be used to provide debug information to users.
        ///</summary>
        public string GetWebUrlInfo()
        {
            return remoteManifestUrl;
        }

        /// <summary>
        /// Returns the URL for the local bundle manifest. This can be used to provide information to QA or Developers.
        ///</summary>
        public string GetLocalUrlInfo()
        {
            return localManifestUrl;
        }

        /// <summary>
        /// Gets manifest text dump of all entries.
        ///</summary>
        public string GetManifestText()
        {
            return "not implemented with multi-manifest system.";
        }

        /// <summary>
        /// Not supported in the multi-manifest system.
        ///</summary>
        public AssetManifest GetAssetManifest()
        {
            throw new NotImplementedException("no longer supported in multi-manifest system.");
        }

        /// <summary>
        /// Provides the information for the remote manifest file that was downloaded this session.
        /// This information can help QA track down asset version mismatches during development.
        ///</summary>
        public string GetWebManifestDetails()
        {
            string list = "";
            list += "URL: " + GetWebUrlInfo();
            list += "no longer supported in multi-manifest system";
            return list;
        }

        /// <summary>
        /// Not supported in the multi-manifest system.
        ///</summary>
        public bool IsManifestLoaded()
        {
            throw new NotImplementedException("not supported in multi-manifest system");
        }

        /// <summary>
        /// Provides the build version of the current manifest's app.
        ///</summary>
        public string GetWebManifestBuildVersion()
        {
            return "not supported in multi-manifest system";
        }

        /// <summary>
        /// Provides the build date of the current manifest's app.
        ///</summary>
        public string GetWebManifestBuildDate()
        {
            return "not supported in multi-manifest system";
        }

        /// <summary>
        /// Provides the information for the manifest file provided locally. This will be located in:
        /// <example>STREAMING_ASSETS_PATH/AssetBundles/Final/manifest.bundle</example>
        ///</summary>
        public string GetLocalManifestDetails()
        {
            string list = "";
            list += "URL: " + GetLocalUrlInfo();
            list += "\nCreation date: " + localManifest?.creationDate;
            list += "  app version: " + localManifest?.appVersion;
            return list;
        }

        /// <summary>
        /// Provides details for the given bundle, if it is listed as available.
        ///</summary>
        public string GetAssetBundleDetails(string bundleName)
        {
            if(!availableBundles.ContainsKey(bundleName))
            {
                return "Bundle " + bundleName + " was not found";
            }

            return availableBundles[bundleName].GetBundleDetails();
        }

        #region Debug

        /// <summary>
        /// Applies the ENABLE_NO_LOG define to determine if we are logging anything to the console.
        ///</summary>
        [System.Diagnostics.Conditional("ENABLE_NO_LOG")]
        public void Log(string LogString, AssetBundleLogLevel logLevel = AssetBundleLogLevel.Verbose)
        {
            AssetBundleLogLevel currentLogLevel = settings.logLevel;
            if(currentLogLevel == AssetBundleLogLevel.None)
            {
                return;
            }
            if (currentLogLevel > logLevel)
            {
                return;
            }
            switch (logLevel)
            {
                case AssetBundleLogLevel.Verbose:
                    Debug.Log(LogString);
                    break;
                case AssetBundleLogLevel.Warning:
                    Debug.LogWarning(LogString);
                    break;
                case AssetBundleLogLevel.Error:
                    Debug.LogError(LogString);
                    break;
                default:
                    break;
            }
            
        }

        #endregion

        #region Utils

        void ToLower(ref string str)
        {
            if (!string.IsNullOrEmpty(str))
            {
                for (int i = 0; i < str.Length; i++)
                {
                    if (System.Char.IsUpper(str[i]))
                    {
                        str = str.ToLower();
                        break;
                    }
                }
            }
        }
        #endregion

        #region Load
        /// <summary>
        /// Asynchronously loads the asset bundle from a url into our manifest of bundles,
        /// To use this, enable the access to the bundle using the syntax below. Make sure you call this function before accessing the bundle withing the asset manifest.
        /// When you call LoadAssetBundle, an entry to the manifest is created with the unique bundleName and bundleKey.
        /// Unload the bundle when done using UnloadAssetBundle with the same bundleName and bundleKey. When the last bundleKey is removed, this bundle will be unloaded.
        /// <code>
        /// <example>IEnumerator e = assetBundleManager.LoadAssetBundle(bundleName, bundleKey);
        /// while (e.MoveNext()){ yield return e.Current;}</example>
        /// </code>
        /// See LoadAssetBundle(LoadParams) for a string’ier approach to loading an asset bundle.
        ///</summary>
        public IEnumerator LoadAssetBundle(AssetBundleManager.LoadParams loadParams)
        {
			string bundleName = loadParams.bundleName;
            string bundleKey = loadParams.bundleKey;
            int priority = loadParams.priority;
            WorkerProgress progressDelegate = loadParams.progressDelegate;
            bool keepAlive = loadParams.keepAlive;
			
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly)
            {
                yield break;
            }

            if (!availableBundles.ContainsKey(bundleName))
            {
                yield break;
            }
            
            // Now that we have the information for our bundle in availableBundles, find out if we have dependencies on other bundles.
            // If we have dependencies, and we havnt loaded them, go ahead and load them first.
            // If we're already loaded, we don't need to load them again.
            if (availableBundles[bundleName].bundleDependencies.Length > 0 && !AreDependenciesLoaded(availableBundles[bundleName].bundleDependencies))
            {
                foreach (string dependency in availableBundles[bundleName].bundleDependencies)
                {
                    if (pendingDependencies.Contains(dependency))
                    {
                        while (loadedBundles.ContainsKey(dependency) && loadedBundles[dependency].isLoading) { yield return null; }
                    }
                    else
                    {
                        pendingDependencies.Add(dependency);
                        Coroutine dependentLoad = StartCoroutine(LoadAssetBundle(
                            new AssetBundleManager.LoadParams { bundleName = dependency,
                                bundleKey = loadParams.bundleKey,
                                keepAlive = loadParams.keepAlive,
                                priority = loadParams.priority + 1,
                                timeoutInSeconds = loadParams.timeoutInSeconds
                            }));

                        yield return dependentLoad;
                        pendingDependencies.Remove(dependency);
                    }
                }
            }
            
            //Make sure we've linked this call to the asset bundle key
            AddBundleKey(bundleName, bundleKey);
            availableBundles[bundleName].keepAlive = keepAlive || availableBundles[bundleName].keepAlive;

            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading)
            {
                while (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading) { yield return null; }
                yield break;
            }

            if (loadedBundles.ContainsKey(bundleName) && !loadedBundles[bundleName].isLoading)
            {
                yield break;
            }

			int timeout = loadParams.timeoutInSeconds;
			//default to 30
			if(timeout <= 0)
			{
				timeout = 30;
			}

            AssetBundleObject bundleInfo = availableBundles[bundleName];

            yield return StartCoroutine(DownloadOrLoadFromCacheBundle(bundleInfo, bundleKey, priority, progressDelegate, timeout));
        }

        /// <summary>
        ///   <para>Asynchronously loads the asset bundle from a url into our manifest of bundles (old method).</para>
        /// </summary>
        [Obsolete("Use LoadAssetBundle(LoadParams) instead")]
        public IEnumerator LoadAssetBundle(string bundleName, string bundleKey, int priority = 0, WorkerProgress progressDelagate = null, bool keepAlive = false)
        {
            return LoadAssetBundle(new LoadParams {
                bundleName = bundleName,
                bundleKey = bundleKey,
                priority = priority,
                progressDelegate = progressDelagate,
                keepAlive = keepAlive
            });
        }

        #region dependencies

        bool AreDependenciesLoaded(string[] deps)
        {
            return deps.All(bundleName => loadedBundles.ContainsKey(bundleName) && !loadedBundles[bundleName].isLoading);
        }

        #endregion

        #region Local Asset Bundles
        /// <summary>
        /// Loads an asset bundle from the streaming assets folder, or from locationOverride when given.
        ///</summary>
        public IEnumerator Testing_LoadStreamingAssetBundle(LoadParams loadParams, string locationOverride = "")
        {

            yield return LoadStreamingAssetBundle(loadParams, locationOverride);
        }

        bool DoesStreamingAssetExist(LoadParams loadParams, string locationOverride)
        {
            string bundleName = loadParams.bundleName;

            string streamingAssetsPath = Application.streamingAssetsPath;
            if (!string.IsNullOrEmpty(locationOverride))
            {
                streamingAssetsPath = locationOverride;
            }
            string finalStreamingAssetsPath = streamingAssetsPath + "/StandaloneOSXUniversal";
            string fileLocationPath = finalStreamingAssetsPath + "/" + bundleName;

            return File.Exists(fileLocationPath);
        }

        IEnumerator LoadStreamingAssetBundle(LoadParams loadParams, string locationOverride = "")
        {
            string streamingAssetsPath = Application.streamingAssetsPath;
            if (!string.IsNullOrEmpty(locationOverride))
            {
                streamingAssetsPath = locationOverride;
            }
            string finalStreamingAssetsPath = streamingAssetsPath + "/StandaloneOSXUniversal";
            string fileLocationPath = finalStreamingAssetsPath + "/" + loadParams.bundleName;

            bool fileExists = DoesStreamingAssetExist(loadParams, locationOverride);

            string bundleName = loadParams.bundleName;
            string bundleKey = loadParams.bundleKey;
            bool keepAlive = loadParams.keepAlive;

            //Make sure we've linked this call to the asset bundle key
            AddBundleKey(bundleName, bundleKey);
            availableBundles[bundleName].keepAlive = keepAlive || availableBundles[bundleName].keepAlive;

            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading)
            {
                while (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading) { yield return null; }
                yield break;
            }

            if (loadedBundles.ContainsKey(bundleName) && !loadedBundles[bundleName].isLoading)
            {
                yield break;
            }

            if (fileExists)
            {
                //Continue to load the asset bundle
                AssetBundleCreateRequest asyncBundleRequest = AssetBundle.LoadFromFileAsync(fileLocationPath);
                yield return asyncBundleRequest;

                //Take note that we have loaded this AssetBundle
                AssetBundleObject bundleInfo = availableBundles[loadParams.bundleName];
                bundleInfo.isLoading = false;

                //Save the returned bundle, if it exists
                if (asyncBundleRequest.assetBundle)
                {
                    bundleInfo.SetAssetBundle(asyncBundleRequest.assetBundle);
                    loadedBundles[bundleName] = bundleInfo;
                }
            }
        }
        #endregion

        #region WebClient Function
        public IEnumerator CacheAssetBundle(string bundleName)
        {
            LoadParams bundleParams = new LoadParams
            {
                bundleName = bundleName,
                bundleKey = "",
                priority = 0,
                progressDelegate = null,
                keepAlive = false
            };

            yield return LoadAssetBundle(bundleParams);
            UnloadAssetBundle(bundleName, "", false, false, true);
        }

        IEnumerator DownloadOrLoadFromCacheBundle(AssetBundleObject bundleInfo, string bundleKey, int priority = 0, WorkerProgress progressDelegate = null, int timeout = 30)
        {
            //Start Load here
            bundleInfo.isLoading = true;
            loadedBundles.Add(bundleInfo.bundleName, bundleInfo);
            
            bundleInfo.assetBundleRest = new AssetBundleRestWorker(bundleInfo, bundleKey,
                ParamCommand.Obtain<AssetBundleManager, RestWorkerBase>(this, (self, w) => 
                {
                    self.FinishDownloadBundle(w);
                }),
                ParamCommand.Obtain<AssetBundleManager, RestWorkerBase>(this, (self, w) => 
                {
                    if (self.onMonitorFullCallback != null)
                    {
                        self.onMonitorFullCallback(w);
                    } 
                }),
                Headers,
                progressDelegate);

            bundleInfo.assetBundleRest.priority = priority;
            bundleInfo.assetBundleRest.Timeout = timeout;
            
            yield return assetBundleRestHandler.QueueWorker(bundleInfo.assetBundleRest);
        }

        bool LoadFromStreamingAssets(AssetBundleObject bundleInfo)
        {
            string fileLocationPath = Path.Combine(Application.streamingAssetsPath, "StandaloneOSX", bundleInfo.bundleName);
            AssetBundle bundle = null;

            if (File.Exists(fileLocationPath))
            {
                bundle = AssetBundle.LoadFromFile(fileLocationPath);
            }

            if (bundle != null)
            {
                bundleInfo.isLoading = false;
                bundleInfo.SetAssetBundle(bundle);

                return true;
            }

            return false;
        }

        void FinishDownloadBundle(RestWorkerBase worker)
        {
            AssetBundleRestWorker assetBundleRestWorker = (AssetBundleRestWorker)worker;
            string bundleKey = assetBundleRestWorker.bundleKey;
            string bundleName = assetBundleRestWorker.bundleInfo.bundleName;

            assetBundleRestWorker.bundleInfo.isLoading = false;
            assetBundleRestWorker.bundleInfo.assetBundleRest = null;
            
            if(worker.WasCanceled())
            {
                UnloadAssetBundle(bundleName, bundleKey, true, true); //if full download failed, we'll need to fully remove this from our manifest
                return;
            }

            if (!worker.WasSuccessful())
            {
                UnloadAssetBundle(bundleName, bundleKey, true, true); //if full download failed, we'll need to fully remove this from our manifest
                return;
            }

            //Otherwise save the download bundle to our internal bundle info
            assetBundleRestWorker.bundleInfo.SetAssetBundle(assetBundleRestWorker.GetAssetBundle());
        }

        #endregion

        #region Unloading
        
        public void AddBundleKey(string bundleName, string bundleKey)
        {
            List<string> keys;

            if(loadedBundleKeys.ContainsKey(bundleName))
            {
                keys = loadedBundleKeys[bundleName];
            }
            else
            {
                keys = new List<string>();
                loadedBundleKeys.Add(bundleName, keys);
            }

            if(keys.Contains(bundleKey))
            {
                return;
            }

            keys.Add(bundleKey);
            loadedBundleKeys[bundleName] = keys;
        }

        /// <summary>
        /// Unloads the asset bundle and unloads the bundle from the AssetBundleManager. Can override this behavior by setting keepAlive to true.
        /// </summary>
        public void UnloadAssetBundle(string bundleName, string bundleKey, bool clearKeepAlive = false, bool forceUnload = false, bool removeInstances = true)
        {
            if (bundleName == null) return;

            ToLower(ref bundleName);

            RemoveBundleKey(bundleName, bundleKey);
            
            //If there's still a key out, we aren't going to be unloading the bundle
            if (!forceUnload && loadedBundleKeys.ContainsKey(bundleName))
            {
                return;
            }

            bundleName = GetAndroidBundleName(bundleName);

            AssetBundleObject assetBundleObject;

            if(loadedBundles.TryGetValue(bundleName, out assetBundleObject))
            {
                if(clearKeepAlive || !assetBundleObject.keepAlive)
                {
                    //cancel the asset bundle from being loaded if it's loading
                    if(assetBundleObject.isLoading)
                    {
                        assetBundleObject.CancelRestCall();
                        return;
                    }
                    
                    assetBundleObject.Unload(removeInstances);
                    loadedBundles.Remove(bundleName);
                    loadedBundles.Remove(bundleKey);
                }
            }

        }

        public void UnloadAllBundles(bool clearKeepAlive)
        {
            var bundles = new List<string>(loadedBundles.Keys);

            for(int i=0;i<bundles.Count;++i)
            {
                UnloadAssetBundle(bundles[i], "", clearKeepAlive, true);
            }

            if(localManifestBundle != null)
            {
                localManifestBundle.Unload(true);
            }
        }

        public void ClearCache(string bundleName="")
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            if (bundleName == "")
            {
                Caching.ClearCache();
            }
            else
            {
                Caching.ClearAllCachedVersions(bundleName);
            }
        }
        
        /// <summary>
        /// Call this when you are done with an AssetBundle after loading it through the call <see cref="LoadAssetBundle(string, bool)">LoadAssetBundle</see>.
        /// This enables the cleanup of the AssetBundles loaded.
        /// </summary>
        public void RemoveBundleKey(string bundleName, string bundleKey)
        {
            if (loadedBundleKeys.ContainsKey(bundleName))
            {
                List<string> keys = loadedBundleKeys[bundleName];

                if (keys.Contains(bundleKey))
                {
                    keys.Remove(bundleKey);
                }

                if(keys.Count == 0)
                {
                    loadedBundleKeys.Remove(bundleName);
                }
            }
        }

        void OnDestroy()
        {
            UnloadAllBundles(true);
            availableBundles.Clear();

            if (m_instance == this)
            {
                m_instance = null;
            }
        }

        #endregion

        #region Asset Loading
        /// <summary>
        /// Checks if the given asset exists in the asset bundle with <paramref name="bundleName"/>
        /// </summary>
        public bool DoesAssetExist(string bundleName, string assetName)
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            ToLower(ref assetName);

            return loadedBundles.ContainsKey(bundleName) 
                && loadedBundles[bundleName].GetAssetBundle() != null
                && loadedBundles[bundleName].GetAssetBundle().Contains(assetName);
        }

        /// <summary>
        /// Loads an asset from an asset bundle, no error codes. Supports bundle resource or project asset workflow depending on settings.
        ///</summary>
        public T LoadAssetFromAssetBundle<T>(string bundleName, string assetName, string resourcesPath = "") where T : UnityEngine.Object
        {
            T loadedAsset = LoadAssetFromAssetBundle<T>(bundleName, assetName, out int error, resourcesPath);
            if(error != 0)
            {
                return default(T);
            }

            return loadedAsset;
        }

        /// <summary>
        /// Loads all sub assets from a given asset ( this could returns a sprite sheet sliced out of a single sprite asset file)
        /// </summary>
        public T[] LoadSubAssetsFromAssetBundle<T>(string bundleName, string assetName, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            string assetNameLower = assetName;
            ToLower(ref assetNameLower);

            Log("Actually loading asset ("+ assetName + ") from asset bundle of type: " + typeof(T));

            AssetBundleSettings settings = AssetBundleSettings.instance;

            T[] loadedAsset = null;

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly || settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                //Especially when using merged assets in asset bundles, nested assets might be stored in resources.
                loadedAsset = Resources.LoadAll<T>(resourcesPath + assetNameLower);
                if (loadedAsset == null || loadedAsset.Length == 0)
                {
                    loadedAsset = Resources.LoadAll<T>(resourcesPath + assetName);
                }
            }

            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].GetAssetBundle() != null && settings.loadMethod != AssetBundleSettings.LoadMethod.ResourcesOnly && (loadedAsset == null || loadedAsset.Length == 0))
            {
                loadedAsset = loadedBundles[bundleName].GetAssetBundle().LoadAssetWithSubAssets<T>(assetNameLower);
            }

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.AssetBundlesThenResources && (loadedAsset == null || loadedAsset.Length == 0))
            {
                loadedAsset = Resources.LoadAll<T>(resourcesPath + assetNameLower);
            }

            if (loadedAsset != null)
            {
                Log("Found asset of type: " + typeof(T));
            }

            return loadedAsset;
        }

        /// <summary>
        /// Loads a group of assets that are children of a given object. This object will have to be specially placed in the unity project and associated with an asset bundle
        /// </summary>
        public T[] LoadAssetsOfTypeFromAssetBundle<T>(string bundleName, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            AssetBundleSettings settings = AssetBundleSettings.instance;

            T[] loadedAsset = null;

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly || settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                UnityEngine.Object[] assetsList = Resources.LoadAll(resourcesPath, typeof(T));
                loadedAsset = assetsList.Cast<T>().ToArray();
            }

            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].GetAssetBundle() != null && settings.loadMethod != AssetBundleSettings.LoadMethod.ResourcesOnly && (loadedAsset == null || loadedAsset.Length == 0))
            {
                loadedAsset = loadedBundles[bundleName].GetAssetBundle().LoadAllAssets<T>();
            }

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.AssetBundlesThenResources && (loadedAsset == null || loadedAsset.Length == 0))
            {
                UnityEngine.Object[] assetsList = Resources.LoadAll(resourcesPath, typeof(T));
                loadedAsset = assetsList.Cast<T>().ToArray();
            }

            if (loadedAsset != null)
            {
                Log("Found asset of type: " + typeof(T));
            }

            return loadedAsset;
        }

        /// <summary>
        /// Loads an asset from an asset bundle, reporting an error code when the asset could not be found.
        ///</summary>
        T LoadAssetFromAssetBundle<T>(string bundleName, string assetName, out int error, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            string assetNameLower = assetName;
            ToLower(ref assetNameLower);

            Log("Actually loading asset: " + assetName + " from asset bundle of type: " + typeof(T));

            AssetBundleSettings settings = AssetBundleSettings.instance;

            T loadedAsset = null;

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly || settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                //Especially when using merged assets in asset bundles, nested assets might be stored in resources.
                loadedAsset = (T)Resources.Load(resourcesPath + assetNameLower);
                if (loadedAsset == null)
                {
                    loadedAsset = (T)Resources.Load(resourcesPath + assetName);
                }
            }

            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].GetAssetBundle() != null && settings.loadMethod != AssetBundleSettings.LoadMethod.ResourcesOnly && loadedAsset == null)
            {
                error = 0;
                loadedAsset = loadedBundles[bundleName].GetAssetBundle().LoadAsset<T>(assetNameLower);
            }

            if (loadedAsset == null && settings.loadMethod == AssetBundleSettings.LoadMethod.AssetBundlesThenResources)
            {
                loadedAsset = (T)Resources.Load(resourcesPath + assetNameLower);
            }

            if (loadedAsset == null)
            {
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.LogError("Asset bundle with key " + bundleName + " could not be loaded from asset bundle for type " + typeof(T));
                }
                error = 1;
            }
            else
            {
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.Log("Found asset of type: " + typeof(T));
                }
                error = 0;
            }

            return loadedAsset;
        }

        #endregion


        #region async
        /// <summary>
        /// Asynchronously loads an asset bundle than grabs an asset inside that bundle.
        /// </summary>
        public IEnumerator LoadAssetBundleAndAsset<T>(string bundleKey, string bundleName, string assetName, AssetHandlerSingleAsset<T> handler, int priority = 0, WorkerProgress progressDelegate = null, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            ToLower(ref assetName);

            //Load the bundle
            LoadParams bundleParams = new LoadParams
            {
                bundleName = bundleName,
                bundleKey = bundleKey,
                priority = priority,
                progressDelegate = progressDelegate,
                keepAlive = false
            };

            yield return LoadAssetBundle(bundleParams);

            //Load the asset
            T loadedAsset = LoadAssetFromAssetBundle<T>(bundleName, assetName, resourcesPath);

            handler(loadedAsset);
        }

        /// <summary>
        /// Asynchronously loads an asset bundle than grabs an asset inside that bundle.
        /// </summary>
        public IEnumerator LoadAssetBundleAndSubAssets<T>(string bundleKey, string bundleName, string assetName, AssetHandlerMultipleAssets<T> handler, int priority = 0, WorkerProgress progressDelegate = null, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);
            ToLower(ref assetName);

            //Load the bundle
            LoadParams bundleParams = new LoadParams
            {
                bundleName = bundleName,
                bundleKey = bundleKey,
                priority = priority,
                progressDelegate = progressDelegate,
                keepAlive = false
            };

            yield return LoadAssetBundle(bundleParams);

            //Load the sub assets
            T[] loadedAsset = LoadSubAssetsFromAssetBundle<T>(bundleName, assetName, resourcesPath);

            handler(loadedAsset);
        }

        /// <summary>
        /// Asynchronously loads an asset bundle than grabs an asset inside that bundle.
        /// </summary>
        public IEnumerator LoadAssetBundleAndAssetsOfType<T>(string bundleKey, string bundleName, AssetHandlerMultipleAssets<T> handler, int priority = 0, WorkerProgress progressDelegate = null, string resourcesPath = "") where T : UnityEngine.Object
        {
            ToLower(ref bundleName);
            bundleName = GetAndroidBundleName(bundleName);

            //Load the bundle
            LoadParams bundleParams = new LoadParams
            {
                bundleName = bundleName,
                bundleKey = bundleKey,
                priority = priority,
                progressDelegate = progressDelegate,
                keepAlive = false
            };

            yield return LoadAssetBundle(bundleParams);

            //Load the assets of the type
            T[] loadedAsset = LoadAssetsOfTypeFromAssetBundle<T>(bundleName, resourcesPath);

            handler(loadedAsset);
        }

        public IEnumerator LoadAssetTypeFromAssetBundleAsync<T>(AssetRequest<T> assetRequest) where T : UnityEngine.Object
        {
            ToLower(ref assetRequest.bundleName);
            assetRequest.bundleName = GetAndroidBundleName(assetRequest.bundleName);
            string assetNameLower = assetRequest.assetName;
            ToLower(ref assetNameLower);

            if (settings.logLevel == AssetBundleLogLevel.Verbose)
            {
                Debug.Log("Actually loading asset of type: " + typeof(T) + " from asset bundle of type: " + typeof(T));
            }

            assetRequest.typeAssetArray = null;

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly || settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                //Especially when using merged assets in asset bundles, nested assets might be stored in resources.
                assetRequest.typeAssetArray = Resources.LoadAll<T>(assetRequest.resourcesPath + assetNameLower).ToList();
                if (assetRequest.typeAssetArray == null || assetRequest.typeAssetArray.Count == 0)
                {
                    assetRequest.typeAssetArray = Resources.LoadAll<T>(assetRequest.resourcesPath + assetRequest.assetName).ToList();
                }
            }

            if (loadedBundles.ContainsKey(assetRequest.bundleName) && loadedBundles[assetRequest.bundleName].GetAssetBundle() != null && settings.loadMethod != AssetBundleSettings.LoadMethod.ResourcesOnly && (assetRequest.typeAssetArray == null || assetRequest.typeAssetArray.Count == 0))
            {
                AssetBundleObject bundle = loadedBundles[assetRequest.bundleName];
                AssetBundleRequest abr = bundle.GetAssetBundle().LoadAssetWithSubAssetsAsync<T>(assetNameLower);
                yield return abr;
                assetRequest.typeAssetArray = new List<T>(abr.allAssets.OfType<T>());
            }

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.AssetBundlesThenResources && (assetRequest.typeAssetArray == null || assetRequest.typeAssetArray.Count == 0))
            {
                assetRequest.typeAssetArray = Resources.LoadAll<T>(assetRequest.resourcesPath + assetNameLower).ToList();
            }

            if (assetRequest.typeAssetArray == null || assetRequest.typeAssetArray.Count == 0)
            {
                assetRequest.error = 1;
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.LogWarning("Asset bundle with key " + assetRequest.bundleName + " could not be loaded from asset bundle for type " + typeof(T));
                }
            }
            else
            {
                assetRequest.error = 0;
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.Log("Found asset of type: " + typeof(T));
                }
            }

            yield break;
        }

        public IEnumerator LoadAssetFromAssetBundleAsync<T>(AssetRequest<T> assetRequest) where T: UnityEngine.Object
        {
            ToLower(ref assetRequest.bundleName);
            assetRequest.bundleName = GetAndroidBundleName(assetRequest.bundleName);
            string assetNameLower = assetRequest.assetName;
            ToLower(ref assetNameLower);

            if (settings.logLevel == AssetBundleLogLevel.Verbose)
            {
                Debug.Log("Actually loading asset: " + assetNameLower + " from asset bundle of type: " + typeof(T));
            }

            assetRequest.asset = null;

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesOnly || settings.loadMethod == AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles)
            {
                //Especially when using merged assets in asset bundles, nested assets might be stored in resources.
                assetRequest.asset = Resources.Load<T>(assetRequest.resourcesPath + assetNameLower);
                if (assetRequest.asset == null)
                {
                    assetRequest.asset = Resources.Load<T>(assetRequest.resourcesPath + assetRequest.assetName);
                }
            }

            if (loadedBundles.ContainsKey(assetRequest.bundleName) && loadedBundles[assetRequest.bundleName].GetAssetBundle() != null && settings.loadMethod != AssetBundleSettings.LoadMethod.ResourcesOnly && assetRequest.asset == null)
            {
                AssetBundleObject bundle = loadedBundles[assetRequest.bundleName];
                AssetBundleRequest abr = bundle.GetAssetBundle().LoadAssetAsync<T>(assetNameLower);
                yield return abr;
                assetRequest.asset = abr.asset as T;
            }

            if (settings.loadMethod == AssetBundleSettings.LoadMethod.AssetBundlesThenResources && assetRequest.asset == null)
            {
                assetRequest.asset = Resources.Load<T>(assetRequest.resourcesPath + assetNameLower);
            }

            if (assetRequest.asset  == null)
            {
                assetRequest.error = 1;
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.LogError("Asset bundle with key " + assetRequest.bundleName + " could not be loaded from asset bundle for type " + typeof(T));
                }
            }
            else
            {
                assetRequest.error = 0;
                if (settings.logLevel == AssetBundleLogLevel.Verbose)
                {
                    Debug.Log("Found asset of type: " + typeof(T));
                }
            }

            yield break;
        }

        public struct LoadParams
        {
            public string bundleName;
            public string bundleKey;
            public int priority;
            public WorkerProgress progressDelegate;
            public bool keepAlive;
            public int timeoutInSeconds;
            public IRestWorkerProvider<AssetBundle> workerProvider;
        }

        public class AssetRequest<T> where T : UnityEngine.Object
        {
            public int error;
            public string bundleName;
            public string assetName;
            public string resourcesPath;
            public T asset; //single asset collection
            public List<T> typeAssetArray; //type asset collection
            public string instancKey;
            public int priority;
            public bool keepAlive;
            public int timeoutInSeconds;
            public IRestWorkerProvider<AssetBundle> bundleDataProvider;
            public IParamCommand<AssetRequest<T>, AssetRequestFailedReason, string> onRequestFailed;
        }

        public enum AssetRequestFailedReason
        {
            AssetBundleProviderError,
            NoAssetFoundInAssetBundle
        }
        #endregion
        #endregion

        #region Debug

        public IEnumerable<KeyValuePair<string, AssetBundleObject>> Debug_GetAvailableBundles()
        {
#if ENABLE_DEBUG
            return availableBundles;
#else
            throw new System.Exception("Debug_GetAvailableBundles is only intended for debugging purposes, and is not supported without the ENABLE_DEBUG flag set.");
#endif
        }

        public void Debug_ClearAvailableBundlesWithMods(List<string> filters, HashSet<string> exclusion)
        {
            foreach (string key in new List<string>(availableBundles.Keys))
            {
                if (filters.Exists(keyword => key.Contains(keyword)) && !exclusion.Contains(key))
                {
                    //NOTE: Do Not clear the bundle if we currently have it loaded. We need it to Unload.
                    if (!loadedBundles.ContainsKey(key))
                    {
                        debugRemovedBundles[key] = availableBundles[key];
                        availableBundles.Remove(key);
                    }

                }
            }
        }

        public void Debug_ClearSpecificBundle(string bundleName)
        {
           
            if (availableBundles.ContainsKey(bundleName) && !loadedBundles.ContainsKey(bundleName))
            {

                debugRemovedBundles[bundleName] = availableBundles[bundleName];
                availableBundles.Remove(bundleName);
            }
            
        }

        public void Debug_ClearAvailableBundlesWithFilter(string filter)
        {
            foreach (string key in new List<string>(availableBundles.Keys))
            {
                if (key.Contains(filter))
                {
                    //NOTE: Do Not clear the bundle if we currently have it loaded. We need it to Unload.
                    if(!loadedBundles.ContainsKey(key))
                    {
                        debugRemovedBundles[key] = availableBundles[key];
                        availableBundles.Remove(key);
                    }
                    
                }
            }
        }

        public void Debug_ReturnDisabledBundles()
        {
            foreach (var bundle in debugRemovedBundles)
            {
                availableBundles[bundle.Key] = bundle.Value;
            }
            debugRemovedBundles.Clear();
        }
        #endregion
    }

}

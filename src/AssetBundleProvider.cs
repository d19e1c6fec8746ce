/*
 * Loads AssetBundles by name and tracks them until they are unloaded.
 * LoadAssetFromAssetBundleAsync converts the name and calls LoadAssetBundleAsync, which first
 * loads the bundle's dependencies recursively. It then either waits for a load already under way
 * or starts DownloadOrLoadFromCacheBundleAsync, and finally the named asset is loaded from the
 * bundle. Each load records its key in a per-name key list, and UnloadAssetBundle releases a
 * bundle only once that list is empty, cancelling it if it is still downloading. The dictionaries
 * and the pending list are shared by all calls without locking, and the waiting loops poll them
 * every millisecond.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.IO;
using System.Threading.Tasks;
using LANNOLIX.NetworkSystem;
using LANNOLIX.Commands;
using Interfaces.Handlers;

namespace LANNOLIX.AssetBundleSystem
{
    public class AssetBundleProvider : IAssetBundleProvider<AssetBundleObject>
    {
        private const string AssetBundleLoggerTag = "AssetBundle";

        /// <summary>
        /// Bundles whose load has started, keyed by converted name. An entry stays here while
        /// isLoading is true, which is why the loaded checks also test that flag. The values are
        /// the same objects held in availableBundles.
        /// </summary>
        private readonly Dictionary<string, AssetBundleObject> loadedBundles = new Dictionary<string, AssetBundleObject>();

        /// <summary>
        /// Per bundle name, the keys that currently reference it. The entry is removed when its
        /// list empties, and UnloadAssetBundle reads a missing entry as no remaining references.
        /// </summary>
        private readonly Dictionary<string, List<string>> loadedBundleKeys = new Dictionary<string, List<string>>();

        /// <summary>
        /// One cancellation source per bundle still downloading, so UnloadAssetBundle can stop that
        /// download.
        /// </summary>
        private readonly Dictionary<string, System.Threading.CancellationTokenSource> loadingTokens = new Dictionary<string, System.Threading.CancellationTokenSource>();

        /// <summary>
        /// Names some call is loading right now; LoadAssetBundleAsync does not load a dependency
        /// found here again.
        /// </summary>
        private readonly List<string> pendingDependencies = new List<string>();

        /// <summary>
        /// Every bundle that may be loaded, keyed by name; a name absent here cannot be loaded.
        /// </summary>
        private readonly Dictionary<string, AssetBundleObject> availableBundles;
        private readonly IAssetBundleNameConverter bundleNameConverter;
        private readonly ILogger logger;
        private readonly IRestHandler assetBundleRestHandler;
        /// <summary>
        /// When true, each fresh download first clears Unity's cached versions of the bundle.
        /// </summary>
        private readonly bool supportsBuiltInUnityAssetBundleCache;

        public System.Action<IGenericRestWorker<AssetBundleObject>> OnMonitorFullCallback { get; }

        public AssetBundleProvider(
            Dictionary<string, AssetBundleObject> availableBundles,
            IAssetBundleNameConverter bundleNameConverter,
            IRestHandler assetBundleRestHandler,
            ILogger logger,
            bool supportsBuiltInUnityAssetBundleCache = false)
        {
            this.availableBundles = availableBundles;
            this.bundleNameConverter = bundleNameConverter;
            this.assetBundleRestHandler = assetBundleRestHandler;
            this.supportsBuiltInUnityAssetBundleCache = supportsBuiltInUnityAssetBundleCache;
            this.logger = logger;
        }

        /// <summary>
        /// Returns null when the bundle is absent or still loading, and registers the listener only
        /// when a bundle is returned.
        /// </summary>
        public AssetBundle GetLoadedAssetBundle(string bundleName, IParamCommand<string> onAssetBundleUnloaded = null)
        {
            string sanitizedBundleName = bundleNameConverter.Convert(bundleName, availableBundles);
            if (IsAssetBundleLoaded(sanitizedBundleName))
            {
                AssetBundleObject loadedBundle = loadedBundles[sanitizedBundleName];
                loadedBundle.AddUnloadListener(onAssetBundleUnloaded);
                return loadedBundle.GetAssetBundle();
            }
            return null;
        }

        public bool IsAssetBundleLoaded(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName))
            {
                return false;
            }

            bundleName = bundleNameConverter.Convert(bundleName, availableBundles);

            return loadedBundles.ContainsKey(bundleName) && !loadedBundles[bundleName].isLoading;
        }

        public async Task LoadAssetBundleAsync(AssetBundleManager.LoadParams loadParams)
        {
            string bundleName = bundleNameConverter.Convert(loadParams.bundleName, availableBundles);
            string bundleKey = loadParams.bundleKey;
            int priority = loadParams.priority;
            bool keepAlive = loadParams.keepAlive;


            // For an unknown name no key is stored and nothing is downloaded; the call only logs
            // and returns.
            if (!availableBundles.ContainsKey(bundleName))
            {
                logger?.LogError(AssetBundleLoggerTag, "AssetBundle[" + bundleName + "] is not available");
                return;
            }

            //Before we load this bundle, we should check for dependencies and load those first.
            var dependentBundleNames = availableBundles[bundleName].bundleDependencies;

            // A dependency that is still loading does not count as present.
            if (dependentBundleNames.Length > 0 && !AreDependenciesLoaded(dependentBundleNames, loadedBundles))
            {
                // Dependencies are handled one at a time in array order, each fully awaited before
                // the next.
                foreach (var dependentBundleName in dependentBundleNames)
                {
                    // A dependency whose download is under way is awaited. One that is already
                    // pending is not loaded again.
                    while (loadedBundles.ContainsKey(dependentBundleName) && loadedBundles[dependentBundleName].isLoading)
                    {
                        await Task.Delay(1);
                    }
                    if (!pendingDependencies.Contains(dependentBundleName))
                    {
                        pendingDependencies.Add(dependentBundleName);

                        // The dependency is stored under this request's key and keepAlive, so it
                        // is referenced under the same key. It gets a priority one higher than its
                        // requester: a request at 0 loads its dependencies at 1 and theirs at 2.
                        await LoadAssetBundleAsync(new AssetBundleManager.LoadParams()
                        {
                            bundleName = dependentBundleName,
                            bundleKey = loadParams.bundleKey,
                            keepAlive = loadParams.keepAlive,
                            priority = loadParams.priority + 1,
                            timeoutInSeconds = loadParams.timeoutInSeconds,
                            workerProvider = loadParams.workerProvider
                        });
                        // Removed only after the recursive load returns, so other requests skip
                        // the name for its whole load.
                        pendingDependencies.Remove(dependentBundleName);
                    }
                }
            }

            // The key is recorded before the download starts, so an UnloadAssetBundle with it
            // during the download finds a reference to remove.
            StoreBundleKey(bundleName, bundleKey);

            // keepAlive is ORed in: one request asking to keep the bundle is enough, and a later
            // false does not undo it.
            availableBundles[bundleName].keepAlive |= keepAlive;
            // Three cases: another call is loading this name, so wait until it finishes or is
            // cancelled; the name is already loaded; or nothing has started it, so the download
            // starts here.
            if (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading)
            {
                logger?.Log(AssetBundleLoggerTag, "AssetBundle[" + bundleName + "] is Currently Loading");
                while (loadedBundles.ContainsKey(bundleName) && loadedBundles[bundleName].isLoading)
                {
                    await Task.Delay(1);
                }
            }
            else if (loadedBundles.ContainsKey(bundleName) && !loadedBundles[bundleName].isLoading)
            {
                logger?.Log(AssetBundleLoggerTag, "AssetBundle[" + bundleName + "] is Already Loaded");
            }
            else
            {
                var bundleInfo = availableBundles[bundleName];
                await DownloadOrLoadFromCacheBundleAsync(bundleInfo, loadParams.workerProvider, priority: priority, timeoutInSeconds: loadParams.timeoutInSeconds);
            }
        }

        private async Task DownloadOrLoadFromCacheBundleAsync(
            AssetBundleObject bundleInfo,
            IRestWorkerProvider<AssetBundle> workerProvider,
            int priority = 0,
            int timeoutInSeconds = 0)
        {
            // Checked before anything is registered, so this failure leaves no entry in
            // loadedBundles.
            if (workerProvider == null)
            {
                throw new ArgumentNullException("workerProvider cannot be null. We need it in order to perform the work of loading the AssetBundle.");
            }

            logger?.Log(AssetBundleLoggerTag, "Download or Load from cache AssetBundle[" + bundleInfo.bundleName + "]");

            bundleInfo.isLoading = true;

            // The entry goes in before the first await. LoadAssetBundleAsync only calls this after
            // finding the name absent, so Dictionary.Add meets no duplicate on that path.
            loadedBundles.Add(bundleInfo.bundleName, bundleInfo);

            if (supportsBuiltInUnityAssetBundleCache)
            {
                // Clear last downloaded version
                Caching.ClearAllCachedVersions(bundleInfo.bundleName);
            }

            // Stored under the bundle name so UnloadAssetBundle can cancel this load; an entry in
            // loadingTokens marks a download that can be cancelled.
            var tokenSource = new System.Threading.CancellationTokenSource();
            loadingTokens.Add(bundleInfo.bundleName, tokenSource);

            try
            {
                var worker = workerProvider.CreateRestWorker(priority: priority);

                // The worker is used as an IRestWorker so its Timeout can be set and the handler
                // can queue it; timeoutInSeconds defaults to 0.
                var assetBundleWorker = worker as IRestWorker;
                assetBundleWorker.Timeout = timeoutInSeconds;

                // Each MoveNext on the handler's enumerator advances the queued work, and false
                // means that work has ended.
                var enumerator = assetBundleRestHandler.QueueWorker(assetBundleWorker);


                while (enumerator.MoveNext())
                {
                    if (tokenSource.Token.IsCancellationRequested)
                    {
                        break;
                    }
                    // The work advances one step per millisecond delay. A cancel during the delay
                    // makes Task.Delay throw a TaskCanceledException, which leaves the method
                    // through the finally block.
                    await Task.Delay(1, tokenSource.Token);
                }

                // After a cancel the result is never read and bundleInfo keeps no AssetBundle.
                if (!tokenSource.Token.IsCancellationRequested)
                {
                    var ab = await worker.GetResultAsync(tokenSource.Token);
                    bundleInfo.SetAssetBundle(ab);
                }
            }
            finally
            {
                // A load that failed with an exception ends here too. A cancelled load was
                // already cleaned up by its canceller.
                if (!tokenSource.Token.IsCancellationRequested)
                {
                    // Clearing isLoading ends the polling loops in LoadAssetBundleAsync that wait
                    // on this name.
                    bundleInfo.isLoading = false;

                    loadingTokens.Remove(bundleInfo.bundleName);
                }
            }
        }

        /// <summary>
        /// The key is removed first. Unless forceUnload is set, any remaining key keeps the bundle
        /// loaded. Both lookups use the converted name.
        /// </summary>
        public void UnloadAssetBundle(
            string bundleName,
            string bundleKey,
            bool clearKeepAlive = false,
            bool forceUnload = false,
            bool removeInstances = true)
        {
            // A null name is ignored and no key is removed.
            if (bundleName == null)
            {
                return;
            }
            bundleName = bundleNameConverter.Convert(bundleName, availableBundles);

            // Example: a bundle is referenced by keys k1 and k2. Unloading with k1 leaves k2, so
            // the next check returns early; unloading with k2 empties the list and removes its
            // entry, and the bundle goes on to be unloaded.
            RemoveBundleKey(bundleName, bundleKey);

            if (!forceUnload && loadedBundleKeys.ContainsKey(bundleName))
            {
                return;
            }

            logger?.Log(AssetBundleLoggerTag, "Unloading AssetBundle " + bundleName);
            AssetBundleObject bundleObject;
            if (loadedBundles.TryGetValue(bundleName, out bundleObject))
            {
                // A keepAlive bundle stays loaded after its keys are gone, even with forceUnload,
                // unless clearKeepAlive is passed.
                if (clearKeepAlive || !bundleObject.keepAlive)
                {
                    // A bundle still downloading cannot be unloaded, so its token is cancelled and
                    // its entries are removed at once instead.
                    if (bundleObject.isLoading)
                    {
                        logger?.LogWarning(AssetBundleLoggerTag, "Cancel Download of bundle " + bundleName);
                        System.Threading.CancellationTokenSource loadingToken;
                        if (loadingTokens.TryGetValue(bundleName, out loadingToken))
                        {
                            // Let's cancel the token we had lying around
                            loadingToken.Cancel();

                            // Since the token won't be able to remove the bundle because the token is not an actual AssetBundle request,
                            // then we'll do the cleanup here to prevent missing cleanup
                            CleanupLoadingBundleImmediately(bundleObject, bundleName);
                        }
                    }
                    else
                    {
                        // removeInstances goes to AssetBundleObject.Unload, which runs the unload
                        // listeners, clears keepAlive and calls Unity's Unload.
                        bundleObject.Unload(removeInstances);
                        loadedBundles.Remove(bundleName);
                        loadedBundles.Remove(bundleKey);
                    }
                }
            }
        }

        /// <summary>
        /// Marks the bundle as not loading and drops its loadedBundles and loadingTokens entries
        /// without touching any AssetBundle. This ends the waiting loops, and a later request
        /// starts a fresh download.
        /// </summary>
        private void CleanupLoadingBundleImmediately(AssetBundleObject bundleObject,string sanitizedBundleName)
        {
            // ARG, after calling Unload, don't call assetBundle.Unload(false) directly since this will result in a "MissingReferenceException"
            // thrown because the pending request then tries to reference a disposed asset bundle

            //Simulate the loading very promptly being aborted after the download finish.
            bundleObject.isLoading = false;
            loadedBundles.Remove(sanitizedBundleName);

            loadingTokens.Remove(sanitizedBundleName);
        }

        /// <summary>
        /// Returns true for an empty list. A bundle still loading is not loaded yet.
        /// </summary>
        private static bool AreDependenciesLoaded(
            IEnumerable<string> dependencies,
            IReadOnlyDictionary<string,AssetBundleObject> bundles)
        {
            foreach (var dependentBundleName in dependencies)
            {
                if (!bundles.ContainsKey(dependentBundleName) || bundles[dependentBundleName].isLoading)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Stores a bundleKey for a bundle name so that we can do reference counting 
        /// </summary>
        /// <param name="bundleName">The user entered name of the bundle you wish to reference</param>
        /// <param name="bundleKey">The unique key of the bundle you wish to reference</param>
        private void StoreBundleKey(string bundleName, string bundleKey)
        {
            logger?.Log(AssetBundleLoggerTag, "Adding Bundle name " + bundleName + " with key " + bundleKey);
            List<string> keys;
            if (loadedBundleKeys.ContainsKey(bundleName))
            {
                keys = loadedBundleKeys[bundleName];
            }
            else
            {
                keys = new List<string>();
                loadedBundleKeys.Add(bundleName, keys);
            }

            // A repeated key is not counted twice: loading twice with key k1 leaves one k1, and
            // one unload with k1 removes it.
            if (keys.Contains(bundleKey))
            {
                logger?.LogWarning(AssetBundleLoggerTag, "Loading asset bundle with same key twice: " + bundleName + ", " + bundleKey);
                return;
            }

            keys.Add(bundleKey);
            loadedBundleKeys[bundleName] = keys;
        }

        /// <summary>
        /// Remove a key and decreases the reference count for a given bundle name.
        /// </summary>
        /// <param name="bundleName">The user entered name of the bundle you wish to reference</param>
        /// <param name="bundleKey">The unique key of the bundle you wish to reference</param>
        private void RemoveBundleKey(string bundleName, string bundleKey)
        {
            logger?.Log(AssetBundleLoggerTag, "Removing Bundle name " + bundleName + " with key " + bundleKey);
            if (bundleName == null)
            {
                logger?.LogWarning(AssetBundleLoggerTag, "BUNDLE HAS NULL NAME");
            }

            if (loadedBundleKeys.ContainsKey(bundleName))
            {
                var keys = loadedBundleKeys[bundleName];
                if (keys.Contains(bundleKey))
                {
                    keys.Remove(bundleKey);
                }

                // The emptied list is removed, which is how UnloadAssetBundle sees zero
                // references; an unknown key changes nothing.
                if (keys.Count == 0)
                {
                    loadedBundleKeys.Remove(bundleName);
                }
            }
        }

        /// <summary>
        /// Failures come back as a null result plus a call to assetRequest.onRequestFailed rather
        /// than as an exception; instancKey serves as the bundle key.
        /// </summary>
        public async Task<T> LoadAssetFromAssetBundleAsync<T>(AssetBundleManager.AssetRequest<T> assetRequest) where T : UnityEngine.Object
        {
            //Load Asset bundle
            string bundleName = bundleNameConverter.Convert(assetRequest.bundleName, availableBundles);
            string assetName = assetRequest.assetName;
            string bundleKey = assetRequest.instancKey;
            int priority = assetRequest.priority;
            bool keepAlive = assetRequest.keepAlive;
            int timeout = assetRequest.timeoutInSeconds;

            AssetBundle assetBundle = null;
            try
            {
                // A load already under way for this name is waited for by LoadAssetBundleAsync.
                if (!pendingDependencies.Contains(bundleName))
                {
                    // The requested name stays marked pending for the whole call and is removed on
                    // every return path below.
                    pendingDependencies.Add(bundleName);
                }
                var loadRequestParams = new AssetBundleManager.LoadParams()
                {
                    bundleName = bundleName,
                    bundleKey = bundleKey,
                    keepAlive = keepAlive,
                    priority = priority,
                    timeoutInSeconds = timeout,
                    workerProvider = assetRequest.bundleDataProvider
                };
                await LoadAssetBundleAsync(loadRequestParams);
                // No unload listener is passed, so none is registered for this call.
                assetBundle = GetLoadedAssetBundle(bundleName);
            }
            catch (Exception ex)
            {
                logger?.LogError(AssetBundleLoggerTag, ex.ToString()+" - "+ex.StackTrace);
                if(assetRequest.onRequestFailed != null)
                {
                    assetRequest.onRequestFailed.Execute(assetRequest, AssetBundleManager.AssetRequestFailedReason.AssetBundleProviderError, ex.ToString());
                }
                // Any exception from loading, including a download cancelled during its wait, is
                // reported as AssetBundleProviderError with a default result.
                pendingDependencies.Remove(bundleName);
                return default(T);
            }

            // Null here means the load returned without a finished bundle, for example for an
            // unknown name or a cancelled download.
            if (assetBundle == null)
            {
                logger?.LogError(AssetBundleLoggerTag, "Could not load AssetBundle at first try, and then with second try");

                if(assetRequest.onRequestFailed != null)
                {
                    assetRequest.onRequestFailed.Execute(assetRequest ,AssetBundleManager.AssetRequestFailedReason.AssetBundleProviderError, "AssetBundle is NULL");
                }

                pendingDependencies.Remove(bundleName);
                
                return null;
            }
            //Load Asset
            AssetBundleRequest assetRequestObject = assetBundle.LoadAssetAsync(assetName);
            // Waits for Unity's asynchronous asset load before reading asset.
            await assetRequestObject;
            // A missing asset is reported as NoAssetFoundInAssetBundle with the bundle's details
            // attached, and the method still returns null.
            if (assetRequestObject.asset == null)
            {
                logger?.LogError(AssetBundleLoggerTag, "AssetBundle File does not contain an asset with the name " + assetName);
                if (assetRequest.onRequestFailed != null)
                {
                    StringWriter sw = new StringWriter();
                    sw.WriteLine("AssetBundle File does not contain an asset with the name " + assetName);
                    sw.WriteLine("Bundle Details below:");
                    sw.WriteLine(GetAssetBundleDetails(bundleName));
                    assetRequest.onRequestFailed.Execute(assetRequest, AssetBundleManager.AssetRequestFailedReason.NoAssetFoundInAssetBundle, sw.ToString());
                }
            }

            pendingDependencies.Remove(bundleName);
            // An asset that exists but is not a T also yields null through as, with no failure
            // callback.
            return assetRequestObject.asset as T;
        }

        /// <summary>
        /// Reads availableBundles, so details are found for any known bundle, loaded or not.
        /// </summary>
        private string GetAssetBundleDetails(string bundleName)
        {
            if (!availableBundles.ContainsKey(bundleName))
            {
                return "Bundle " + bundleName + " was not found";
            }

            return availableBundles[bundleName].GetBundleDetails();
        }
    }
}

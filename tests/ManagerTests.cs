/*
 * Exercises AssetBundleManager end to end against bundle files in a BundleFolder. The constructor
 * resets the shared settings singleton and the engine cache, then writes three bundles: level
 * depends on base, and solo stands alone with a different hash. It also writes a manifest listing
 * them. Start creates and wakes a manager and loads that manifest, and Load runs one
 * LoadAssetBundle coroutine. The tests read results straight after StartCoroutine returns, so they
 * depend on the coroutines having run to completion by then. Dispose destroys the manager and
 * removes the temp folder, along with any Resources or streaming-assets folder a test created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using LANNOLIX.AssetBundleSystem;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;
using Xunit;
using static Tests.BundleFolder;

namespace Tests
{
    public class ManagerTests : IDisposable
    {
        /// <summary>
        /// Folder next to the test binaries where tests put the files they expect Resources loads
        /// to find; only some tests create it.
        /// </summary>
        static readonly string ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");

        readonly BundleFolder folder = new BundleFolder();
        /// <summary>
        /// The settings object is a shared singleton, so each field a test changes (loadMethod and
        /// overrideManifestUrl) is reset in the constructor; otherwise one test's choice would leak
        /// into the next.
        /// </summary>
        readonly AssetBundleSettings settings = AssetBundleSettings.instance;
        AssetBundleManager manager;

        public ManagerTests()
        {
            // AssetBundlesThenResources is the method most tests assume; the load-method theory
            // and the multi-asset test switch it during the test.
            settings.loadMethod = AssetBundleSettings.LoadMethod.AssetBundlesThenResources;
            settings.overrideManifestUrl = "";
            settings.localBundles.Clear();
            // Without this, a bundle cached by an earlier test would already count as downloaded,
            // breaking CacheQueries' first assert.
            Caching.ClearCache();
            Write(folder.File("base.bundle"), ("shared.txt", "shared"));
            Write(folder.File("level.bundle"), ("intro.txt", "intro"), ("notes.txt", "notes"));
            Write(folder.File("solo.bundle"), ("solo.txt", "solo"));
            // level.bundle lists base.bundle as its dependency and solo.bundle carries the other
            // hash, so both the dependency and the cache tests have each case they need. The
            // remote manifests in these tests store their JSON as manifest_en.
            WriteManifest(folder.File("manifest.bundle"), "manifest_en", Entry("base.bundle", HashA), Entry("level.bundle", HashA, "base.bundle"), Entry("solo.bundle", HashB));
        }

        public void Dispose()
        {
            // A UnityEngine.Object tests false once destroyed, so a manager that a test already
            // destroyed is not destroyed a second time.
            if (manager)
            {
                UnityEngine.Object.DestroyImmediate(manager);
            }
            folder.Dispose();
            // Where(Directory.Exists) limits the delete to folders a test actually created; most
            // tests create neither.
            foreach (string created in new[] { ResourcesPath, Application.streamingAssetsPath }.Where(Directory.Exists))
            {
                Directory.Delete(created, true);
            }
        }

        void Start(string manifest = "manifest.bundle", int workers = 5)
        {
            // workers sets assetBundleWorkers; tests pass 1 to force a second load to wait for the
            // only worker.
            manager = new AssetBundleManager { assetBundleWorkers = workers };
            // Awake is called by hand because the manager is built with new rather than added to a
            // GameObject; it makes this manager the instance, as the first test checks.
            manager.Awake();
            manager.StartCoroutine(manager.LoadAssetManifest(folder.Url + manifest));
        }

        static AssetBundleManager.LoadParams Params(string bundle, string key, WorkerProgress progress = null, bool keepAlive = false)
        {
            return new AssetBundleManager.LoadParams { bundleName = bundle, bundleKey = key, progressDelegate = progress, keepAlive = keepAlive };
        }

        void Load(string bundle, string key, WorkerProgress progress = null, bool keepAlive = false)
        {
            manager.StartCoroutine(manager.LoadAssetBundle(Params(bundle, key, progress, keepAlive)));
        }

        /// <summary>
        /// Both coroutines are started before either is yielded on, so they run interleaved rather
        /// than one after the other; yielding the two Coroutine handles then waits for each in
        /// turn. Nesting Both starts three loads together.
        /// </summary>
        IEnumerator Both(IEnumerator one, IEnumerator two)
        {
            Coroutine first = manager.StartCoroutine(one);
            Coroutine second = manager.StartCoroutine(two);
            yield return first;
            yield return second;
        }

        [Fact]
        public void Awake_MakesTheInstance_ASecondRemovesItself_DestroyUnloadsAll()
        {
            Start();
            // level.bundle is loaded first so that destroying the manager has a bundle to unload.
            Load("level.bundle", "k");
            AssetBundle level = manager.GetLoadedAssetBundle("level.bundle");
            AssetBundleManager second = new AssetBundleManager();
            // A second Awake while an instance exists destroys the newcomer: second then tests
            // false, and instance still points at the first manager.
            second.Awake();

            Assert.False(second);
            Assert.Same(manager, AssetBundleManager.instance);
            Assert.True(level);

            // Destroying the manager clears the static instance and unloads the bundle it held, so
            // level tests false.
            UnityEngine.Object.DestroyImmediate(manager);
            Assert.Null(AssetBundleManager.instance);
            Assert.False(level);
        }

        [Fact]
        public void LoadAssetManifest_ReadsTheLocalManifest_AndARemoteHashReplacesTheLocalEntry()
        {
            // The local manifest lives under streamingAssets/AssetBundles/Final, the folder
            // GetLocalUrlInfo ends with. Its base.bundle entry carries HashB, while the remote one
            // carries HashA.
            string final = Path.Combine(Application.streamingAssetsPath, "AssetBundles", "Final");
            WriteManifest(Path.Combine(final, "manifest.bundle"), "manifest", Entry("base.bundle", HashB), Entry("local.bundle", HashB));
            Write(Path.Combine(final, "local.bundle"), ("here.txt", "here"));
            // After Start the remote entry must win: base.bundle's details show the remote folder
            // URL and HashA. local.bundle, which only the local manifest lists, still loads from
            // the local folder.
            Start();

            Assert.False(manager.HasLocalManifestError());
            Assert.False(manager.HasRemoteManifestError());
            Assert.Contains("app version: 1.0", manager.GetLocalManifestDetails());
            Assert.Contains("Bundle Path:\n" + folder.Url + "base.bundle", manager.GetAssetBundleDetails("base.bundle"));
            Assert.Contains("bundleHash:" + HashA, manager.GetAssetBundleDetails("base.bundle"));
            Load("local.bundle", "k");
            Assert.Equal("here", manager.LoadAssetFromAssetBundle<TextAsset>("local.bundle", "here").text);
        }

        [Fact]
        public void LoadAssetManifest_TakesTheOverrideUrl_AndFlagsMissingManifests()
        {
            // With an override URL set, the manifest is read from there and the missing.bundle
            // argument has no effect, so solo.bundle exists and GetWebUrlInfo reports the
            // override.
            settings.overrideManifestUrl = folder.Url + "manifest.bundle";
            Start("missing.bundle");
            Assert.True(manager.DoesAssetBundleExist("solo.bundle"));
            Assert.Equal(settings.overrideManifestUrl, manager.GetWebUrlInfo());
            // No local manifest is written in this test, so the local error flag is set and its
            // details begin with the URL that was tried.
            Assert.True(manager.HasLocalManifestError());
            Assert.StartsWith("URL: ", manager.GetLocalManifestDetails());
            Assert.False(manager.HasRemoteManifestError());

            UnityEngine.Object.DestroyImmediate(manager);
            settings.overrideManifestUrl = "";
            // Without the override, missing.bundle itself is fetched and fails, which gives a
            // remote error and leaves no bundles known.
            Start("missing.bundle");
            Assert.True(manager.HasRemoteManifestError());
            Assert.False(manager.DoesAssetBundleExist("solo.bundle"));

            UnityEngine.Object.DestroyImmediate(manager);
            // The file loads, but an entry whose hash field is the text "not a hash" is enough for
            // the remote manifest to count as erroneous.
            WriteManifest(folder.File("corrupt.bundle"), "manifest_en", Entry("solo.bundle", "not a hash"));
            Start("corrupt.bundle");
            Assert.True(manager.HasRemoteManifestError());
        }

        [Fact]
        public void LoadAssetBundle_LoadsItsDependencyUnderTheKey_ReportsProgress_AndTellsItsUnloadListener()
        {
            Start();
            List<bool> loadingDuringProgress = new List<bool>();
            // The mixed-case "Level.bundle" must resolve to level.bundle. At each report, progress
            // records whether level.bundle counts as currently loading; there must be at least one
            // report, and every one must be true.
            Load("Level.bundle", "k", p => loadingDuringProgress.Add(manager.IsAssetBundleCurrentlyLoading("level.bundle")));

            Assert.NotEmpty(loadingDuringProgress);
            Assert.DoesNotContain(false, loadingDuringProgress);
            Assert.True(manager.IsAssetBundleLoaded("level.bundle"));
            Assert.True(manager.IsAssetBundleLoaded("base.bundle"));
            List<string> unloaded = new List<string>();
            // Passing a command to GetLoadedAssetBundle registers it as an unload listener.
            // Unloading the only key then calls it once, with the lowercase bundle name.
            Assert.NotNull(manager.GetLoadedAssetBundle("Level.bundle", ParamCommand.Obtain<List<string>, string>(unloaded, (list, name) => list.Add(name))));
            manager.UnloadAssetBundle("level.bundle", "k");
            Assert.Equal(new[] { "level.bundle" }, unloaded);
            Assert.False(manager.IsAssetBundleLoaded("level.bundle"));
        }

        [Fact]
        public void LoadAssetBundle_AfterAnUnload_LoadsTheDependencyAgain()
        {
            Start();
            Load("level.bundle", "k");
            // UnloadAllBundles(true) also drops the dependency, so the second load must bring
            // base.bundle back rather than find it still present.
            manager.UnloadAllBundles(true);
            Assert.False(manager.IsAssetBundleLoaded("base.bundle"));

            Load("level.bundle", "k");
            Assert.True(manager.IsAssetBundleLoaded("base.bundle"));
        }

        [Fact]
        public void LoadAssetBundle_WaitsForADependencyThatAnotherLoadHasUnderWay()
        {
            // One worker runs three loads. solo and level start under key a, and a second level
            // load starts under key b with priority 5. Both level loads record, at each progress
            // report, whether base.bundle is loaded, and every record must be true. So a level
            // load reports progress only after its dependency has finished, even when another load
            // started that dependency.
            Start(workers: 1);
            List<bool> baseLoaded = new List<bool>();
            WorkerProgress record = p => baseLoaded.Add(manager.IsAssetBundleLoaded("base.bundle"));
            AssetBundleManager.LoadParams urgent = Params("level.bundle", "b", record);
            urgent.priority = 5;
            manager.StartCoroutine(Both(Both(manager.LoadAssetBundle(Params("solo.bundle", "a")), manager.LoadAssetBundle(Params("level.bundle", "a", record))), manager.LoadAssetBundle(urgent)));

            Assert.NotEmpty(baseLoaded);
            Assert.DoesNotContain(false, baseLoaded);
        }

        [Fact]
        public void LoadAssetBundle_TwoLoadsAtOnce_ShareOneDownload()
        {
            Start();
            int firstProgress = 0, secondProgress = 0;
            // Both loads target solo.bundle under different keys. Only the first load's progress
            // fires, showing that the second load waits on the first download instead of starting
            // its own.
            manager.StartCoroutine(Both(manager.LoadAssetBundle(Params("solo.bundle", "a", p => firstProgress++)), manager.LoadAssetBundle(Params("solo.bundle", "b", p => secondProgress++))));

            Assert.True(firstProgress > 0);
            Assert.Equal(0, secondProgress);
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
        }

        [Fact]
        public void LoadAssetBundle_WithOneWorker_TheSecondLoadWaits_AndTheMonitorHearsIt()
        {
            Start(workers: 1);
            List<string> heard = new List<string>();
            // The monitor-full callback receives the worker that had to wait. With one worker,
            // base.bundle takes it, so solo.bundle is the one reported, exactly once.
            manager.onMonitorFullCallback = worker => heard.Add(((AssetBundleRestWorker)worker).bundleInfo.bundleName);
            manager.StartCoroutine(Both(manager.LoadAssetBundle(Params("base.bundle", "k")), manager.LoadAssetBundle(Params("solo.bundle", "k"))));

            Assert.Equal(new[] { "solo.bundle" }, heard);
            Assert.True(manager.IsAssetBundleLoaded("base.bundle"));
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
        }

        /// <summary>
        /// Each row gives the expected texts of intro, notes and extra for one load method; null
        /// means not found. intro exists both in level.bundle and in Resources, notes only in the
        /// bundle, and extra only in Resources. For example, ResourcesOnly gives "resources intro",
        /// null and "resources extra".
        /// </summary>
        [Theory]
        [InlineData(AssetBundleSettings.LoadMethod.AssetBundlesOnly, "intro", "notes", null)]
        [InlineData(AssetBundleSettings.LoadMethod.AssetBundlesThenResources, "intro", "notes", "resources extra")]
        [InlineData(AssetBundleSettings.LoadMethod.ResourcesOnly, "resources intro", null, "resources extra")]
        [InlineData(AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles, "resources intro", "notes", "resources extra")]
        public void LoadAssetFromAssetBundle_TakesBundlesAndResourcesInTheLoadMethodsOrder(AssetBundleSettings.LoadMethod loadMethod, string intro, string notes, string extra)
        {
            Directory.CreateDirectory(ResourcesPath);
            File.WriteAllText(Path.Combine(ResourcesPath, "intro.txt"), "resources intro");
            File.WriteAllText(Path.Combine(ResourcesPath, "extra.txt"), "resources extra");
            settings.loadMethod = loadMethod;
            Start();
            Load("level.bundle", "k");

            Assert.Equal(new[] { intro, notes, extra }, new[] { "intro", "notes", "extra" }.Select(asset => manager.LoadAssetFromAssetBundle<TextAsset>("level.bundle", asset)?.text));
            // solo.bundle was never requested, so the lookups above must not have left a loaded
            // bundle for it.
            Assert.Null(manager.GetLoadedAssetBundle("solo.bundle"));
        }

        [Fact]
        public void SubAssetsAssetsOfTypeAndDoesAssetExist_ReadTheLoadedBundle()
        {
            Start();
            Load("level.bundle", "k");

            // Asset names match regardless of case: "Intro" and "INTRO.txt" both find intro.txt,
            // and DoesAssetExist also accepts the name with its extension.
            Assert.Equal("intro", Assert.Single(manager.LoadSubAssetsFromAssetBundle<TextAsset>("level.bundle", "Intro")).text);
            Assert.Equal(new[] { "intro", "notes" }, manager.LoadAssetsOfTypeFromAssetBundle<TextAsset>("level.bundle").Select(asset => asset.text).OrderBy(text => text));
            Assert.True(manager.DoesAssetExist("Level.bundle", "INTRO.txt"));
            Assert.False(manager.DoesAssetExist("level.bundle", "missing"));
            Assert.Null(manager.LoadAssetFromAssetBundle<TextAsset>("level.bundle", "missing"));
        }

        [Fact]
        public void MultiAssetLoads_CountAnEmptyResultAsNotFound_AndMoveOnToTheNextSource()
        {
            Start();
            Load("level.bundle", "k");
            AssetBundleManager.AssetRequest<TextAsset> typed = new AssetBundleManager.AssetRequest<TextAsset> { bundleName = "level.bundle", assetName = "notes" };
            AssetBundleManager.AssetRequest<TextAsset> missing = new AssetBundleManager.AssetRequest<TextAsset> { bundleName = "level.bundle", assetName = "missing" };

            // Resources has no notes asset and no Resources folder exists yet. Under
            // ResourcesThenAssetBundles, each multi-asset call must treat the empty Resources
            // result as not found and go on to the bundle.
            settings.loadMethod = AssetBundleSettings.LoadMethod.ResourcesThenAssetBundles;
            Assert.Equal("notes", Assert.Single(manager.LoadSubAssetsFromAssetBundle<TextAsset>("level.bundle", "notes")).text);
            manager.StartCoroutine(manager.LoadAssetTypeFromAssetBundleAsync(typed));
            Assert.Equal("notes", Assert.Single(typed.typeAssetArray).text);
            // level.bundle holds two text assets, intro and notes.
            Assert.Equal(2, manager.LoadAssetsOfTypeFromAssetBundle<TextAsset>("level.bundle").Length);

            // extra now exists only in Resources. Under AssetBundlesThenResources, the bundle's
            // empty result moves the lookup on to Resources.
            Directory.CreateDirectory(ResourcesPath);
            File.WriteAllText(Path.Combine(ResourcesPath, "extra.txt"), "resources extra");
            settings.loadMethod = AssetBundleSettings.LoadMethod.AssetBundlesThenResources;
            Assert.Equal("resources extra", Assert.Single(manager.LoadSubAssetsFromAssetBundle<TextAsset>("level.bundle", "extra")).text);

            // With bundles only, a missing asset leaves no other source to try, and the request's
            // error field ends at 1.
            settings.loadMethod = AssetBundleSettings.LoadMethod.AssetBundlesOnly;
            manager.StartCoroutine(manager.LoadAssetTypeFromAssetBundleAsync(missing));
            Assert.Equal(1, missing.error);
        }

        [Fact]
        public void CoroutineForms_LoadTheBundle_AndGiveItsAssets()
        {
            Start();
            TextAsset single = null;
            TextAsset[] subAssets = null, ofType = null;
            // Each Load...And... coroutine loads the bundle under key k and hands its assets to
            // the callback. The Async forms fill asset, typeAssetArray or error on their request
            // objects, and they also accept mixed-case bundle and asset names.
            manager.StartCoroutine(manager.LoadAssetBundleAndAsset<TextAsset>("k", "level.bundle", "intro", asset => single = asset));
            manager.StartCoroutine(manager.LoadAssetBundleAndSubAssets<TextAsset>("k", "level.bundle", "notes", assets => subAssets = assets));
            manager.StartCoroutine(manager.LoadAssetBundleAndAssetsOfType<TextAsset>("k", "solo.bundle", assets => ofType = assets));
            AssetBundleManager.AssetRequest<TextAsset> request = new AssetBundleManager.AssetRequest<TextAsset> { bundleName = "Level.bundle", assetName = "Intro" };
            AssetBundleManager.AssetRequest<TextAsset> typed = new AssetBundleManager.AssetRequest<TextAsset> { bundleName = "level.bundle", assetName = "notes" };
            AssetBundleManager.AssetRequest<TextAsset> missing = new AssetBundleManager.AssetRequest<TextAsset> { bundleName = "level.bundle", assetName = "missing" };
            manager.StartCoroutine(manager.LoadAssetFromAssetBundleAsync(request));
            manager.StartCoroutine(manager.LoadAssetTypeFromAssetBundleAsync(typed));
            manager.StartCoroutine(manager.LoadAssetFromAssetBundleAsync(missing));

            Assert.Equal("intro", single.text);
            Assert.Equal("notes", Assert.Single(subAssets).text);
            Assert.Equal("solo", Assert.Single(ofType).text);
            Assert.Equal("intro", request.asset.text);
            Assert.Equal("notes", Assert.Single(typed.typeAssetArray).text);
            Assert.Equal(1, missing.error);
        }

        [Fact]
        public void UnloadAssetBundle_KeepsABundleWhileAnotherKeyOrKeepAliveHoldsIt()
        {
            Start();
            // Two keys hold solo.bundle, so it stays loaded until both have unloaded it.
            Load("solo.bundle", "a");
            Load("solo.bundle", "b");
            manager.UnloadAssetBundle("solo.bundle", "a");
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
            manager.UnloadAssetBundle("solo.bundle", "b");
            Assert.False(manager.IsAssetBundleLoaded("solo.bundle"));

            // keepAlive keeps the bundle through an ordinary unload of its key; passing
            // clearKeepAlive: true on the same call unloads it.
            Load("solo.bundle", "a", keepAlive: true);
            manager.UnloadAssetBundle("solo.bundle", "a");
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
            manager.UnloadAssetBundle("solo.bundle", "a", clearKeepAlive: true);
            Assert.False(manager.IsAssetBundleLoaded("solo.bundle"));

            Load("solo.bundle", "a", keepAlive: true);
            Load("base.bundle", "b");
            // UnloadAllBundles(false) spares keep-alive bundles and drops the rest; passing true
            // drops those too.
            manager.UnloadAllBundles(false);
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
            Assert.False(manager.IsAssetBundleLoaded("base.bundle"));
            manager.UnloadAllBundles(true);
            Assert.False(manager.IsAssetBundleLoaded("solo.bundle"));
        }

        [Fact]
        public void UnloadAssetBundle_CancelsALoadUnderWay()
        {
            Start();
            bool unloaded = false;
            // The progress callback unloads the bundle during its first report, which cancels the
            // load part-way. The flag stops later reports from unloading again. Afterwards the
            // bundle is neither loaded nor loading, and a fresh load still succeeds.
            Load("solo.bundle", "k", p =>
            {
                if (!unloaded)
                {
                    unloaded = true;
                    manager.UnloadAssetBundle("solo.bundle", "k");
                }
            });
            Assert.False(manager.IsAssetBundleLoaded("solo.bundle"));
            Assert.False(manager.IsAssetBundleCurrentlyLoading("solo.bundle"));

            Load("solo.bundle", "k");
            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
        }

        [Fact]
        public void CacheQueries_AnswerFromTheEnginesCache()
        {
            Start();
            Assert.False(manager.IsAssetBundleDownloaded("solo.bundle"));
            Load("solo.bundle", "k");
            Assert.True(manager.IsAssetBundleDownloaded("solo.bundle"));
            Assert.False(manager.IsAssetBundleUpdateAvailiable("solo.bundle"));
            // CacheAssetBundle stores base.bundle in the cache without loading it, so it counts as
            // downloaded but not as loaded.
            manager.StartCoroutine(manager.CacheAssetBundle("base.bundle"));
            Assert.True(manager.IsAssetBundleDownloaded("base.bundle"));
            Assert.False(manager.IsAssetBundleLoaded("base.bundle"));

            // A second manifest gives solo.bundle HashA instead of HashB. The cached copy then
            // shows an update available and is not downloaded for the current hash, yet
            // IsAssetBundleDownloaded with false still finds it.
            WriteManifest(folder.File("manifest2.bundle"), "manifest_en", Entry("solo.bundle", HashA));
            manager.StartCoroutine(manager.LoadAssetManifest(folder.Url + "manifest2.bundle"));
            Assert.True(manager.IsAssetBundleUpdateAvailiable("solo.bundle"));
            Assert.False(manager.IsAssetBundleDownloaded("solo.bundle"));
            Assert.True(manager.IsAssetBundleDownloaded("solo.bundle", false));

            // ClearCache with a name removes that bundle's cached copy; called without a name, it
            // also removes base.bundle's.
            manager.ClearCache("solo.bundle");
            Assert.False(manager.IsAssetBundleDownloaded("solo.bundle", false));
            manager.ClearCache();
            Assert.False(manager.IsAssetBundleDownloaded("base.bundle"));
        }

        [Fact]
        public void InfoQueries_GiveWhatTheManifestAndTheLoadedBundlesHold()
        {
            Start();
            Load("level.bundle", "k");
            List<string> names = new List<string>();
            // The same list is passed to both getters, and the second result holds only the two
            // loaded names, so each getter replaces the list's contents rather than appending.
            manager.GetAvailableBundleNames(names);
            Assert.Equal(new[] { "base.bundle", "level.bundle", "solo.bundle" }, names.OrderBy(name => name));
            manager.GetLoadedBundleNames(names);
            Assert.Equal(new[] { "base.bundle", "level.bundle" }, names.OrderBy(name => name));
            // Bundle names match regardless of case.
            Assert.True(manager.DoesAssetBundleExist("LEVEL.bundle"));
            Assert.False(manager.DoesAssetBundleExist("other.bundle"));
            // The string form joins the asset names with "\n"; the list form returns them as an
            // array.
            Assert.Equal("intro.txt\nnotes.txt", manager.GetAvailableAssets("level.bundle"));
            Assert.Equal(new[] { "shared.txt" }, manager.GetAvailableAssetsList("base.bundle"));
            // Entry gives every bundle the size 1048576, which GetBundleSize returns as is. The
            // details text shows that same size as 1.
            Assert.True(manager.GetBundleSize("level.bundle", out uint size));
            Assert.Equal(1048576u, size);
            Assert.False(manager.GetBundleSize("other.bundle", out _));
            Assert.Contains("Bundle Size:1\n", manager.GetAssetBundleDetails("level.bundle"));
            // An unknown bundle yields a fixed message rather than an exception.
            Assert.Equal("Bundle other.bundle was not found", manager.GetAssetBundleDetails("other.bundle"));
            Assert.Equal(folder.Url + "manifest.bundle", manager.GetWebUrlInfo());
            // The local URL ends in the AssetBundles/Final folder, the same folder the
            // local-manifest test writes into.
            Assert.EndsWith("/AssetBundles/Final/", manager.GetLocalUrlInfo());
        }

        [Fact]
        public void DebugFilters_HideBundlesThatAreNotLoaded_UntilReturned()
        {
            Start();
            Load("solo.bundle", "k");
            // Filtering by ".bundle" disables the manifest bundles that are not loaded.
            // solo.bundle, loaded just before, stays available, and Debug_ReturnDisabledBundles
            // brings the others back.
            manager.Debug_ClearAvailableBundlesWithFilter(".bundle");
            Assert.True(manager.DoesAssetBundleExist("solo.bundle"));
            Assert.False(manager.DoesAssetBundleExist("base.bundle"));
            manager.Debug_ReturnDisabledBundles();
            Assert.True(manager.DoesAssetBundleExist("base.bundle"));

            manager.Debug_ClearSpecificBundle("level.bundle");
            // level.bundle is cleared by name. Because base.bundle is in the HashSet given to the
            // mods filter, base.bundle stays available, while level.bundle stays gone until the
            // disabled bundles are returned.
            manager.Debug_ClearAvailableBundlesWithMods(new List<string> { "a" }, new HashSet<string> { "base.bundle" });
            Assert.False(manager.DoesAssetBundleExist("level.bundle"));
            Assert.True(manager.DoesAssetBundleExist("base.bundle"));
            manager.Debug_ReturnDisabledBundles();
            Assert.True(manager.DoesAssetBundleExist("level.bundle"));
        }

        [Fact]
        public void Testing_LoadStreamingAssetBundle_LoadsFromTheLocationOverride()
        {
            Start();
            string location = Path.Combine(folder.path, "streaming");
            // The bundle goes under a StandaloneOSXUniversal subfolder of the override location,
            // the path the streaming load is expected to read. Its asset name differs from the one
            // in the folder's own solo.bundle, so finding "streamed" proves the override file was
            // used.
            Write(Path.Combine(location, "StandaloneOSXUniversal", "solo.bundle"), ("streamed.txt", "streamed"));
            manager.StartCoroutine(manager.Testing_LoadStreamingAssetBundle(Params("solo.bundle", "k"), location));

            Assert.True(manager.IsAssetBundleLoaded("solo.bundle"));
            Assert.Equal("streamed", manager.LoadAssetFromAssetBundle<TextAsset>("solo.bundle", "streamed").text);
        }
    }
}

/*
 * Tests AssetBundleProvider directly through async calls instead of coroutines. The constructor
 * writes three bundles, builds the available-bundle map from manifest entries keyed by name, and
 * gives the provider a lowercasing name converter. Each request carries its own data provider:
 * Files hands out bundle files in queue order and throws once they run out, and Never returns a
 * task that never completes. Every request's onRequestFailed command appends to failures, which
 * the tests assert on afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Interfaces.RestWorkers;
using LANNOLIX.AssetBundleSystem;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;
using Xunit;
using static Tests.BundleFolder;
using Reason = LANNOLIX.AssetBundleSystem.AssetBundleManager.AssetRequestFailedReason;

namespace Tests
{
    public class ProviderTests : IDisposable
    {
        readonly BundleFolder folder = new BundleFolder();
        readonly AssetBundleProvider provider;
        readonly Dictionary<string, AssetBundleObject> available;
        readonly List<(Reason reason, string details)> failures = new List<(Reason, string)>();

        public ProviderTests()
        {
            Write(folder.File("base.bundle"), ("shared.txt", "shared"));
            Write(folder.File("level.bundle"), ("intro.txt", "intro"));
            Write(folder.File("solo.bundle"), ("solo.txt", "solo"));
            available = new[] { Entry("base.bundle", HashA), Entry("level.bundle", HashA, "base.bundle"), Entry("solo.bundle", HashB) }
                .ToDictionary(entry => entry.assetName, entry => new AssetBundleObject(folder.Url, entry));
            // LowerCase lets names such as "Level.bundle" and "SOLO.bundle" resolve to the
            // lowercase keys of available.
            provider = new AssetBundleProvider(available, new LowerCase(), new RestHandler(2), null);
        }

        public void Dispose()
        {
            folder.Dispose();
        }

        class LowerCase : IAssetBundleNameConverter
        {
            public string Convert(string bundleName, Dictionary<string, AssetBundleObject> availableBundles)
            {
                return bundleName.ToLowerInvariant();
            }
        }

        /// <summary>
        /// Gives the bundle files, read in the background, in the order the workers ask for data;
        /// past them, throws.
        /// </summary>
        class Files : IDataProvider<AssetBundle>
        {
            /// <summary>
            /// Files come out first in, first out. A level load fetches base.bundle first, so tests
            /// queue the dependency's file ahead of the level file.
            /// </summary>
            readonly Queue<string> files;
            /// <summary>
            /// Counts every request for data, including ones that throw, so a test can check how
            /// many downloads took place.
            /// </summary>
            public int calls;
            public Action onCall;

            public Files(params string[] files)
            {
                this.files = new Queue<string>(files);
            }

            public Task<AssetBundle> GetDataAsync(CancellationToken cancellationToken)
            {
                calls++;
                // onCall runs before a file is taken, so a test can observe the provider's state
                // at the moment each worker asks for data.
                onCall?.Invoke();
                // An empty queue throws here, before any task exists, rather than returning a
                // faulted task; tests pass new Files() to make the data provider fail.
                string file = files.Count == 0 ? throw new IOException("no bundle file") : files.Dequeue();
                // LoadFromFile runs on a pool thread, so the returned task completes later, as a
                // real download would.
                return Task.Run(() => AssetBundle.LoadFromFile(file));
            }
        }

        class Never : IDataProvider<AssetBundle>
        {
            public Task<AssetBundle> GetDataAsync(CancellationToken cancellationToken)
            {
                // The TaskCompletionSource is never completed, so the worker can end only through
                // the request's timeout or through an unload, as the timeout and unload tests use
                // it.
                return new TaskCompletionSource<AssetBundle>().Task;
            }
        }

        AssetBundleManager.AssetRequest<TextAsset> Request(string bundle, string asset, string key, IDataProvider<AssetBundle> data)
        {
            return new AssetBundleManager.AssetRequest<TextAsset>
            {
                bundleName = bundle,
                assetName = asset,
                instancKey = key,
                bundleDataProvider = new AssetBundleObjectRestWorkerProvider(data),
                onRequestFailed = ParamCommand.Obtain<List<(Reason, string)>, AssetBundleManager.AssetRequest<TextAsset>, Reason, string>(failures, (list, request, reason, details) => list.Add((reason, details)))
            };
        }

        [Fact]
        public async Task LoadAsset_LoadsTheDependencyFirst_AndGivesTheAsset()
        {
            // The mixed-case name is lowercased, and base.bundle's file is queued before level's
            // because the dependency is fetched first.
            TextAsset intro = await provider.LoadAssetFromAssetBundleAsync(Request("Level.bundle", "intro", "k", new Files(folder.File("base.bundle"), folder.File("level.bundle"))));

            Assert.Equal("intro", intro.text);
            Assert.True(provider.GetLoadedAssetBundle("base.bundle").Contains("shared"));

            // Both bundles were loaded under key k, so each needs its own unload. The reload then
            // needs new Files, because the first queue is empty.
            provider.UnloadAssetBundle("level.bundle", "k");
            provider.UnloadAssetBundle("base.bundle", "k");
            Assert.False(provider.IsAssetBundleLoaded("base.bundle"));
            await provider.LoadAssetFromAssetBundleAsync(Request("level.bundle", "intro", "k", new Files(folder.File("base.bundle"), folder.File("level.bundle"))));
            Assert.True(provider.IsAssetBundleLoaded("base.bundle"));
            Assert.Empty(failures);
        }

        [Fact]
        public async Task LoadAsset_Failures_TellTheirReason_AndGiveNull()
        {
            Assert.Null(await provider.LoadAssetFromAssetBundleAsync(Request("other.bundle", "intro", "k", new Files())));
            Assert.Null(await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "missing", "k", new Files(folder.File("solo.bundle")))));

            // other.bundle is not in available, so the first request fails as a provider error.
            // solo.bundle loads but lacks "missing", which gives the second reason, whose details
            // name the bundle.
            Assert.Equal(new[] { Reason.AssetBundleProviderError, Reason.NoAssetFoundInAssetBundle }, failures.Select(failure => failure.reason));
            Assert.Contains("Bundle Name:\nsolo.bundle", failures[1].details);
        }

        [Fact]
        public async Task LoadAsset_TheRequestsTimeout_EndsAWorkerWhoseDataNeverComes()
        {
            AssetBundleManager.AssetRequest<TextAsset> request = Request("solo.bundle", "solo", "k", new Never());
            // With Never the data never arrives, so the one-second request timeout must end the
            // load. WaitAsync stops the test from hanging beyond ten seconds if it does not.
            request.timeoutInSeconds = 1;

            Assert.Null(await provider.LoadAssetFromAssetBundleAsync(request).WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.Equal(Reason.AssetBundleProviderError, Assert.Single(failures).reason);
        }

        [Fact]
        public async Task LoadAsset_AfterTheDataProviderFailed_ASecondRequestFails_AndAnUnloadLetsItLoadAgain()
        {
            Assert.Null(await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "solo", "k", new Files())));
            // Without a file, the second request for the same bundle and key also fails, and
            // WaitAsync shows that it returns instead of hanging. Only after UnloadAssetBundle
            // does a request with a real file load.
            Assert.Null(await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "solo", "k", new Files())).WaitAsync(TimeSpan.FromSeconds(10)));
            provider.UnloadAssetBundle("solo.bundle", "k");
            TextAsset solo = await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "solo", "k", new Files(folder.File("solo.bundle"))));

            Assert.Equal("solo", solo.text);
            Assert.Equal(new[] { Reason.AssetBundleProviderError, Reason.AssetBundleProviderError }, failures.Select(failure => failure.reason));
        }

        [Fact]
        public async Task LoadAsset_TwoRequestsAtOnce_ShareOneDownload()
        {
            // Both requests share one Files holding two files. Two calls in total means the second
            // request joined the first's downloads instead of fetching again. baseLoaded then
            // reads false at the base.bundle call and true at the level.bundle call, so level is
            // fetched only after base has loaded.
            Files files = new Files(folder.File("base.bundle"), folder.File("level.bundle"));
            List<bool> baseLoaded = new List<bool>();
            files.onCall = () => baseLoaded.Add(provider.IsAssetBundleLoaded("base.bundle"));
            TextAsset[] assets = await Task.WhenAll(
                provider.LoadAssetFromAssetBundleAsync(Request("level.bundle", "intro", "a", files)),
                provider.LoadAssetFromAssetBundleAsync(Request("level.bundle", "intro", "b", files)));

            Assert.Equal(new[] { "intro", "intro" }, assets.Select(asset => asset.text));
            Assert.Equal(2, files.calls);
            Assert.Equal(new[] { false, true }, baseLoaded);
        }

        [Fact]
        public async Task Unload_KeepsTheBundleWhileAnotherKeyHoldsIt_AndCancelsADownload()
        {
            Files files = new Files(folder.File("solo.bundle"));
            await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "solo", "a", files));
            await provider.LoadAssetFromAssetBundleAsync(Request("solo.bundle", "solo", "b", files));
            List<string> unloaded = new List<string>();
            IParamCommand<string> listener = null;
            // The listener removes itself from the bundle's unload listeners when it runs. It is
            // assigned after being declared so that the lambda can refer to it.
            listener = ParamCommand.Obtain<List<string>, string>(unloaded, (list, name) =>
            {
                list.Add(name);
                available[name].RemoveUnloadListener(listener);
            });
            provider.GetLoadedAssetBundle("solo.bundle", listener);

            // Unloading key a, written in uppercase, leaves the bundle loaded because b still
            // holds it. Unloading b then drops the bundle and fires the listener once.
            provider.UnloadAssetBundle("SOLO.bundle", "a");
            Assert.True(provider.IsAssetBundleLoaded("solo.bundle"));
            provider.UnloadAssetBundle("solo.bundle", "b");
            Assert.False(provider.IsAssetBundleLoaded("solo.bundle"));
            Assert.Null(provider.GetLoadedAssetBundle("solo.bundle"));
            Assert.Equal(new[] { "solo.bundle" }, unloaded);

            // A load whose data never comes is unloaded before it finishes. WhenAny completes once
            // the load task ends in any state without throwing, and base.bundle must not end up
            // loaded.
            Task load = provider.LoadAssetBundleAsync(new AssetBundleManager.LoadParams { bundleName = "base.bundle", bundleKey = "k", workerProvider = new AssetBundleObjectRestWorkerProvider(new Never()) });
            provider.UnloadAssetBundle("base.bundle", "k");
            await Task.WhenAny(load);
            Assert.False(provider.IsAssetBundleLoaded("base.bundle"));
        }
    }
}

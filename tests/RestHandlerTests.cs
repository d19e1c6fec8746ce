/*
 * Tests drive a RestHandler by hand. Each QueueWorker call returns an enumerator, and scheduling
 * only moves when a test calls MoveNext on it. These tests check slot limits, priority order, the
 * every-slot-taken callback, completion callbacks, progress, HTTP headers, and the missing-file,
 * timeout and cancel endings. Gate is a data provider whose task stays pending until the test
 * completes it. The Worker helper routes each bundle worker's completion into the shared completed
 * list, so tests can assert which bundles finished and in what order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Interfaces.RestWorkers;
using LANNOLIX.AssetBundleSystem;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;
using Xunit;

namespace Tests
{
    public class RestHandlerTests : IDisposable
    {
        readonly BundleFolder folder = new BundleFolder();
        /// <summary>
        /// Names of bundles whose completion command ran, in the order it ran; shared by every
        /// worker built through Worker.
        /// </summary>
        readonly List<string> completed = new List<string>();

        public void Dispose()
        {
            folder.Dispose();
        }

        /// <summary>
        /// A data provider whose result comes when the test releases it; it notes when it starts.
        /// </summary>
        class Gate : IDataProvider<AssetBundle>
        {
            readonly string name;
            readonly List<string> started;
            public readonly TaskCompletionSource<AssetBundle> result = new TaskCompletionSource<AssetBundle>();

            public Gate(string name, List<string> started)
            {
                this.name = name;
                this.started = started;
            }

            /// <summary>
            /// The cancellation token is ignored, so only SetResult on result ends the task;
            /// started records the order in which the handler began providers.
            /// </summary>
            public Task<AssetBundle> GetDataAsync(CancellationToken cancellationToken)
            {
                started.Add(name);
                return result.Task;
            }
        }

        /// <summary>
        /// bundleName is the URL's last segment, e.g. a URL ending in /one.bundle gives
        /// "one.bundle", which the completion command appends to completed; monitorFull, when
        /// given, collects the workers handed to the second command, which the FileWorker test
        /// shows fires for a worker queued while every slot is taken.
        /// </summary>
        AssetBundleRestWorker Worker(string url, List<RestWorkerBase> monitorFull = null, Dictionary<string, string> headers = null, WorkerProgress progress = null)
        {
            AssetBundleObject info = new AssetBundleObject { bundleName = Path.GetFileName(url), bundlePath = url };
            return new AssetBundleRestWorker(info, "key",
                ParamCommand.Obtain<List<string>, RestWorkerBase>(completed, (list, w) => list.Add(((AssetBundleRestWorker)w).bundleInfo.bundleName)),
                ParamCommand.Obtain<List<RestWorkerBase>, RestWorkerBase>(monitorFull, (list, w) => list.Add(w)),
                headers, progress);
        }

        static void StepAll(params IEnumerator[] enumerators)
        {
            // Count evaluates the predicate on every enumerator, so each round advances all of
            // them once, finished ones included; the loop stops after a round in which none
            // reported more work, and the 1 ms sleep gives background loads time to progress.
            while (enumerators.Count(e => e.MoveNext()) > 0)
            {
                Thread.Sleep(1);
            }
        }

        [Fact]
        public void Slots_TheWaitingWorkersStartHighestPriorityFirst()
        {
            // Two slots, with priorities paired by position as a=0, b=1, c=5, d=3: after one step
            // each, only c and d have started although they were queued last.
            RestHandler handler = new RestHandler(2);
            List<string> started = new List<string>();
            Dictionary<string, Gate> gates = new[] { "a", "b", "c", "d" }.ToDictionary(n => n, n => new Gate(n, started));
            int[] priorities = { 0, 1, 5, 3 };
            IEnumerator[] steps = gates.Values.Select((gate, i) => handler.QueueWorker(new GenericRestWorker<AssetBundle>(gate) { priority = priorities[i] })).ToArray();

            foreach (IEnumerator step in steps)
            {
                // True means the worker has not finished; queued workers wait for a slot without
                // starting their provider.
                Assert.True(step.MoveNext());
            }
            Assert.Equal(new[] { "c", "d" }, started);

            // Releasing c frees its slot: its enumerator ends, and the next step hands the slot to
            // b (priority 1) rather than a (priority 0).
            gates["c"].result.SetResult(null);
            Assert.False(steps[2].MoveNext());
            Assert.True(steps[1].MoveNext());
            Assert.Equal(new[] { "c", "d", "b" }, started);
        }

        [Fact]
        public void FileWorker_FetchesTheBundle_ReportsProgress_AndHeardWhenEverySlotIsTaken()
        {
            BundleFolder.Write(folder.File("one.bundle"), ("intro.txt", "intro"));
            BundleFolder.Write(folder.File("two.bundle"), ("notes.txt", "notes"));
            // With one slot, one holds it when two is queued, so two alone reaches the full-slots
            // command; both still complete, one first.
            RestHandler handler = new RestHandler(1);
            List<RestWorkerBase> monitorFull = new List<RestWorkerBase>();
            List<float> progress = new List<float>();
            AssetBundleRestWorker one = Worker(folder.Url + "one.bundle", monitorFull, progress: p => progress.Add(p));
            AssetBundleRestWorker two = Worker(folder.Url + "two.bundle", monitorFull);

            StepAll(handler.QueueWorker(one), handler.QueueWorker(two));

            Assert.Equal(new RestWorkerBase[] { two }, monitorFull);
            Assert.Equal(new[] { "one.bundle", "two.bundle" }, completed);
            Assert.True(one.WasSuccessful());
            Assert.Equal("intro", one.GetAssetBundle().LoadAsset<TextAsset>("intro").text);
            // A finished load reports 1 as its last progress value.
            Assert.Equal(1f, progress.Last());
        }

        [Fact]
        public async Task HttpWorker_SendsItsHeaders()
        {
            BundleFolder.Write(folder.File("web.bundle"), ("intro.txt", "intro"));
            // Binding to port 0 lets the operating system pick a free port; the listener is
            // stopped so HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Serves exactly one request with the bundle's bytes and returns the X-Token header
            // that request carried.
            Task<string> served = Task.Run(() =>
            {
                HttpListenerContext context = server.GetContext();
                byte[] data = File.ReadAllBytes(folder.File("web.bundle"));
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                return context.Request.Headers["X-Token"];
            });
            AssetBundleRestWorker worker = Worker("http://127.0.0.1:" + port + "/web.bundle", headers: new Dictionary<string, string> { { "X-Token", "secret" } });

            StepAll(new RestHandler(1).QueueWorker(worker));

            // Awaiting served proves the header reached the server.
            Assert.Equal("secret", await served);
            Assert.True(worker.WasSuccessful());
            Assert.True(worker.GetAssetBundle().Contains("intro"));
        }

        [Fact]
        public void Endings_MissingFileTimeoutAndCancel_AreUnsuccessful_AndCompleteOnce()
        {
            RestHandler handler = new RestHandler(1);
            AssetBundleRestWorker missing = Worker(folder.Url + "missing.bundle");
            // A missing file ends the worker unsuccessfully but still runs its completion command.
            StepAll(handler.QueueWorker(missing));
            Assert.False(missing.WasSuccessful());

            // The gate is never released, so only the timeout can end this worker; a timeout
            // counts as failure, not as cancellation.
            GenericRestWorker<AssetBundle> slow = new GenericRestWorker<AssetBundle>(new Gate("slow", new List<string>())) { Timeout = 1 };
            StepAll(handler.QueueWorker(slow));
            Assert.False(slow.WasSuccessful());
            Assert.False(slow.WasCanceled());

            BundleFolder.Write(folder.File("one.bundle"), ("intro.txt", "intro"));
            AssetBundleRestWorker canceled = Worker(folder.Url + "one.bundle");
            IEnumerator step = handler.QueueWorker(canceled);
            // Cancelling before the first step still ends the worker, marked as canceled.
            canceled.Cancel();
            StepAll(step);
            Assert.True(canceled.WasCanceled());
            Assert.False(canceled.WasSuccessful());
            // Each bundle worker's completion command ran once; the slow worker was built without
            // one, so it is absent.
            Assert.Equal(new[] { "missing.bundle", "one.bundle" }, completed);
        }

        [Fact]
        public void ParamCommand_CallsItsActionWithTheOwnerAndArguments()
        {
            List<string> heard = new List<string>();
            // Obtain binds the owner first and Execute supplies the rest, so "two", 2 and true
            // concatenate to "two2True" because bool formats as True.
            ParamCommand.Obtain<List<string>, string>(heard, (list, s) => list.Add(s)).Execute("one");
            ParamCommand.Obtain<List<string>, string, int, bool>(heard, (list, s, i, b) => list.Add(s + i + b)).Execute("two", 2, true);
            Assert.Equal(new[] { "one", "two2True" }, heard);
        }

        [Fact]
        public async Task GenericWorker_GivesTheDataProvidersResult_WithThePriorityAsked()
        {
            BundleFolder.Write(folder.File("one.bundle"), ("intro.txt", "intro"));
            Gate gate = new Gate("one", new List<string>());
            IGenericRestWorker<AssetBundle> worker = new AssetBundleObjectRestWorkerProvider(gate).CreateRestWorker(priority: 4);
            Assert.Equal(4, ((IRestWorker)worker).priority);

            // One step starts the provider, so the worker is running when the canceled token is
            // tried.
            IEnumerator step = new RestHandler(1).QueueWorker((IRestWorker)worker);
            step.MoveNext();
            // An already-canceled token makes GetResultAsync end in cancellation while the gate is
            // still pending; ThrowsAnyAsync also accepts derived types such as
            // TaskCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => worker.GetResultAsync(new CancellationToken(true)));
            gate.result.SetResult(AssetBundle.LoadFromFile(folder.File("one.bundle")));
            // Once the gate holds a bundle, stepping to the end lets the worker publish it as its
            // result.
            StepAll(step);

            Assert.True((await worker.GetResultAsync(CancellationToken.None)).Contains("intro"));
        }
    }
}

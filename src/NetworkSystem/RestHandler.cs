using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Interfaces.Handlers;

namespace LANNOLIX.NetworkSystem
{
    /// <summary>
    /// Runs at most a fixed number of workers at once. The others wait, and start highest priority
    /// first. The handler moves on whenever a caller steps the enumerator of a queued worker.
    /// </summary>
    public class RestHandler : IRestHandler
    {
        readonly int workers;
        readonly List<RestWorkerBase> waiting = new List<RestWorkerBase>();
        readonly List<RestWorkerBase> running = new List<RestWorkerBase>();

        public RestHandler(int workers)
        {
            this.workers = workers;
        }

        /// <summary>
        /// A worker queued while every slot is taken has its monitor-full command run.
        /// </summary>
        public IEnumerator QueueWorker(IRestWorker worker)
        {
            RestWorkerBase restWorker = (RestWorkerBase)worker;
            bool monitorFull;
            lock (running)
            {
                monitorFull = running.Count + waiting.Count >= workers;
                waiting.Add(restWorker);
            }
            if (monitorFull)
            {
                restWorker.MonitorFull();
            }
            return WaitForWorker(restWorker);
        }

        IEnumerator WaitForWorker(RestWorkerBase worker)
        {
            while (true)
            {
                Update();
                if (worker.IsFinished)
                {
                    yield break;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Ends the cancelled waiting workers, fills the free slots and steps the running workers.
        /// Completion commands run after the lists are settled.
        /// </summary>
        void Update()
        {
            List<RestWorkerBase> ended = new List<RestWorkerBase>();
            lock (running)
            {
                ended.AddRange(waiting.Where(w => w.WasCanceled()));
                waiting.RemoveAll(w => w.WasCanceled());
                while (running.Count < workers && waiting.Count > 0)
                {
                    RestWorkerBase next = waiting.OrderByDescending(w => w.priority).First();
                    waiting.Remove(next);
                    running.Add(next);
                    next.Start();
                }
                foreach (RestWorkerBase worker in running.ToArray())
                {
                    if (!worker.Step())
                    {
                        running.Remove(worker);
                        ended.Add(worker);
                    }
                }
            }
            foreach (RestWorkerBase worker in ended)
            {
                worker.Complete();
            }
        }
    }
}

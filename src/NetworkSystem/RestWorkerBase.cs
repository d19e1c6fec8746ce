using System;
using System.Collections;
using LANNOLIX.Commands;

namespace LANNOLIX.NetworkSystem
{
    /// <summary>
    /// A worker that a RestHandler runs: it starts the work, steps it until it ends, and runs the
    /// completion command once on every ending.
    /// </summary>
    public abstract class RestWorkerBase : IRestWorker
    {
        readonly IParamCommand<RestWorkerBase> onComplete;
        readonly IParamCommand<RestWorkerBase> onMonitorFull;
        IEnumerator work;
        DateTime startTime;
        bool canceled;

        /// <summary>
        /// Set by the work once it has its result.
        /// </summary>
        protected bool successful;

        protected RestWorkerBase(IParamCommand<RestWorkerBase> onComplete = null, IParamCommand<RestWorkerBase> onMonitorFull = null)
        {
            this.onComplete = onComplete;
            this.onMonitorFull = onMonitorFull;
        }

        public int priority { get; set; }

        public int Timeout { get; set; }

        internal bool IsFinished { get; private set; }

        public bool WasSuccessful()
        {
            return successful;
        }

        public bool WasCanceled()
        {
            return canceled;
        }

        public void Cancel()
        {
            canceled = true;
        }

        /// <summary>
        /// The work itself, stepped by the handler until it ends.
        /// </summary>
        protected abstract IEnumerator Run();

        internal void Start()
        {
            startTime = DateTime.UtcNow;
            work = Run();
        }

        /// <summary>
        /// Moves the work on. False once it has ended, was cancelled or ran past its Timeout.
        /// </summary>
        internal bool Step()
        {
            if (!canceled && (Timeout <= 0 || (DateTime.UtcNow - startTime).TotalSeconds < Timeout) && work.MoveNext())
            {
                return true;
            }
            (work as IDisposable)?.Dispose();
            return false;
        }

        internal void MonitorFull()
        {
            onMonitorFull?.Execute(this);
        }

        internal void Complete()
        {
            IsFinished = true;
            onComplete?.Execute(this);
        }
    }
}

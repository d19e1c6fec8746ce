namespace LANNOLIX.NetworkSystem
{
    /// <summary>
    /// A unit of network work that a rest handler queues and runs.
    /// </summary>
    public interface IRestWorker
    {
        /// <summary>
        /// Waiting workers start highest priority first.
        /// </summary>
        int priority { get; set; }

        /// <summary>
        /// Seconds the worker may run before it ends unsuccessful; 0 for no limit.
        /// </summary>
        int Timeout { get; set; }

        void Cancel();
    }

    /// <summary>
    /// Hears the download progress of a worker, from 0 to 1.
    /// </summary>
    public delegate void WorkerProgress(float progress);
}

using System.Collections;
using LANNOLIX.NetworkSystem;

namespace Interfaces.Handlers
{
    /// <summary>
    /// Runs queued rest workers. The enumerator that QueueWorker returns is stepped by the caller
    /// and ends when that worker has finished.
    /// </summary>
    public interface IRestHandler
    {
        IEnumerator QueueWorker(IRestWorker worker);
    }
}

using System.Threading;
using System.Threading.Tasks;

namespace Interfaces.RestWorkers
{
    /// <summary>
    /// Where a GenericRestWorker gets its result. The library's caller implements it.
    /// </summary>
    public interface IDataProvider<T>
    {
        Task<T> GetDataAsync(CancellationToken cancellationToken);
    }
}

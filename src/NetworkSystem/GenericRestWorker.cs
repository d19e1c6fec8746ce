using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using Interfaces.RestWorkers;

namespace LANNOLIX.NetworkSystem
{
    /// <summary>
    /// A worker whose result comes from a data provider, which it runs when the handler starts it.
    /// </summary>
    public class GenericRestWorker<T> : RestWorkerBase, IGenericRestWorker<T>
    {
        readonly IDataProvider<T> dataProvider;
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        Task<T> result;

        public GenericRestWorker(IDataProvider<T> dataProvider)
        {
            this.dataProvider = dataProvider;
        }

        protected override IEnumerator Run()
        {
            try
            {
                result = dataProvider.GetDataAsync(cancellation.Token);
                while (!result.IsCompleted)
                {
                    yield return null;
                }
                successful = result.Status == TaskStatus.RanToCompletion;
            }
            finally
            {
                // A worker cancelled or timed out stops its data provider too.
                cancellation.Cancel();
            }
        }

        /// <summary>
        /// Gives null for a worker that ended unsuccessful, without waiting for its data provider.
        /// </summary>
        public Task<T> GetResultAsync(CancellationToken cancellationToken)
        {
            if (IsFinished && !WasSuccessful())
            {
                return Task.FromResult(default(T));
            }
            return result.WaitAsync(cancellationToken);
        }
    }

    public interface IGenericRestWorker<T>
    {
        Task<T> GetResultAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// Creates the workers that load one kind of result.
    /// </summary>
    public interface IRestWorkerProvider<T>
    {
        IGenericRestWorker<T> CreateRestWorker(int priority = 0);
    }
}

using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using UnityEngine;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;

namespace LANNOLIX.AssetBundleSystem
{
    /// <summary>
    /// How much the manager logs, from everything to nothing.
    /// </summary>
    public enum AssetBundleLogLevel
    {
        Verbose,
        Warning,
        Error,
        None
    }

    /// <summary>
    /// A DateTime that the engine's serializer keeps.
    /// </summary>
    [Serializable]
    public class UDateTime
    {
        public DateTime dateTime;

        public static implicit operator UDateTime(DateTime dateTime)
        {
            return new UDateTime { dateTime = dateTime };
        }
    }

    public delegate void AssetHandlerSingleAsset<T>(T asset);

    public delegate void AssetHandlerMultipleAssets<T>(T[] assets);

    /// <summary>
    /// Gives the name under which a bundle is found in the available bundles.
    /// </summary>
    public interface IAssetBundleNameConverter
    {
        string Convert(string bundleName, Dictionary<string, AssetBundleObject> availableBundles);
    }

    /// <summary>
    /// Loads bundles and their assets with Tasks.
    /// </summary>
    public interface IAssetBundleProvider<T>
    {
        Action<IGenericRestWorker<T>> OnMonitorFullCallback { get; }

        AssetBundle GetLoadedAssetBundle(string bundleName, IParamCommand<string> onAssetBundleUnloaded = null);

        bool IsAssetBundleLoaded(string bundleName);

        Task LoadAssetBundleAsync(AssetBundleManager.LoadParams loadParams);

        void UnloadAssetBundle(string bundleName, string bundleKey, bool clearKeepAlive = false, bool forceUnload = false, bool removeInstances = true);

        Task<TAsset> LoadAssetFromAssetBundleAsync<TAsset>(AssetBundleManager.AssetRequest<TAsset> assetRequest) where TAsset : UnityEngine.Object;
    }

    public static class AsyncOperationExtensions
    {
        /// <summary>
        /// Lets an engine load operation be awaited; the await goes on once it is done.
        /// </summary>
        public static TaskAwaiter GetAwaiter(this AsyncOperation operation)
        {
            TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>();
            operation.completed += _ => completion.TrySetResult(true);
            return ((Task)completion.Task).GetAwaiter();
        }
    }
}

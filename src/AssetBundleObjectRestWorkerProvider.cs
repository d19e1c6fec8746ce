/*
 * Builds rest workers that fetch AssetBundles. Each CreateRestWorker call returns a new
 * GenericRestWorker that shares the one data provider given at construction and is tagged with the
 * requested priority.
 */
using UnityEngine;
using Interfaces.Handlers;
using Interfaces.RestWorkers;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;

namespace LANNOLIX.AssetBundleSystem
{
    public class AssetBundleObjectRestWorkerProvider : IRestWorkerProvider<AssetBundle>
    {
        readonly IDataProvider<AssetBundle> assetBundleDataProvider;

        public AssetBundleObjectRestWorkerProvider(IDataProvider<AssetBundle> assetBundleDataProvider)
        {
            this.assetBundleDataProvider = assetBundleDataProvider;
        }

        public IGenericRestWorker<AssetBundle> CreateRestWorker(int priority=0)
        {
            return new GenericRestWorker<AssetBundle>(assetBundleDataProvider)
            {
                priority = priority
            };
        }
    }
}

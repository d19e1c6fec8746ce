/*
 * Downloads one bundle as a worker that a RestHandler runs: the handler starts Run and steps it
 * once a frame until the request is done, the worker is cancelled or its Timeout passes. Each step
 * reports the download progress. On success the bundle is kept for GetAssetBundle and successful
 * is set, which the completion command can read through WasSuccessful.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using LANNOLIX.Commands;
using LANNOLIX.NetworkSystem;

namespace LANNOLIX.AssetBundleSystem
{
    /// <summary>
    /// Downloads one bundle from its bundlePath, with the given headers, reporting its progress.
    /// </summary>
    public class AssetBundleRestWorker : RestWorkerBase
    {
        public readonly AssetBundleObject bundleInfo;
        public readonly string bundleKey;

        readonly Dictionary<string, string> headers;
        readonly WorkerProgress progress;
        /// <summary>
        /// Stays null until a download succeeds, so GetAssetBundle gives null for a failed or
        /// stopped worker.
        /// </summary>
        AssetBundle assetBundle;

        public AssetBundleRestWorker(AssetBundleObject bundleInfo, string bundleKey, IParamCommand<RestWorkerBase> onComplete, IParamCommand<RestWorkerBase> onMonitorFull = null, Dictionary<string, string> headers = null, WorkerProgress progress = null)
            : base(onComplete, onMonitorFull)
        {
            this.bundleInfo = bundleInfo;
            this.bundleKey = bundleKey;
            this.headers = headers;
            this.progress = progress;
        }

        public AssetBundle GetAssetBundle()
        {
            return assetBundle;
        }

        protected override IEnumerator Run()
        {
            // When the handler stops stepping early, Step disposes this enumerator, which disposes
            // the request and so stops a download still under way.
            using (UnityWebRequest request = UnityWebRequestAssetBundle.GetAssetBundle(bundleInfo.bundlePath, bundleInfo.bundleHash, bundleInfo.bundleCRC))
            {
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                    {
                        request.SetRequestHeader(header.Key, header.Value);
                    }
                }
                // The same seconds that Step checks, so request and stepping share one limit; 0
                // leaves both without a limit.
                request.timeout = Timeout;
                UnityWebRequestAsyncOperation operation = request.SendWebRequest();
                while (!operation.isDone)
                {
                    progress?.Invoke(request.downloadProgress);
                    yield return null;
                }
                // Reported once more because the request can finish between two steps.
                progress?.Invoke(request.downloadProgress);

                if (request.result == UnityWebRequest.Result.Success)
                {
                    assetBundle = DownloadHandlerAssetBundle.GetContent(request);
                    successful = true;
                }
            }
        }
    }
}

/*
 * Holds the metadata for one downloadable AssetBundle, built from a manifest entry, plus the
 * loaded AssetBundle once a loader hands it over through SetAssetBundle. Callers register unload
 * listeners. Unload runs those listeners and clears them, resets keepAlive, then releases the
 * bundle. The loading flag, keepAlive and the rest worker are public fields that outside code
 * sets. The listing and detail methods only report assets after a bundle has been set.
 */
using UnityEngine;
using System;
using System.IO;
using System.Collections.Generic;
using LANNOLIX.NetworkSystem;
using LANNOLIX.Commands;

namespace LANNOLIX.AssetBundleSystem
{
    public class AssetBundleObject
    {
        public string bundlePath;
        public string bundleName;
        public Hash128 bundleHash;
        public uint bundleCRC;
        public uint bundleSize;
        public string bundleVariant;
        public bool isLoading;
        public bool keepAlive;
        public string[] bundleDependencies;

        AssetBundle assetBundle;

        public IRestWorker assetBundleRest;

        readonly List<IParamCommand<string>> _onUnloadListeners = new List<IParamCommand<string>>();

        public AssetBundleObject()
        {
        }

        /// <summary>
        /// The URL joins baseUrl, the entry's folder and its asset name with no separator added:
        /// folder "0.0/maps/" and name "forest" give baseUrl + "maps/forest". Replace removes every
        /// "0.0/" in the folder, not only a leading one.
        /// </summary>
        public AssetBundleObject(string baseUrl, AssetManifest.ManifestEntry asset)
        {
            string path = "";
            if (!string.IsNullOrEmpty(asset.s3Folder))
            {
                path = asset.s3Folder.Replace("0.0/", "");    //Need the resource bundleLocation to not have the version string
            }
            bundlePath = baseUrl+path+asset.assetName;

            bundleName = asset.assetName;
            bundleHash = Hash128.Parse(asset.hash);
            bundleCRC = asset.crc;
            bundleSize = asset.size;
            bundleVariant = asset.variant;
            // An entry without dependencies gets an empty array, so callers can read Length
            // without a null check.
            bundleDependencies = asset.dependencies ?? new string[0];
        }

        public void CancelRestCall()
        {
            assetBundleRest.Cancel();
        }

        public string GetAssetBundleURL()
        {
            return bundlePath;
        }

        public AssetBundle GetAssetBundle()
        {
            return assetBundle;
        }

        public void SetAssetBundle(AssetBundle newAssetBundle)
        {
            assetBundle = newAssetBundle;
        }

        public void AddUnloadListener( IParamCommand<string> onUnloadListener )
        {
            // A null listener skips the duplicate scan and is still appended; Unload later drops
            // such entries without calling them. Non-null listeners are compared by reference and
            // kept at most once.
            if (onUnloadListener != null)
            {
                foreach (var existing in _onUnloadListeners)
                {
                    if (existing == onUnloadListener)
                    {
                        return;
                    }
                }
            }
            _onUnloadListeners.Add( onUnloadListener );
        }

        public void RemoveUnloadListener( IParamCommand<string> onUnloadListener )
        {
            if(onUnloadListener != null)
            {
                // Scans from the end and removes only the first match, which is the only one
                // because AddUnloadListener refuses duplicates.
                for (var i = _onUnloadListeners.Count - 1; i >= 0; --i)
                {
                    if (_onUnloadListeners[i] == onUnloadListener)
                    {
                        _onUnloadListeners.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        public void Unload(bool forceRemove = true)
        {

            // Walks backwards so that removing the current entry does not shift the entries still
            // to be visited.
            for (int unloadListenerIndex = _onUnloadListeners.Count - 1; unloadListenerIndex >= 0; --unloadListenerIndex)
            {
                IParamCommand<string> onUnloadListener = _onUnloadListeners[unloadListenerIndex];
                if (onUnloadListener != null)
                {
                    onUnloadListener.Execute(bundleName);
                    // Removes the listener just executed, unless it already removed itself;
                    // duplicates are never added.
                    RemoveUnloadListener(onUnloadListener);
                }
                else
                {
                    _onUnloadListeners.RemoveAt(unloadListenerIndex);
                }
            }           
            // keepAlive is cleared even when no AssetBundle is set, so a later load starts without
            // the earlier keep-alive request.
            keepAlive = false;
            if (assetBundle == null)
            {
                return;
            }
            // Unity's AssetBundle.Unload(true) also destroys objects already loaded from the
            // bundle, while false leaves them alive. The reference is then dropped so the getters
            // report the bundle as not loaded.
            assetBundle.Unload(forceRemove);
            assetBundle = null;
        }

        public string GetAvailiableAssets()
        {
            if (assetBundle == null)
            {
                return null;
            }
            // Names come back one per line; null rather than an empty string means no bundle is
            // set.
            return String.Join("\n", GetAssetBundle().GetAllAssetNames());
        }

        public string[] GetAvailiableAssetsList()
        {
            if (assetBundle == null)
            {
                return null;
            }
            return GetAssetBundle().GetAllAssetNames();
        }

        public string GetBundleDetails()
        {
            string details = "";
            details += "Bundle Name:\n" + bundleName + "\n";
            details += "Bundle Path:\n" + bundlePath + "\n";
            // Size is shown in mebibytes as a float: 3145728 bytes prints as 3.
            details += "Bundle Size:" + (bundleSize / (1024f * 1024f)) + "\n";
            details += "Bundle CRC:" + bundleCRC + "\n";
            details += "Bundle isLoading:" + isLoading + "\n";
            details += "Bundle keepAlive:" + keepAlive + "\n";
            details += "Bundle bundleHash:" + bundleHash + "\n";
            details += "Availiable Assets:\n";
            if (assetBundle == null)
            {
                details += "Asset bundle is not loaded";
            }
            else
            {
                details += GetAvailiableAssets();
            }
            return details;
        }
    }
}

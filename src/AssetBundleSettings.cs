/*
 * Keeps the asset bundle system's settings as a ScriptableObject asset named AssetBundleSettings,
 * loaded from Resources on first access through the static instance property. Release groups are
 * built lazily: the getter uses _rgi if set, otherwise parses releaseGroupsJson, otherwise creates
 * one empty group.
 */
using UnityEngine;
using System.Linq;
using System;
using System.Collections.Generic;

namespace LANNOLIX.AssetBundleSystem
{
    [CreateAssetMenu(fileName = "AssetBundleSettings", menuName = "AssetBundleSettings", order = 2)]
    public class AssetBundleSettings : ScriptableObject
    {
        public enum LoadMethod
        {
            AssetBundlesOnly                , 
            AssetBundlesThenResources       ,
            ResourcesOnly                   ,
            ResourcesThenAssetBundles       ,            
        }

        [Serializable]
        public class ReleaseGroupInfo
        {
            public List<string> addedAssets = new List<string>();
            public UDateTime releaseDate;
        }
        [Serializable]
        class ReleaseGroupForSerialization
        {
            public string releaseDateUTC;
            public List<string> assetBundles;
        }
        [Serializable]
        class ReleaseGroupsSerializationWrapper
        {
            public List<ReleaseGroupForSerialization> releases;
        }

        protected static AssetBundleSettings _instance;

        /// <summary>
        /// Defaults to AssetBundlesThenResources.
        /// </summary>
        public LoadMethod loadMethod = LoadMethod.AssetBundlesThenResources;

        public string overrideManifestUrl = "";
        public AssetBundleLogLevel logLevel = AssetBundleLogLevel.Error;

        [Serializable]
        public class localBundleInfo
        {
            public string bundleID = "";
        }
        public List<localBundleInfo> localBundles = new List<localBundleInfo>();
        
        public TextAsset releaseGroupsJson;
        public List<ReleaseGroupInfo> _rgi;
        /// <summary>
        /// Built on first read and cached in _rgi, so later edits to releaseGroupsJson are not
        /// seen.
        /// </summary>
        public List<ReleaseGroupInfo> releaseGroups
        {
            get {
                if (_rgi == null) {
                    Debug.Log("Null RGI.  Will use the releaseGroupsJson text asset.");
                    if (releaseGroupsJson)
                    {
                        var releaseGroupResults = JsonUtility.FromJson<ReleaseGroupsSerializationWrapper>(releaseGroupsJson.text);
                        // Each JSON release becomes a group whose asset list is its assetBundles
                        // and whose date is DateTime.Parse of releaseDateUTC; a malformed date
                        // throws FormatException.
                        _rgi = releaseGroupResults.releases.Select(e => new ReleaseGroupInfo() { addedAssets = e.assetBundles, releaseDate = DateTime.Parse(e.releaseDateUTC) }).ToList();
                    }
                    else
                    {
                        Debug.Log("We don't have a releaseGroupsJson either!");
                        Debug.Log("Create a default release group info.");
                        _rgi = new List<ReleaseGroupInfo>();
                        // The fallback is a single group with no assets and a default release
                        // date.
                        _rgi.Add(new ReleaseGroupInfo());
                    }
                }

                return _rgi;
            }
        }
        
        public static AssetBundleSettings instance
        {
            get
            {
                if (!_instance)
                {
                    // Resources.Load looks for an asset named AssetBundleSettings in a Resources
                    // folder.
                    _instance = Resources.Load<AssetBundleSettings>("AssetBundleSettings");

                    if (!_instance)
                    {
                        // Without that asset, an instance with the field defaults is used and a
                        // warning is logged.
                        _instance = new AssetBundleSettings();
                        Debug.LogWarning("We did not have an AssetBundleSettings to instantiate!");
                    }
                }
                return _instance;
            }
        }
    }
}

/*
 * Describes a build's downloadable asset bundles and turns them into text. Each ManifestEntry
 * records one bundle's folder, name, CRC, hash, size and dependencies. ExportToString writes a
 * readable listing. ExportToConfig groups entries by release date into AssetReleaseGroup objects
 * and serializes them with JsonUtility, and the classes after AssetManifest only shape that JSON.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Runtime.Serialization;

namespace LANNOLIX.AssetBundleSystem
{
    [Serializable]
    public class AssetManifest : ScriptableObject
    {
        [Serializable]
        public class ManifestEntry
        {
            /// <summary>
            /// NonSerialized fields (filePath, variant, releaseDate) are left out of serialized
            /// output and keep their defaults after loading.
            /// </summary>
            [NonSerialized]
            public string filePath;
            public string s3Folder;
            public string assetName;
            public uint crc;
            public string hash;
            /// <summary>
            /// OptionalField lets data written without dependencies still deserialize. The field is
            /// then null, which AssetBundleObject turns into an empty array.
            /// </summary>
            [OptionalField]
            public string[] dependencies;
            [NonSerialized]
            public string variant;
            public uint size;
            [NonSerialized]
            public DateTime releaseDate = DateTime.MinValue;

            public ManifestEntry()
            {
            }

            /// <summary>
            /// s3Folder is left null and releaseDate stays MinValue, yet AssetReleaseGroup needs
            /// s3Folder set.
            /// </summary>
            public ManifestEntry(string assetName, uint crc, string hash, uint size, string[] dependencies, string variant = "", string filePath = "")
            {
                this.assetName = assetName;
                this.crc = crc;
                this.hash = hash;
                this.size = size;
                this.variant = variant;
                this.filePath = filePath;
                this.dependencies = dependencies;
            }
        }

        public string appVersion;
        public List<ManifestEntry> assetList;
        
        public string manifestName = "";

        public string creationDate = "";

        public string buildVersion = "0";

        [OptionalField]
        public string locale;

        public AssetManifest() { }

        public AssetManifest(string manifestName, string appVersion, string buildVersion)
        {
            this.manifestName = manifestName;
            this.buildVersion = buildVersion;
            this.appVersion = appVersion;
            assetList = new List<ManifestEntry>();
        }


        public string ExportToString()
        {
            string details = "";
            details += "buildVersion:" + buildVersion + "\n";
            details += "creationDate:" + creationDate + "\n";
            details += "appVersion:" + appVersion + "\n";
            details += "Assets Count:" + assetList.Count + "\n";
            details += "-------------------------------------\n";
            foreach (var asset in assetList)
            {
                // Size is shown in mebibytes: 1048576 bytes prints as 1 mb.
                details += "FileName:" + asset.s3Folder + asset.assetName + "{crc:" + asset.crc + "}{" + "hash:" + asset.hash + "}{" + "size:" + asset.size / (1024f * 1024f) + " mb}\n";
            }
            details += "-------------------------------------\n";
            return details;
        }

        /// <summary>
        /// Needs at least one entry, since assetList[0] throws on an empty list. A new group starts
        /// whenever an entry's date differs from the current group's, so only adjacent entries
        /// merge: dates D1, D1, D2, D1 give three groups of two, one and one assets.
        /// </summary>
        public string ExportToConfig()
        {
            var assetConfig = new AssetConfig();
            assetConfig.id = "assetmanifest_" + appVersion;
            assetConfig.type = "configdoc";
            
            // A group takes its key name, start date and folder from the entry that opens it;
            // later entries in that group keep their own names and hashes but share that folder.
            var currentReleaseGroup = new AssetReleaseGroup(appVersion, assetList[0]);
            
            assetConfig.values.Add(currentReleaseGroup);

            foreach (var asset in assetList)
            {
                if(asset.releaseDate != currentReleaseGroup.currentDate)
                {
                    currentReleaseGroup = new AssetReleaseGroup(appVersion, asset);

                    assetConfig.values.Add(currentReleaseGroup);
                }

                currentReleaseGroup.content.assets.Add(new ConfigAsset(asset.assetName, asset.hash, asset.dependencies));
            }

            // currentDate is NonSerialized, so it reaches the JSON only as its text form in
            // dates.from.
            return JsonUtility.ToJson(assetConfig);
        }
    }

    // These are the classes for serializing an AssetManifest as a remote config document.

    [Serializable]
    public class AssetConfig
    {
        public string id;
        public string type;
        public List<AssetReleaseGroup> values = new List<AssetReleaseGroup>();
    }

    [Serializable]
    public class AssetReleaseGroup
    {
        [NonSerialized]
        public DateTime currentDate;
        public string keyName;
        public AssetReleaseDateRange dates = new AssetReleaseDateRange();
        public AssetReleaseGroupContent content = new AssetReleaseGroupContent();

        public AssetReleaseGroup(string version, AssetManifest.ManifestEntry entry)
        {
            // Slashes are stripped from the folder: version 5 and folder "maps/forest/" give
            // "5_mapsforest".
            keyName = version + "_" + entry.s3Folder.Replace("/", "");
            currentDate = entry.releaseDate;
            // The "s" format writes yyyy-MM-ddTHH:mm:ss with no time zone.
            dates.from = entry.releaseDate.ToString("s");
            content.s3Folder = entry.s3Folder;
        }
    }

    [Serializable]
    public class AssetReleaseGroupContent
    {
        public string s3Folder;
        public List<ConfigAsset> assets = new List<ConfigAsset>();
    }

    // Config assets will deliberately not be Names so that they can not be human readable. 

    [Serializable]
    public class ConfigAsset
    {
        public string i1;   //Asset Name
        public string i2;   //Hash
        public string[] i3; //Dependencies (Optional)

        public ConfigAsset(string name, string hash, string[] dependencies) {
            i1 = name;
            i2 = hash;
            i3 = dependencies;
        }
    }

    [Serializable]
    public class AssetReleaseDateRange
    {
        public string from;
        /// <summary>
        /// Every group gets this fixed end value; only from is filled in per group.
        /// </summary>
        public string to = "2100-11-16T00:00:00z";
    }
}

/*
 * Tests for the settings singleton and the asset manifest. Settings load from an
 * AssetBundleSettings.json placed in a Resources folder beside the test binaries. The cached
 * instance is cleared through a subclass, both in Dispose and inside the test, so each read loads
 * afresh. Manifest tests build entries with the shared Entry, Manifest and WriteManifest helpers.
 * They check the text export, the config JSON grouped by release date, and reading a manifest back
 * out of a written bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using LANNOLIX.AssetBundleSystem;
using Xunit;
using static Tests.BundleFolder;

namespace Tests
{
    public class SettingsAndManifestTests : IDisposable
    {
        /// <summary>
        /// Folder the settings load from; Dispose deletes it so one test's settings file cannot
        /// reach another.
        /// </summary>
        static readonly string ResourcesPath = Path.Combine(AppContext.BaseDirectory, "Resources");
        const string ReleasesJson = "{\"releases\":[{\"releaseDateUTC\":\"2026-03-01T00:00:00\",\"assetBundles\":[\"base.bundle\",\"level.bundle\"]}]}";

        /// <summary>
        /// Reaching _instance through a subclass lets the tests drop the cached singleton.
        /// </summary>
        class SettingsReset : AssetBundleSettings
        {
            public static void Clear()
            {
                _instance = null;
            }
        }

        public void Dispose()
        {
            SettingsReset.Clear();
            if (Directory.Exists(ResourcesPath))
            {
                Directory.Delete(ResourcesPath, true);
            }
        }

        /// <summary>
        /// Dated entries use HashA, depend on base.bundle and sit in the 0.0/pack/ folder, which
        /// ExportToString prefixes to the file name and ExportToConfig reports as s3Folder.
        /// </summary>
        static AssetManifest.ManifestEntry Dated(string name, DateTime releaseDate)
        {
            AssetManifest.ManifestEntry entry = Entry(name, HashA, "base.bundle");
            entry.s3Folder = "0.0/pack/";
            entry.releaseDate = releaseDate;
            return entry;
        }

        [Fact]
        public void Instance_ComesFromResources_OrIsADefault()
        {
            SettingsReset.Clear();
            Directory.CreateDirectory(ResourcesPath);
            // JSON numbers map to enum values: loadMethod 2 reads as ResourcesOnly and logLevel 0
            // as Verbose.
            File.WriteAllText(Path.Combine(ResourcesPath, "AssetBundleSettings.json"), "{\"loadMethod\":2,\"overrideManifestUrl\":\"file:///m.bundle\",\"logLevel\":0,\"localBundles\":[{\"bundleID\":\"base.bundle\"}]}");
            AssetBundleSettings loaded = AssetBundleSettings.instance;

            Assert.Equal(AssetBundleSettings.LoadMethod.ResourcesOnly, loaded.loadMethod);
            Assert.Equal("file:///m.bundle", loaded.overrideManifestUrl);
            Assert.Equal(AssetBundleLogLevel.Verbose, loaded.logLevel);
            Assert.Equal("base.bundle", Assert.Single(loaded.localBundles).bundleID);
            // A second read returns the cached object rather than loading again.
            Assert.Same(loaded, AssetBundleSettings.instance);

            SettingsReset.Clear();
            Directory.Delete(ResourcesPath, true);
            // With no file and the cache cleared, a default instance is built, whose loadMethod is
            // AssetBundlesThenResources.
            Assert.Equal(AssetBundleSettings.LoadMethod.AssetBundlesThenResources, AssetBundleSettings.instance.loadMethod);
        }

        [Fact]
        public void ReleaseGroups_ReadTheJson_UnlessSet_OrAreOneEmptyGroup()
        {
            AssetBundleSettings.ReleaseGroupInfo group = Assert.Single(new AssetBundleSettings { releaseGroupsJson = new TextAsset(ReleasesJson) }.releaseGroups);
            Assert.Equal(new DateTime(2026, 3, 1), group.releaseDate.dateTime);
            Assert.Equal(new[] { "base.bundle", "level.bundle" }, group.addedAssets);

            List<AssetBundleSettings.ReleaseGroupInfo> set = new List<AssetBundleSettings.ReleaseGroupInfo>();
            // An already set _rgi list is returned as is, even when JSON is also present.
            Assert.Same(set, new AssetBundleSettings { releaseGroupsJson = new TextAsset(ReleasesJson), _rgi = set }.releaseGroups);
            // With neither JSON nor a set list, the result is one group with no assets.
            Assert.Empty(Assert.Single(new AssetBundleSettings().releaseGroups).addedAssets);
        }

        [Fact]
        public void ExportToString_ListsEveryEntry()
        {
            // The entries carry crc 12 and 1048576 bytes (as the last test reads back), printed as
            // "1 mb"; only the entry with an s3Folder gets it prefixed to its FileName.
            string text = Manifest(Dated("base.bundle", DateTime.MinValue), Entry("solo.bundle", HashB)).ExportToString();

            Assert.Contains("buildVersion:7\n", text);
            Assert.Contains("Assets Count:2\n", text);
            Assert.Contains("FileName:0.0/pack/base.bundle{crc:12}{hash:" + HashA + "}{size:1 mb}\n", text);
            Assert.Contains("FileName:solo.bundle{crc:12}{hash:" + HashB + "}{size:1 mb}\n", text);
        }

        [Fact]
        public void ExportToConfig_MakesOneValuePerRunOfTheSameReleaseDate()
        {
            DateTime march = new DateTime(2026, 3, 1), april = new DateTime(2026, 4, 1);
            // a and b share one release date and c has a later one, so the export yields two
            // values: each run of equal dates becomes one value.
            JsonElement config = JsonDocument.Parse(Manifest(Dated("a.bundle", march), Dated("b.bundle", march), Dated("c.bundle", april)).ExportToConfig()).RootElement;

            Assert.Equal("assetmanifest_1.0", config.GetProperty("id").GetString());
            Assert.Equal("configdoc", config.GetProperty("type").GetString());
            JsonElement[] values = config.GetProperty("values").EnumerateArray().ToArray();
            Assert.Equal(2, values.Length);
            // The key carries the folder 0.0/pack/ with its slashes dropped.
            Assert.Equal("1.0_0.0pack", values[0].GetProperty("keyName").GetString());
            Assert.Equal("2026-03-01T00:00:00", values[0].GetProperty("dates").GetProperty("from").GetString());
            // The end of the range does not come from any entry's date.
            Assert.Equal("2100-11-16T00:00:00z", values[0].GetProperty("dates").GetProperty("to").GetString());
            Assert.Equal("0.0/pack/", values[0].GetProperty("content").GetProperty("s3Folder").GetString());
            JsonElement[] assets = values[0].GetProperty("content").GetProperty("assets").EnumerateArray().ToArray();
            // Assets are written with short keys: i1 the name, i2 the hash and i3 the dependency
            // list.
            Assert.Equal(new[] { "a.bundle", "b.bundle" }, assets.Select(asset => asset.GetProperty("i1").GetString()));
            Assert.Equal(HashA, assets[0].GetProperty("i2").GetString());
            Assert.Equal("base.bundle", assets[0].GetProperty("i3")[0].GetString());
            Assert.Equal("2026-04-01T00:00:00", values[1].GetProperty("dates").GetProperty("from").GetString());
        }

        [Fact]
        public void Manifest_WrittenIntoABundle_ReadsBackWithItsEntries()
        {
            using BundleFolder folder = new BundleFolder();
            WriteManifest(folder.File("manifest.bundle"), "manifest", Entry("base.bundle", HashA), Entry("level.bundle", HashB, "base.bundle"));
            // The manifest is stored in the bundle under the asset name given to WriteManifest and
            // loads back as an AssetManifest.
            AssetManifest manifest = AssetBundle.LoadFromFile(folder.File("manifest.bundle")).LoadAsset<AssetManifest>("manifest");

            Assert.Equal("7", manifest.buildVersion);
            AssetManifest.ManifestEntry level = manifest.assetList[1];
            // The tuple compares name, hash, crc and size in one assertion; 1048576 bytes is 1 MB.
            Assert.Equal(("level.bundle", HashB, 12u, 1048576u), (level.assetName, level.hash, level.crc, level.size));
            Assert.Equal(new[] { "base.bundle" }, level.dependencies);
        }
    }
}

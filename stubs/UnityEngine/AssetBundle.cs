// Stands in for the Unity engine: asset bundles, Resources and their load operations. A bundle is a
// zip archive whose entries are its assets; there are no sub-assets.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace UnityEngine
{
    public class AsyncOperation
    {
        volatile bool done;
        Action<AsyncOperation> onCompleted;

        public bool isDone => done;

        /// <summary>
        /// A handler added after the operation is done runs at once, as in the engine.
        /// </summary>
        public event Action<AsyncOperation> completed
        {
            add
            {
                lock (this)
                {
                    if (!done)
                    {
                        onCompleted += value;
                        return;
                    }
                }
                value(this);
            }
            remove
            {
                lock (this)
                {
                    onCompleted -= value;
                }
            }
        }

        internal void SetDone()
        {
            Action<AsyncOperation> handlers;
            lock (this)
            {
                done = true;
                handlers = onCompleted;
                onCompleted = null;
            }
            handlers?.Invoke(this);
        }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets.FirstOrDefault();
        public Object[] allAssets { get; internal set; }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundle : Object
    {
        Dictionary<string, byte[]> entries = new Dictionary<string, byte[]>();

        internal AssetBundle(byte[] data)
        {
            using (ZipArchive archive = new ZipArchive(new MemoryStream(data), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries.Where(e => !e.FullName.EndsWith("/")))
                {
                    using (MemoryStream content = new MemoryStream())
                    {
                        entry.Open().CopyTo(content);
                        entries[entry.FullName] = content.ToArray();
                    }
                }
            }
        }

        public static AssetBundle LoadFromFile(string path)
        {
            return File.Exists(path) ? new AssetBundle(File.ReadAllBytes(path)) : null;
        }

        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            // Loads synchronously and hands back a request that is already done, whereas Unity
            // loads the bundle in the background and completes the request on a later frame.
            AssetBundleCreateRequest request = new AssetBundleCreateRequest { assetBundle = LoadFromFile(path) };
            request.SetDone();
            return request;
        }

        public string[] GetAllAssetNames()
        {
            return entries.Keys.ToArray();
        }

        public bool Contains(string name)
        {
            return Find(name) != null;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return LoadAsset(name, typeof(T)) as T;
        }

        public Object LoadAsset(string name, Type type)
        {
            string entry = Find(name);
            return entry == null ? null : AssetReader.Read(type, entries[entry]);
        }

        public T[] LoadAssetWithSubAssets<T>(string name) where T : Object
        {
            T asset = LoadAsset<T>(name);
            return asset == null ? new T[0] : new[] { asset };
        }

        public T[] LoadAllAssets<T>() where T : Object
        {
            return entries.Values.Select(data => AssetReader.Read(typeof(T), data)).OfType<T>().ToArray();
        }

        public AssetBundleRequest LoadAssetAsync(string name)
        {
            return LoadAssetAsync<Object>(name);
        }

        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object
        {
            // The asset is read at once and the request is done before it is returned; in Unity
            // the load finishes on a later frame.
            return Done(LoadAssetWithSubAssets<T>(name));
        }

        public AssetBundleRequest LoadAssetWithSubAssetsAsync<T>(string name) where T : Object
        {
            return Done(LoadAssetWithSubAssets<T>(name));
        }

        /// <summary>
        /// Frees the bundle. Assets already loaded from it stay as they are.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            // The flag is ignored; in Unity, true also destroys the assets already loaded from the
            // bundle.
            entries = new Dictionary<string, byte[]>();
            destroyed = true;
        }

        static AssetBundleRequest Done(Object[] assets)
        {
            AssetBundleRequest request = new AssetBundleRequest { allAssets = assets };
            request.SetDone();
            return request;
        }

        /// <summary>
        /// An asset name matches an entry by full name or by name without extension, ignoring case.
        /// </summary>
        string Find(string name)
        {
            return entries.Keys.FirstOrDefault(entry => AssetReader.Matches(entry, name));
        }
    }

    /// <summary>
    /// Assets are files under a Resources folder beside the running program.
    /// </summary>
    public static class Resources
    {
        static string Root => Path.Combine(AppContext.BaseDirectory, "Resources");

        public static Object Load(string path)
        {
            return Load<Object>(path);
        }

        public static T Load<T>(string path) where T : Object
        {
            return LoadAll<T>(path).FirstOrDefault();
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            return LoadAll(path, typeof(T)).OfType<T>().ToArray();
        }

        /// <summary>
        /// A path naming a folder gives every asset in it; one naming a file gives that asset.
        /// </summary>
        public static Object[] LoadAll(string path, Type systemTypeInstance)
        {
            if (!Directory.Exists(Root))
            {
                return new Object[0];
            }
            string folder = Path.Combine(Root, path);
            IEnumerable<string> files = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                : Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Where(file => AssetReader.Matches(Path.GetRelativePath(Root, file), path, true));
            return files.Select(file => AssetReader.Read(systemTypeInstance, File.ReadAllBytes(file))).Where(asset => asset != null).ToArray();
        }
    }

    static class AssetReader
    {
        internal static bool Matches(string entry, string name, bool withoutExtensionOnly = false)
        {
            entry = entry.Replace('\\', '/');
            string withoutExtension = Path.ChangeExtension(entry, null);
            return string.Equals(withoutExtension, name, StringComparison.OrdinalIgnoreCase)
                || !withoutExtensionOnly && string.Equals(entry, name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An untyped or TextAsset read gives a TextAsset; a ScriptableObject type reads the entry
        /// as that type's JSON. Anything else is not an asset of that type.
        /// </summary>
        internal static Object Read(Type type, byte[] data)
        {
            if (type == typeof(Object) || type == typeof(TextAsset))
            {
                return new TextAsset(data);
            }
            if (!typeof(ScriptableObject).IsAssignableFrom(type))
            {
                // Types other than TextAsset and ScriptableObject, such as textures or prefabs,
                // give null here, whereas Unity loads them.
                return null;
            }
            try
            {
                return (Object)JsonUtility.FromJson(System.Text.Encoding.UTF8.GetString(data), type);
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }
        }
    }
}

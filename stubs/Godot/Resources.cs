// A plain stand-in for the Godot engine: ResourceLoader (scenes as PackedScene, art through the visual
// classes' placeholders), PackedScene and GD (load, printing).
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot
{
    public static class ResourceLoader
    {
        public enum CacheMode : long
        {
            Ignore = 0,
            Reuse = 1,
            Replace = 2,
            IgnoreDeep = 3,
            ReplaceDeep = 4,
        }

        private static readonly Dictionary<string, Resource> _cache = new Dictionary<string, Resource>();

        public static bool Exists(string path, string typeHint = "")
        {
            string file = StandIn.Globalize(path);
            return File.Exists(file) || File.Exists(file + ".import") || File.Exists(file + ".remap");
        }

        /// <summary>
        /// No file is parsed in this stub. A scene path asked for as a PackedScene gives an empty
        /// one, and other types come from StandInResources.Placeholder, whereas Godot reads the
        /// resource itself.
        /// </summary>
        public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class
        {
            if (string.IsNullOrEmpty(path))
                return null;
            Resource resource;
            lock (_cache)
            {
                if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep
                    && cacheMode != CacheMode.Replace && cacheMode != CacheMode.ReplaceDeep
                    && _cache.TryGetValue(path, out resource) && resource is T cached)
                    return cached;
            }
            if (typeof(T).IsAssignableFrom(typeof(PackedScene)) && (path.EndsWith(".tscn") || path.EndsWith(".scn")))
            {
                // Scenes are not written: the script class asked for is made in their place.
                resource = new PackedScene { ResourcePath = path };
            }
            else
            {
                resource = StandInResources.Placeholder(path, typeof(T));
                if (resource == null)
                {
                    Console.Error.WriteLine($"ERROR: Cannot open file '{path}'.");
                    Console.Error.WriteLine($"ERROR: Failed loading resource: {path}.");
                    return null;
                }
                if (string.IsNullOrEmpty(resource.ResourcePath))
                    resource.ResourcePath = path;
            }
            if (cacheMode != CacheMode.Ignore && cacheMode != CacheMode.IgnoreDeep)
            {
                lock (_cache)
                    _cache[path] = resource;
            }
            return resource as T;
        }
    }

    public partial class PackedScene : Resource
    {
        public new class MethodName : Resource.MethodName
        {
        }

        public new class SignalName : Resource.SignalName
        {
        }

        public enum GenEditState : long
        {
            Disabled = 0,
            Instance = 1,
            Main = 2,
            MainInherited = 3,
        }

        /// <summary>
        /// Makes a T (the scene's root script class), named after the scene file. Its authored children
        /// are made when the script first asks for them by name (Node.GetNode).
        /// </summary>
        public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class
        {
            if (!typeof(Node).IsAssignableFrom(typeof(T)) || typeof(T).IsAbstract)
                throw new InvalidCastException($"The scene {ResourcePath} can't be made as a {typeof(T).Name}.");
            // The T asked for becomes the root whatever the scene file holds; Godot builds the
            // saved root and throws only when it is not a T.
            var node = (Node)Activator.CreateInstance(typeof(T));
            node.Name = Path.GetFileNameWithoutExtension(ResourcePath);
            node.StandInFromScene = true;
            return (T)(object)node;
        }
    }

    public static class GD
    {
        public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);

        public static void Print(string what) => Console.Out.WriteLine(what);

        public static void Print(params object[] what) => Console.Out.WriteLine(string.Concat(Stringify(what)));

        public static void PrintErr(string what) => Console.Error.WriteLine(what);

        public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);

        public static void PushError(params object[] what) => PushError(string.Concat(Stringify(what)));

        public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);

        public static void PushWarning(params object[] what) => PushWarning(string.Concat(Stringify(what)));

        private static IEnumerable<string> Stringify(object[] what)
        {
            foreach (object o in what ?? Array.Empty<object>())
                yield return o is null ? "<null>" : Variant.FromObject(o).ToString();
        }
    }
}

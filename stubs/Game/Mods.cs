// Stand-in for the game's mod loading, version, save folder and asset lookup, written from the mod's callers.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public partial interface IModApi
{
    void InitMod(Mod _modInstance);
}

public partial class Mod
{
    public string Path { get; set; }
    public string Name { get; set; }
}

public static partial class ModManager
{
    private static readonly List<Mod> loaded = new List<Mod>();

    public static List<Mod> GetLoadedMods() { return loaded; }

    public static void Add(Mod _mod) { loaded.Add(_mod); }
}

public sealed class VersionInformation
{
    public readonly string LongString;

    public VersionInformation(string _longString) { LongString = _longString; }
}

public static partial class Constants
{
    public static VersionInformation cVersionInformation = new VersionInformation("Stand-in 1.0 (b1)");
}

// The game's own shared assets (the stand-in's are blank, named after their path) and the mods' ("#@modfolder:").
public static partial class DataLoader
{
    private static readonly Dictionary<string, UnityEngine.Object> assets = new Dictionary<string, UnityEngine.Object>();

    public static T LoadAsset<T>(string _uri, bool _ignoreDlcEntitlements = false) where T : UnityEngine.Object
    {
        if (!assets.TryGetValue(_uri, out UnityEngine.Object asset))
        {
            string name = System.IO.Path.GetFileNameWithoutExtension(_uri.Substring(_uri.LastIndexOf('?') + 1));
            if (_uri.StartsWith("#@modfolder:", StringComparison.Ordinal))
            {
                // A mod's own asset, from the first loaded mod whose bundle holds it.
                foreach (Mod mod in ModManager.GetLoadedMods()) asset = asset ?? ModAssets.Load<T>(_uri, mod.Path);
            }
            else if (typeof(T) == typeof(GameObject))
            {
                asset = new GameObject(name, true);
            }
            else
            {
                asset = new Texture2D { name = name };
            }
            assets[_uri] = asset;
        }
        return asset as T;
    }
}

public static partial class GameIO
{
    // The save folder: a folder under the run's working directory.
    public static string SaveDir = System.IO.Path.Combine("Saves", "World");

    public static string GetSaveGameDir()
    {
        Directory.CreateDirectory(SaveDir);
        return SaveDir;
    }
}

// Resolves the game's asset paths ("#@modfolder:Resources/X.unity3d?Asset") to placeholder bundles.
public static class ModAssets
{
    // Where the stand-in's own data (Config and Resources of the game itself) lies.
    public static string StandInFolder = System.IO.Path.Combine(AppContext.BaseDirectory, "GameData");
    private static readonly Dictionary<string, AssetBundle> bundles = new Dictionary<string, AssetBundle>();

    public static T Load<T>(string _path, string _modFolder) where T : UnityEngine.Object
    {
        if (string.IsNullOrEmpty(_path)) return null;
        int query = _path.IndexOf('?');
        string file = query < 0 ? _path : _path.Substring(0, query);
        string asset = query < 0 ? System.IO.Path.GetFileNameWithoutExtension(file) : _path.Substring(query + 1);
        if (file.StartsWith("#@modfolder:", StringComparison.Ordinal)) file = file.Substring(12);
        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(_modFolder ?? StandInFolder, file));
        if (!bundles.TryGetValue(full, out AssetBundle bundle))
        {
            bundle = AssetBundle.LoadFromFile(full);
            bundles[full] = bundle;
        }
        return bundle == null ? null : bundle.LoadAsset<T>(asset);
    }

    public static GameObject LoadPrefab(string _path, string _modFolder) { return Load<GameObject>(_path, _modFolder); }
}

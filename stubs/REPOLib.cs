// A small working replacement for REPOLib (REPOLib, REPOLib.Modules): it loads the level bundles in the plug-in
// folder, keeps the levels and network prefabs registered, and holds the generic valuables preset.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace REPOLib
{
    public static class BundleLoader
    {
        public static event Action OnAllBundlesLoaded;

        // Loads every *.repobundle under the plug-in folder that is not loaded yet, registers its levels, then
        // raises OnAllBundlesLoaded.
        public static void LoadAllBundles()
        {
            foreach (var path in Directory.GetFiles(Paths.PluginPath, "*.repobundle", SearchOption.AllDirectories))
            {
                var bundle = AssetBundle.LoadFromFile(path);
                if (bundle == null)
                {
                    continue;
                }

                foreach (var level in bundle.LoadAllAssets<Level>())
                {
                    Modules.Levels.RegisterLevel(level);
                }
            }

            OnAllBundlesLoaded?.Invoke();
        }
    }
}

namespace REPOLib.Modules
{
    public static class Levels
    {
        private static readonly List<Level> Registered = new List<Level>();

        public static IReadOnlyList<Level> AllLevels => Registered;

        // Keeps the level and, when a run exists, registers it with the game.
        public static void RegisterLevel(Level level)
        {
            Registered.Add(level);
            if (RunManager.instance != null)
            {
                RegisterLevelWithGame(level);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterLevelWithGame(Level level)
        {
            if (!RunManager.instance.levels.Contains(level))
            {
                RunManager.instance.levels.Add(level);
            }
        }
    }

    public static class NetworkPrefabs
    {
        private static readonly Dictionary<string, PrefabRef> Registered = new Dictionary<string, PrefabRef>();

        // Null for a null prefab, an empty id, or an id that another live prefab holds.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (prefab == null || string.IsNullOrEmpty(prefabId))
            {
                return null;
            }

            if (Registered.TryGetValue(prefabId, out var taken) && taken.Prefab != null)
            {
                return taken.Prefab == prefab ? taken : null;
            }

            return Registered[prefabId] = new PrefabRef { Id = prefabId, Prefab = prefab };
        }
    }

    public static class ValuablePresets
    {
        // Null until the game gives one.
        public static LevelValuables GenericValuablePreset { get; set; }
    }
}

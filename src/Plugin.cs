/*
 * A BepInEx plugin that finds a level whose name or narrative name contains "sisyphus" and gets a
 * start-room prefab for it from memory or its asset bundle. It registers that prefab as a network
 * prefab through REPOLib and makes it the level's only start room, after emptying every module
 * list. Repair state lives on the single plugin instance, and attempts retry once per frame until
 * one succeeds. Harmony patches retry before start-room generation, fill empty presets, add hidden
 * placeholders to extraction points and skip navmesh checks for this level's start-room points.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EmpressSisyphusFix
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class EmpressSisyphusFixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, so every patch in this assembly is applied under
        /// this id.
        /// </summary>
        internal const string PluginGuid = "empress.repo.empresssisyphusfix";
        internal const string PluginName = "EmpressSisyphusFix";
        internal const string PluginVersion = "1.0.6";

        /// <summary>
        /// Only searched for on disk, recursively under the plugin folder, when no loaded bundle
        /// already holds the level asset.
        /// </summary>
        private const string EmpressSisyphusBundleFileName = "SisyphusStaircaseLevel.repobundle";
        /// <summary>
        /// Compared case-insensitively against bundle asset names, and used as the last bundle
        /// source for start-room sub-assets.
        /// </summary>
        private const string EmpressSisyphusBundleAssetName = "assets/repo mods/levels/sisyphus/level - sisyphus.asset";
        private const string EmpressSisyphusLevelName = "Level - Sisyphus";
        /// <summary>
        /// Doubles as an exact level name and as the substring that the start-room matcher falls
        /// back to.
        /// </summary>
        private const string EmpressSisyphusResourcePath = "Sisyphus";
        /// <summary>
        /// Exact names checked first and case-insensitively before any substring test in
        /// EmpressLooksLikeSisyphusStartRoom.
        /// </summary>
        private static readonly string[] EmpressSisyphusStartRoomNames =
        {
            "Start Room - Sisyphus - Sisyphus",
            "Start Room - Sisyphus",
            "Sisyphus"
        };

        private readonly Harmony _empressHarmony = new Harmony(PluginGuid);

        /// <summary>
        /// Cached once found or loaded so later attempts skip the bundle scan; Unity's null check
        /// makes an unloaded bundle look missing and triggers a new search.
        /// </summary>
        private AssetBundle _empressSisyphusBundle;
        /// <summary>
        /// Set only after the start-room prefab has been registered and installed; once true, every
        /// later repair call returns immediately.
        /// </summary>
        private bool _empressRepairApplied;
        /// <summary>
        /// Stops the bundle-loaded event from starting a second retry coroutine while one runs; the
        /// coroutine started in Awake does not set it.
        /// </summary>
        private bool _empressRepairQueued;
        /// <summary>
        /// This flag and the next one make each failure warning log once, and are cleared when that
        /// step later succeeds so a new failure logs again.
        /// </summary>
        private bool _empressLoggedMissingBundle;
        private bool _empressLoggedMissingStartRoom;

        /// <summary>
        /// Read by the start-room generation patch; the static helpers used by the other patches do
        /// not need it.
        /// </summary>
        internal static EmpressSisyphusFixPlugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // DontUnloadUnusedAsset keeps this object from being freed by
            // Resources.UnloadUnusedAssets, and the other flags hide it in the editor views.
            gameObject.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontUnloadUnusedAsset;
            REPOLib.BundleLoader.OnAllBundlesLoaded += EmpressHandleBundlesLoaded;
            _empressHarmony.PatchAll();

            // When the run manager already exists at load time, a repair is started at once
            // instead of waiting for the bundles-loaded event.
            if (RunManager.instance != null)
            {
                StartCoroutine(EmpressRepairWhenReady());
            }
        }

        private void EmpressHandleBundlesLoaded()
        {
            if (_empressRepairQueued || _empressRepairApplied)
            {
                return;
            }

            _empressRepairQueued = true;
            StartCoroutine(EmpressRepairWhenReady());
        }

        private IEnumerator EmpressRepairWhenReady()
        {
            // Waits one frame before the first attempt so objects created in the same frame as the
            // trigger can be found.
            yield return null;

            // At most 120 attempts, one per frame; with no candidates passed, each attempt
            // searches REPOLib's AllLevels. If all fail, the queued flag is still cleared so a
            // later bundles-loaded event can start over.
            for (var empressAttempt = 0; empressAttempt < 120 && !_empressRepairApplied; empressAttempt++)
            {
                if (EmpressTryRepairLevel())
                {
                    break;
                }

                yield return null;
            }

            _empressRepairQueued = false;
        }

        internal bool EmpressTryRepairCurrentLevel()
        {
            // Only the run's current level is tried first; with no run manager an empty array is
            // passed, and a null current level is skipped, so both fall back to AllLevels.
            return EmpressTryRepairLevel(RunManager.instance != null ? new[] { RunManager.instance.levelCurrent } : Array.Empty<Level>());
        }

        private bool EmpressTryRepairLevel(IEnumerable<Level> candidates = null)
        {
            if (_empressRepairApplied)
            {
                return true;
            }

            // Candidates are checked before all REPOLib levels, so the current level wins when it
            // matches.
            var empressLevel = EmpressFindLevel(candidates) ?? EmpressFindLevel(REPOLib.Modules.Levels.AllLevels);
            if (empressLevel == null)
            {
                return false;
            }

            var empressBundle = EmpressGetSisyphusBundle();
            if (empressBundle == null)
            {
                if (!_empressLoggedMissingBundle)
                {
                    _empressLoggedMissingBundle = true;
                    Logger.LogWarning("EmpressSisyphusFix could not locate the Sisyphus bundle.");
                }

                return false;
            }

            _empressLoggedMissingBundle = false;

            var empressStartRoom = EmpressFindStartRoomPrefab(empressBundle, empressLevel);
            if (empressStartRoom == null)
            {
                if (!_empressLoggedMissingStartRoom)
                {
                    _empressLoggedMissingStartRoom = true;
                    Logger.LogError("EmpressSisyphusFix could not find the Sisyphus start room prefab.");
                }

                return false;
            }

            _empressLoggedMissingStartRoom = false;

            // Flags the bundle, level and prefab so they survive unused-asset cleanup across scene
            // loads, and so the registered prefab stays usable later.
            EmpressApplyHideFlags(empressBundle);
            EmpressApplyHideFlags(empressLevel);
            EmpressApplyHideFlags(empressStartRoom);

            // For example, level "Level - Sisyphus" with prefab "Start Room - Sisyphus" gives
            // "Level/Level - Sisyphus/StartRoom/Start Room - Sisyphus".
            var empressPrefabId = EmpressBuildStartRoomPrefabId(empressLevel, empressStartRoom);
            var empressPrefabRef = REPOLib.Modules.NetworkPrefabs.RegisterNetworkPrefab(empressPrefabId, empressStartRoom);

            // A null reference leaves the applied flag unset, so the retry loop or the next
            // generation prefix tries again.
            if (empressPrefabRef == null)
            {
                Logger.LogError("EmpressSisyphusFix failed to register the Sisyphus start room prefab.");
                return false;
            }

            // Must come before the Clear below, because it creates StartRooms when null; it also
            // empties all twelve module lists.
            EmpressPrepareLevel(empressLevel);
            empressLevel.StartRooms.Clear();
            empressLevel.StartRooms.Add(empressPrefabRef);

            _empressRepairApplied = true;
            Logger.LogInfo($"EmpressSisyphusFix repaired {empressLevel.name} with prefab {empressPrefabId}.");
            return true;
        }

        /// <summary>
        /// The first match in enumeration order wins, using the same four tests as
        /// EmpressIsSisyphusLevel; for example a level with NarrativeName "The SISYPHUS climb"
        /// matches whatever its name is.
        /// </summary>
        private static Level EmpressFindLevel(IEnumerable<Level> candidates)
        {
            if (candidates == null)
            {
                return null;
            }

            foreach (var empressCandidate in candidates)
            {
                if (empressCandidate == null)
                {
                    continue;
                }

                var empressMatchesName = string.Equals(empressCandidate.name, EmpressSisyphusLevelName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(empressCandidate.name, EmpressSisyphusResourcePath, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(empressCandidate.NarrativeName) && empressCandidate.NarrativeName.IndexOf("sisyphus", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrWhiteSpace(empressCandidate.name) && empressCandidate.name.IndexOf("sisyphus", StringComparison.OrdinalIgnoreCase) >= 0);

                if (empressMatchesName)
                {
                    return empressCandidate;
                }
            }

            return null;
        }

        private AssetBundle EmpressGetSisyphusBundle()
        {
            if (_empressSisyphusBundle != null)
            {
                return _empressSisyphusBundle;
            }

            // Scans loaded bundles for one holding the level asset, so a bundle REPOLib already
            // loaded is reused rather than loaded a second time.
            foreach (var empressLoadedBundle in AssetBundle.GetAllLoadedAssetBundles())
            {
                if (empressLoadedBundle.GetAllAssetNames().Any(assetName => string.Equals(assetName, EmpressSisyphusBundleAssetName, StringComparison.OrdinalIgnoreCase)))
                {
                    _empressSisyphusBundle = empressLoadedBundle;
                    return _empressSisyphusBundle;
                }
            }

            // Takes the first file found under the plugin tree; if LoadFromFile returns null, the
            // cache stays empty and the next attempt searches again.
            var empressBundlePath = Directory.GetFiles(Paths.PluginPath, EmpressSisyphusBundleFileName, SearchOption.AllDirectories).FirstOrDefault();
            if (string.IsNullOrWhiteSpace(empressBundlePath))
            {
                return null;
            }

            _empressSisyphusBundle = AssetBundle.LoadFromFile(empressBundlePath);
            return _empressSisyphusBundle;
        }

        private static GameObject EmpressFindStartRoomPrefab(AssetBundle bundle, Level level)
        {
            // Non-scene objects (prefabs and loaded assets) are tried first, then the bundle's
            // contents, and only then live scene instances.
            return EmpressFindStartRoomFromMemory(level)
                ?? EmpressFindStartRoomFromBundle(bundle, level)
                ?? EmpressFindStartRoomFromMemory(level, allowSceneObjects: true);
        }

        private static GameObject EmpressFindStartRoomFromBundle(AssetBundle bundle, Level level)
        {
            // Three passes, each stopping at the first match: StartRoom components, then any
            // GameObject, then the sub-assets stored with the level asset.
            foreach (var empressStartRoom in bundle.LoadAllAssets<StartRoom>())
            {
                if (empressStartRoom != null && EmpressLooksLikeSisyphusStartRoom(empressStartRoom.gameObject, level))
                {
                    return empressStartRoom.gameObject;
                }
            }

            foreach (var empressGameObject in bundle.LoadAllAssets<GameObject>())
            {
                if (empressGameObject != null && EmpressLooksLikeSisyphusStartRoom(empressGameObject, level))
                {
                    return empressGameObject;
                }
            }

            var empressSubAssets = bundle.LoadAssetWithSubAssets<UnityEngine.Object>(EmpressSisyphusBundleAssetName);
            foreach (var empressSubAsset in empressSubAssets)
            {
                if (empressSubAsset is GameObject empressGameObject && EmpressLooksLikeSisyphusStartRoom(empressGameObject, level))
                {
                    return empressGameObject;
                }

                if (empressSubAsset is StartRoom empressStartRoom && EmpressLooksLikeSisyphusStartRoom(empressStartRoom.gameObject, level))
                {
                    return empressStartRoom.gameObject;
                }
            }

            return null;
        }

        /// <summary>
        /// FindObjectsOfTypeAll also returns objects outside any scene; those have an invalid
        /// scene, so without allowSceneObjects only prefab-like objects are checked.
        /// </summary>
        private static GameObject EmpressFindStartRoomFromMemory(Level level, bool allowSceneObjects = false)
        {
            foreach (var empressStartRoom in Resources.FindObjectsOfTypeAll<StartRoom>())
            {
                if (empressStartRoom == null)
                {
                    continue;
                }

                var empressGameObject = empressStartRoom.gameObject;
                if (!allowSceneObjects && empressGameObject.scene.IsValid())
                {
                    continue;
                }

                if (EmpressLooksLikeSisyphusStartRoom(empressGameObject, level))
                {
                    return empressGameObject;
                }
            }

            // Second pass reaches objects found through Module, but still requires a StartRoom on
            // the same GameObject.
            foreach (var empressModule in Resources.FindObjectsOfTypeAll<Module>())
            {
                if (empressModule == null)
                {
                    continue;
                }

                var empressGameObject = empressModule.gameObject;
                if (!allowSceneObjects && empressGameObject.scene.IsValid())
                {
                    continue;
                }

                if (empressGameObject.GetComponent<StartRoom>() != null && EmpressLooksLikeSisyphusStartRoom(empressGameObject, level))
                {
                    return empressGameObject;
                }
            }

            // Broadest pass, over every GameObject; the matcher still rejects objects without a
            // StartRoom or Module.
            foreach (var empressGameObject in Resources.FindObjectsOfTypeAll<GameObject>())
            {
                if (empressGameObject == null)
                {
                    continue;
                }

                if (!allowSceneObjects && empressGameObject.scene.IsValid())
                {
                    continue;
                }

                if (EmpressLooksLikeSisyphusStartRoom(empressGameObject, level))
                {
                    return empressGameObject;
                }
            }

            return null;
        }

        private static bool EmpressLooksLikeSisyphusStartRoom(GameObject gameObject, Level level)
        {
            if (gameObject == null)
            {
                return false;
            }

            // Any object lacking both components is rejected before any name test, so name matches
            // alone never qualify.
            var empressHasModule = gameObject.GetComponent<StartRoom>() != null || gameObject.GetComponent<Module>() != null;
            if (!empressHasModule)
            {
                return false;
            }

            var empressName = gameObject.name ?? string.Empty;
            if (EmpressSisyphusStartRoomNames.Any(candidate => string.Equals(empressName, candidate, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }

            // The level must be non-null here. For level "Level - Sisyphus" and object "Start Room
            // - Sisyphus" this test fails, but the last check finds "Sisyphus" and returns true.
            if (empressName.IndexOf(level.name ?? EmpressSisyphusResourcePath, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            return empressName.IndexOf(EmpressSisyphusResourcePath, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string EmpressBuildStartRoomPrefabId(Level level, GameObject startRoom)
        {
            return $"Level/{level.name}/StartRoom/{startRoom.name}";
        }

        /// <summary>
        /// Creates any null list and empties the twelve module lists, leaving the StartRooms entry
        /// set by the caller as the level's only prefab reference.
        /// </summary>
        private static void EmpressPrepareLevel(Level level)
        {
            level.StartRooms ??= new List<PrefabRef>();
            level.ModulesNormal1 ??= new List<PrefabRef>();
            level.ModulesPassage1 ??= new List<PrefabRef>();
            level.ModulesDeadEnd1 ??= new List<PrefabRef>();
            level.ModulesExtraction1 ??= new List<PrefabRef>();
            level.ModulesNormal2 ??= new List<PrefabRef>();
            level.ModulesPassage2 ??= new List<PrefabRef>();
            level.ModulesDeadEnd2 ??= new List<PrefabRef>();
            level.ModulesExtraction2 ??= new List<PrefabRef>();
            level.ModulesNormal3 ??= new List<PrefabRef>();
            level.ModulesPassage3 ??= new List<PrefabRef>();
            level.ModulesDeadEnd3 ??= new List<PrefabRef>();
            level.ModulesExtraction3 ??= new List<PrefabRef>();
            level.ValuablePresets ??= new List<LevelValuables>();
            level.AmbiencePresets ??= new List<LevelAmbience>();

            level.ModulesNormal1.Clear();
            level.ModulesPassage1.Clear();
            level.ModulesDeadEnd1.Clear();
            level.ModulesExtraction1.Clear();
            level.ModulesNormal2.Clear();
            level.ModulesPassage2.Clear();
            level.ModulesDeadEnd2.Clear();
            level.ModulesExtraction2.Clear();
            level.ModulesNormal3.Clear();
            level.ModulesPassage3.Clear();
            level.ModulesDeadEnd3.Clear();
            level.ModulesExtraction3.Clear();

            EmpressEnsureLevelFallbackData(level);
        }

        /// <summary>
        /// Also run from the level-registration and environment-setup prefixes; non-matching levels
        /// are left untouched, and presets are only added to empty lists.
        /// </summary>
        internal static void EmpressEnsureLevelFallbackData(Level level)
        {
            if (!EmpressIsSisyphusLevel(level))
            {
                return;
            }

            level.ValuablePresets ??= new List<LevelValuables>();
            level.AmbiencePresets ??= new List<LevelAmbience>();

            // Uses REPOLib's generic valuable preset only when one exists; otherwise the list can
            // stay empty.
            if (level.ValuablePresets.Count == 0 && REPOLib.Modules.ValuablePresets.GenericValuablePreset != null)
            {
                level.ValuablePresets.Add(REPOLib.Modules.ValuablePresets.GenericValuablePreset);
            }

            if (level.AmbiencePresets.Count == 0 && EmpressTryGetFallbackAmbience(out var empressAmbience))
            {
                level.AmbiencePresets.Add(empressAmbience);
            }
        }

        internal static bool EmpressIsSisyphusCurrentLevel()
        {
            // Checks the generator's level first, then the run's current level; either one
            // matching is enough.
            return EmpressIsSisyphusLevel(LevelGenerator.Instance != null ? LevelGenerator.Instance.Level : null)
                || EmpressIsSisyphusLevel(RunManager.instance != null ? RunManager.instance.levelCurrent : null);
        }

        private static bool EmpressIsSisyphusLevel(Level level)
        {
            if (level == null)
            {
                return false;
            }

            return string.Equals(level.name, EmpressSisyphusLevelName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(level.name, EmpressSisyphusResourcePath, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(level.NarrativeName) && level.NarrativeName.IndexOf("sisyphus", StringComparison.OrdinalIgnoreCase) >= 0)
                || (!string.IsNullOrWhiteSpace(level.name) && level.name.IndexOf("sisyphus", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the first non-null ambience from the audio manager, else the first non-null
        /// preset of any run level; when false, the out value is null.
        /// </summary>
        private static bool EmpressTryGetFallbackAmbience(out LevelAmbience empressAmbience)
        {
            empressAmbience = null;

            if (AudioManager.instance != null && AudioManager.instance.levelAmbiences != null)
            {
                foreach (var empressCandidate in AudioManager.instance.levelAmbiences)
                {
                    if (empressCandidate != null)
                    {
                        empressAmbience = empressCandidate;
                        return true;
                    }
                }
            }

            if (RunManager.instance != null && RunManager.instance.levels != null)
            {
                foreach (var empressLevel in RunManager.instance.levels)
                {
                    if (empressLevel?.AmbiencePresets == null)
                    {
                        continue;
                    }

                    foreach (var empressCandidate in empressLevel.AmbiencePresets)
                    {
                        if (empressCandidate != null)
                        {
                            empressAmbience = empressCandidate;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// True only for level points that sit under a StartRoom while a matching level is current;
        /// all other points keep their normal check.
        /// </summary>
        internal static bool EmpressShouldSkipSisyphusLevelPointValidation(LevelPoint levelPoint)
        {
            if (levelPoint == null || !EmpressIsSisyphusCurrentLevel())
            {
                return false;
            }

            return levelPoint.GetComponentInParent<StartRoom>() != null;
        }

        /// <summary>
        /// Ends on its first MoveNext, so a caller that runs it finishes at once with no work done.
        /// </summary>
        internal static IEnumerator EmpressSkipCoroutine()
        {
            yield break;
        }

        /// <summary>
        /// Passing true to GetComponentsInChildren includes inactive children, so every descendant
        /// GameObject, Transform and component gets the same flags.
        /// </summary>
        private static void EmpressApplyHideFlags(UnityEngine.Object obj)
        {
            if (obj == null)
            {
                return;
            }

            obj.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontUnloadUnusedAsset;

            if (!(obj is GameObject gameObject))
            {
                return;
            }

            foreach (var empressTransform in gameObject.GetComponentsInChildren<Transform>(true))
            {
                empressTransform.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontUnloadUnusedAsset;
                empressTransform.gameObject.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontUnloadUnusedAsset;

                foreach (var empressComponent in empressTransform.GetComponents<Component>())
                {
                    if (empressComponent != null)
                    {
                        empressComponent.hideFlags |= HideFlags.HideInHierarchy | HideFlags.HideInInspector | HideFlags.DontUnloadUnusedAsset;
                    }
                }
            }
        }

        /// <summary>
        /// Runs for every extraction point regardless of level, and only fills extractionArea and
        /// grossUp when they are null, so both are non-null afterwards.
        /// </summary>
        internal static void EmpressEnsureExtractionPointCompatibility(ExtractionPoint extractionPoint)
        {
            if (extractionPoint == null)
            {
                return;
            }

            if (extractionPoint.extractionArea == null)
            {
                // A small cylinder with its renderer disabled and the object inactive, so it
                // neither shows nor takes part in the scene.
                var empressArea = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                empressArea.name = "Empress Extraction Area";
                empressArea.transform.SetParent(extractionPoint.transform, false);
                empressArea.transform.localPosition = Vector3.zero;
                empressArea.transform.localRotation = Quaternion.identity;
                empressArea.transform.localScale = Vector3.one * 0.1f;

                var empressRenderer = empressArea.GetComponent<MeshRenderer>();
                if (empressRenderer != null)
                {
                    empressRenderer.enabled = false;
                }

                empressArea.SetActive(false);
                EmpressApplyHideFlags(empressArea);
                extractionPoint.extractionArea = empressArea;
            }

            if (extractionPoint.grossUp == null)
            {
                var empressGrossUp = new GameObject("Empress GrossUp");
                empressGrossUp.transform.SetParent(extractionPoint.transform, false);
                empressGrossUp.SetActive(false);
                EmpressApplyHideFlags(empressGrossUp);
                extractionPoint.grossUp = empressGrossUp;
            }
        }
    }

    /// <summary>
    /// Runs before start-room generation so a level that was not repaired yet gets its start room
    /// in time; the result is ignored and Instance may be null.
    /// </summary>
    [HarmonyPatch(typeof(LevelGenerator), "StartRoomGeneration")]
    internal static class EmpressSisyphusStartRoomPatch
    {
        [HarmonyPrefix]
        private static void EmpressPrefix()
        {
            EmpressSisyphusFixPlugin.Instance?.EmpressTryRepairCurrentLevel();
        }
    }

    [HarmonyPatch(typeof(ExtractionPoint), "Start")]
    internal static class EmpressSisyphusExtractionPointStartPatch
    {
        [HarmonyPostfix]
        private static void EmpressPostfix(ExtractionPoint __instance)
        {
            EmpressSisyphusFixPlugin.EmpressEnsureExtractionPointCompatibility(__instance);
        }
    }

    /// <summary>
    /// Fills empty presets before REPOLib registers the level with the game.
    /// </summary>
    [HarmonyPatch(typeof(REPOLib.Modules.Levels), "RegisterLevelWithGame")]
    internal static class EmpressSisyphusRegisterLevelPatch
    {
        [HarmonyPrefix]
        private static void EmpressPrefix(Level level)
        {
            EmpressSisyphusFixPlugin.EmpressEnsureLevelFallbackData(level);
        }
    }

    /// <summary>
    /// Fills empty presets on the generator's level right before the environment director sets up.
    /// </summary>
    [HarmonyPatch(typeof(EnvironmentDirector), "Setup")]
    internal static class EmpressSisyphusEnvironmentDirectorPatch
    {
        [HarmonyPrefix]
        private static void EmpressPrefix()
        {
            if (LevelGenerator.Instance != null)
            {
                EmpressSisyphusFixPlugin.EmpressEnsureLevelFallbackData(LevelGenerator.Instance.Level);
            }
        }
    }

    /// <summary>
    /// Returning false skips the original NavMeshCheck, and the empty coroutine stands in as its
    /// result.
    /// </summary>
    [HarmonyPatch(typeof(LevelPoint), "NavMeshCheck")]
    internal static class EmpressSisyphusLevelPointNavMeshCheckPatch
    {
        [HarmonyPrefix]
        private static bool EmpressPrefix(LevelPoint __instance, ref IEnumerator __result)
        {
            if (!EmpressSisyphusFixPlugin.EmpressShouldSkipSisyphusLevelPointValidation(__instance))
            {
                return true;
            }

            __result = EmpressSisyphusFixPlugin.EmpressSkipCoroutine();
            return false;
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using REPOLib;
using REPOLib.Modules;
using UnityEngine;
using Xunit;

namespace EmpressSisyphusFix.Tests
{
    // The engine stand-in and Harmony are static, so the tests stay in this one class and run one at a time: each
    // starts on an empty scene and a new plug-in folder, and undoes the plug-in's patches.
    public sealed class PluginTests : IDisposable
    {
        /// <summary>
        /// Dispose removes the patches owned by this Harmony id.
        /// </summary>
        private const string PluginGuid = "empress.repo.empresssisyphusfix";
        private const string BundleFile = "SisyphusStaircaseLevel.repobundle";
        private const string LevelLine = "assets/repo mods/levels/sisyphus/level - sisyphus.asset\tLevel\tLevel - Sisyphus";
        private const string RoomLine = "assets/repo mods/levels/sisyphus/start room.prefab\tStartRoom\tStart Room - Sisyphus";
        /// <summary>
        /// The id the repair is expected to register: "Level/", the level's name from LevelLine,
        /// "/StartRoom/", and the room's name from RoomLine.
        /// </summary>
        private const string PrefabId = "Level/Level - Sisyphus/StartRoom/Start Room - Sisyphus";

        /// <summary>
        /// Receives every console line, including each ManualLogSource line, for Logged to count.
        /// </summary>
        private readonly StringWriter _log = new StringWriter();

        public PluginTests()
        {
            // Destroys what earlier tests left, so static fields such as RunManager.instance or
            // AudioManager.instance compare equal to null until a test calls Game() again.
            foreach (var obj in Resources.FindObjectsOfTypeAll<UnityEngine.Object>())
            {
                UnityEngine.Object.DestroyImmediate(obj);
            }

            // A new temporary folder per test keeps other tests' bundle files out of
            // BundleLoader's scan.
            Paths.PluginPath = Directory.CreateTempSubdirectory().FullName;
            Console.SetOut(_log);
        }

        public void Dispose()
        {
            // Removes the patches made under the plugin's id, so the next test starts unpatched.
            new Harmony(PluginGuid).UnpatchAll(PluginGuid);
            Directory.Delete(Paths.PluginPath, true);
        }

        /// <summary>
        /// Destroyed levels from earlier tests stay in REPOLib's static list; the != null filter
        /// skips them and yields the first level registered in this test.
        /// </summary>
        private static Level Sisyphus => Levels.AllLevels.First(level => level != null);

        /// <summary>
        /// The bundle is loaded before the plugin exists, so the plugin misses the
        /// OnAllBundlesLoaded raised by that load. With a run present, the level is already in
        /// RunManager.levels. Two frames later, the plugin's host object is expected to be hidden
        /// and the start-room list to hold only the registered room.
        /// </summary>
        [Fact]
        public void Load_WhileRunExists_RepairsBundleLoadedBeforeWithoutEvent()
        {
            Game();
            Write(BundleFile, LevelLine, RoomLine);
            BundleLoader.LoadAllBundles();
            var plugin = AddPlugin();
            Frames(2);
            Assert.True(plugin.gameObject.hideFlags.HasFlag(HideFlags.HideInHierarchy));
            Assert.Equal(PrefabId, Assert.Single(Sisyphus.StartRooms).Id);
        }

        /// <summary>
        /// Without Game(), RunManager.instance is null, so the level is never registered with the
        /// game. A blank start room and module planted after the load check that, within two
        /// frames, the start rooms become the one registered prefab, the module lists are emptied
        /// and the success line is logged exactly once.
        /// </summary>
        [Fact]
        public void Repair_AfterBundlesLoaded_LeavesOnlyTheRegisteredStartRoomAndNoModules()
        {
            Write(BundleFile, LevelLine, RoomLine);
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Sisyphus.StartRooms = new List<PrefabRef> { new PrefabRef() };
            Sisyphus.ModulesNormal1 = new List<PrefabRef> { new PrefabRef() };
            Frames(2);
            Assert.Equal(PrefabId, Assert.Single(Sisyphus.StartRooms).Id);
            Assert.Empty(Sisyphus.ModulesNormal1);
            Assert.Empty(Sisyphus.ModulesExtraction3);
            Assert.Equal(1, Logged($"EmpressSisyphusFix repaired Level - Sisyphus with prefab {PrefabId}."));
        }

        /// <summary>
        /// No frame runs after LoadAllBundles, so the presets must already be set when it returns.
        /// Game() puts a null before the ambience in AudioManager's list, and only the real
        /// ambience is expected.
        /// </summary>
        [Fact]
        public void Presets_SisyphusLevelRegisteredWithGame_GetsGenericValuablesAndAmbience()
        {
            var ambience = Game();
            Write(BundleFile, LevelLine, RoomLine);
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Assert.Same(ValuablePresets.GenericValuablePreset, Assert.Single(Sisyphus.ValuablePresets));
            Assert.Same(ambience, Assert.Single(Sisyphus.AmbiencePresets));
        }

        /// <summary>
        /// One frame runs the extraction point's Start. The point has neither part, so both are
        /// expected as inactive, hidden children of it.
        /// </summary>
        [Fact]
        public void ExtractionPoint_WithoutParts_GetsInactiveHiddenAreaAndGrossUp()
        {
            AddPlugin();
            var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            Frames(1);
            foreach (var part in new[] { point.extractionArea, point.grossUp })
            {
                Assert.Same(point.transform, part.transform.parent);
                Assert.False(part.activeSelf);
                Assert.True(part.hideFlags.HasFlag(HideFlags.HideInHierarchy));
            }
        }

        /// <summary>
        /// With no run, the level comes from LevelGenerator.Level. The check needs two frames:
        /// frame one calls Start, which runs NavMeshCheck up to its yield, and frame two would set
        /// the flag. If the flag is still false, the check was skipped.
        /// </summary>
        [Fact]
        public void LevelPoint_UnderSisyphusStartRoom_SkipsNavMeshCheck()
        {
            AddPlugin();
            new GameObject("Generator").AddComponent<LevelGenerator>().Level = NewLevel("Level - Sisyphus");
            var point = PointUnder(SceneRoom("Start Room - Sisyphus").transform);
            Frames(2);
            Assert.False(point.navMeshCheckRan);
        }

        /// <summary>
        /// A level is expected to count when its name or narrative name contains "sisyphus" in any
        /// case; a counted level shows up as ValuablePresets being filled by the direct
        /// RegisterLevelWithGame call.
        /// </summary>
        [Theory]
        [InlineData("Level - SISYPHUS Staircase", null, true)]
        [InlineData("Tower", "The Sisyphus Climb", true)]
        [InlineData("Level - Factory", "Factory", false)]
        public void Levels_CountAsSisyphusByNameOrNarrativeName(string name, string narrativeName, bool counts)
        {
            Game();
            AddPlugin();
            var level = NewLevel(name);
            level.NarrativeName = narrativeName;
            Levels.RegisterLevelWithGame(level);
            Assert.Equal(counts, level.ValuablePresets != null);
        }

        /// <summary>
        /// The bundle holds a start room with neither name, a plain GameObject named like the
        /// Sisyphus room but with no StartRoom or Module, a start room "Tower Lobby" and a module
        /// "Sisyphus Stairs". For "Level - Sisyphus" only the module qualifies. For "Tower", which
        /// counts through the narrative name set before the frames, both the lobby and the module
        /// qualify, and the room carrying the level's name is expected.
        /// </summary>
        [Theory]
        [InlineData("Level - Sisyphus", null, "Sisyphus Stairs")]
        [InlineData("Tower", "Sisyphus Climb", "Tower Lobby")]
        public void Rooms_NeedStartRoomOrModule_AndTheLevelsNameOrSisyphus(string levelName, string narrativeName, string expected)
        {
            // Replace swaps only the level's object name, the last tab field of LevelLine.
            Write(BundleFile, LevelLine.Replace("\tLevel - Sisyphus", "\t" + levelName), "r/1\tStartRoom\tFactory Start",
                "r/2\tGameObject\tStart Room - Sisyphus", "r/3\tStartRoom\tTower Lobby", "r/4\tModule\tSisyphus Stairs");
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Sisyphus.NarrativeName = narrativeName;
            Frames(2);
            Assert.Equal(expected, Assert.Single(Sisyphus.StartRooms).Prefab.name);
        }

        /// <summary>
        /// There are three candidate rooms: one already in memory from another bundle, one in the
        /// Sisyphus bundle and one in the scene. The first of these that exists, in that order, is
        /// expected.
        /// </summary>
        [Theory]
        [InlineData(true, true, "Sisyphus Lobby")]
        [InlineData(false, true, "Start Room - Sisyphus")]
        [InlineData(false, false, "Sisyphus Hall")]
        public void Rooms_InMemoryFirst_ThenBundle_SceneInstanceLast(bool inMemory, bool inBundle, string expected)
        {
            Write(BundleFile, inBundle ? new[] { LevelLine, RoomLine } : new[] { LevelLine });
            if (inMemory)
            {
                // The .bundle extension keeps BundleLoader's *.repobundle scan off this file;
                // LoadAllAssets makes the room object now, so it is in memory before the plugin
                // looks.
                Write("rooms.bundle", "r\tStartRoom\tSisyphus Lobby");
                AssetBundle.LoadFromFile(Path.Combine(Paths.PluginPath, "rooms.bundle")).LoadAllAssets<StartRoom>();
            }

            // This room is made in the scene, so its Scene is valid, unlike the prefabs loaded
            // from bundles.
            SceneRoom("Sisyphus Hall");
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Frames(2);
            Assert.Equal(expected, Assert.Single(Sisyphus.StartRooms).Prefab.name);
        }

        /// <summary>
        /// Both files name the same level asset path. When loaded.bundle is already open, its room
        /// is expected instead of the one in the plug-in folder's file. No frames run, so the
        /// repair has to happen inside the patched StartRoomGeneration call.
        /// </summary>
        [Theory]
        [InlineData(true, "Sisyphus Loaded Room")]
        [InlineData(false, "Start Room - Sisyphus")]
        public void Bundle_LoadedOneBeforeTheFileInThePluginFolder(bool loaded, string expected)
        {
            Game();
            Write(BundleFile, LevelLine, RoomLine);
            if (loaded)
            {
                Write("loaded.bundle", LevelLine, "r\tStartRoom\tSisyphus Loaded Room");
                AssetBundle.LoadFromFile(Path.Combine(Paths.PluginPath, "loaded.bundle"));
            }

            AddPlugin();
            var level = RunManager.instance.levelCurrent = NewLevel("Level - Sisyphus");
            LevelGenerator.Instance.StartRoomGeneration();
            Assert.Equal(expected, Assert.Single(level.StartRooms).Prefab.name);
        }

        /// <summary>
        /// Other.repobundle holds a level named "Level - Sisyphus" but under another path and file
        /// name. Across 125 frames the missing-bundle warning is expected once, not once per try. A
        /// later load of the real bundle, still without a room, starts a new round that logs the
        /// missing room once. After that bundle is closed and its file deleted, a single frame
        /// brings the warning a second time.
        /// </summary>
        [Fact]
        public void MissingBundle_WarnedOncePerStreak_AndALaterEventStartsANewRound()
        {
            Write("Other.repobundle", "assets/other/level.asset\tLevel\tLevel - Sisyphus");
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Frames(125);
            Assert.Equal(1, Logged("could not locate the Sisyphus bundle"));

            Write(BundleFile, LevelLine);
            // Other.repobundle is already open, so LoadFromFile returns null for it and only the
            // new file is read.
            BundleLoader.LoadAllBundles();
            Frames(2);
            Assert.Equal(1, Logged("could not find the Sisyphus start room prefab"));

            // Both the open bundle and its file are removed, so no source of the bundle is left.
            UnityEngine.Object.DestroyImmediate(AssetBundle.GetAllLoadedAssetBundles().Single(bundle => bundle.name == BundleFile));
            File.Delete(Path.Combine(Paths.PluginPath, BundleFile));
            Frames(1);
            Assert.Equal(2, Logged("could not locate the Sisyphus bundle"));
        }

        /// <summary>
        /// The bundle has no room, so three frames log the missing room once. A blocker holding
        /// PrefabId makes registering the scene room fail, and the planted lists are expected to
        /// stay untouched. Losing the room through 125 frames logs the message again as a new
        /// streak. Destroying the blocker frees the id, because a destroyed prefab compares equal
        /// to null, and the patched StartRoomGeneration is then expected to repair the level at
        /// once.
        /// </summary>
        [Fact]
        public void MissingStartRoom_LoggedOncePerStreak_AndAFailedRegistrationIsRepairedAtGeneration()
        {
            Game();
            Write(BundleFile, LevelLine);
            AddPlugin();
            BundleLoader.LoadAllBundles();
            Frames(3);
            Assert.Equal(1, Logged("could not find the Sisyphus start room prefab"));

            var room = SceneRoom("Start Room - Sisyphus");
            var blocker = new GameObject("Blocker");
            // The blocker is live and is a different object, so any later RegisterNetworkPrefab of
            // this id for the room returns null.
            NetworkPrefabs.RegisterNetworkPrefab(PrefabId, blocker);
            var original = new PrefabRef();
            Sisyphus.StartRooms = new List<PrefabRef> { original };
            Sisyphus.ModulesNormal1 = new List<PrefabRef> { new PrefabRef() };
            Frames(1);
            Assert.Same(original, Assert.Single(Sisyphus.StartRooms));
            Assert.Single(Sisyphus.ModulesNormal1);

            UnityEngine.Object.DestroyImmediate(room.gameObject);
            Frames(125);
            Assert.Equal(2, Logged("could not find the Sisyphus start room prefab"));

            SceneRoom("Start Room - Sisyphus");
            UnityEngine.Object.DestroyImmediate(blocker);
            LevelGenerator.Instance.StartRoomGeneration();
            Assert.Equal(PrefabId, Assert.Single(Sisyphus.StartRooms).Id);
        }

        /// <summary>
        /// Game() supplies one ambience through AudioManager, and the factory level in the run's
        /// list carries another. A level's own valuables are kept, and a level that does not count
        /// keeps null presets. Once AudioManager.instance is destroyed, the ambience is expected to
        /// come from a level in RunManager.levels.
        /// </summary>
        [Fact]
        public void Presets_ThatALevelHasAreKept_OtherLevelsLeftAlone_AudioManagerBeforeTheRunsLevels()
        {
            var ambience = Game();
            AddPlugin();
            var runAmbience = ScriptableObject.CreateInstance<LevelAmbience>();
            var factory = NewLevel("Level - Factory");
            factory.AmbiencePresets = new List<LevelAmbience> { runAmbience };
            RunManager.instance.levels.Add(factory);
            var own = ScriptableObject.CreateInstance<LevelValuables>();
            var sisyphus = NewLevel("Level - Sisyphus");
            sisyphus.ValuablePresets = new List<LevelValuables> { own };
            var other = NewLevel("Level - Manor");
            Setup(sisyphus);
            Setup(other);
            Assert.Same(own, Assert.Single(sisyphus.ValuablePresets));
            Assert.Same(ambience, Assert.Single(sisyphus.AmbiencePresets));
            Assert.Null(other.ValuablePresets);

            // Only the component is destroyed; AudioManager.instance still holds it but now
            // compares equal to null.
            UnityEngine.Object.DestroyImmediate(AudioManager.instance);
            var later = NewLevel("Sisyphus");
            Setup(later);
            Assert.Same(runAmbience, Assert.Single(later.AmbiencePresets));
        }

        /// <summary>
        /// Parts set before the frame that runs Start are expected to remain the same objects.
        /// </summary>
        [Fact]
        public void ExtractionPoint_ExistingPartsStay()
        {
            AddPlugin();
            var point = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            var area = point.extractionArea = new GameObject("Area");
            var grossUp = point.grossUp = new GameObject("GrossUp");
            Frames(1);
            Assert.Same(area, point.extractionArea);
            Assert.Same(grossUp, point.grossUp);
        }

        /// <summary>
        /// Game() leaves LevelGenerator.Level null, so the level comes from
        /// RunManager.levelCurrent. The points under a Module and under a Factory start room, while
        /// Factory is current, are expected to finish the check; only the point under the Sisyphus
        /// start room skips it.
        /// </summary>
        [Fact]
        public void LevelPoint_OutsideAStartRoomOrInAnotherLevel_RunsNavMeshCheck()
        {
            Game();
            AddPlugin();
            RunManager.instance.levelCurrent = NewLevel("Level - Sisyphus");
            var inModule = PointUnder(new GameObject("Module").AddComponent<Module>().transform);
            var inStartRoom = PointUnder(SceneRoom("Start Room - Sisyphus").transform);
            Frames(2);
            RunManager.instance.levelCurrent = NewLevel("Level - Factory");
            var inOtherLevel = PointUnder(SceneRoom("Start Room - Factory").transform);
            Frames(2);
            Assert.True(inModule.navMeshCheckRan);
            Assert.False(inStartRoom.navMeshCheckRan);
            Assert.True(inOtherLevel.navMeshCheckRan);
        }

        // The game's part: a run, an audio manager with one ambience, a level generator, an environment director
        // and REPOLib's generic valuables preset.
        private static LevelAmbience Game()
        {
            var game = new GameObject("Game");
            game.AddComponent<RunManager>();
            var ambience = ScriptableObject.CreateInstance<LevelAmbience>();
            // The leading null checks that null entries in the ambience list are passed over.
            game.AddComponent<AudioManager>().levelAmbiences = new List<LevelAmbience> { null, ambience };
            game.AddComponent<LevelGenerator>();
            game.AddComponent<EnvironmentDirector>();
            ValuablePresets.GenericValuablePreset = ScriptableObject.CreateInstance<LevelValuables>();
            return ambience;
        }

        /// <summary>
        /// Adding the component awakens it at once; its Start waits for the next RunFrame.
        /// </summary>
        private static EmpressSisyphusFixPlugin AddPlugin() => new GameObject("BepInEx_Manager").AddComponent<EmpressSisyphusFixPlugin>();

        private static void Frames(int count)
        {
            for (var frame = 0; frame < count; frame++)
            {
                MonoBehaviour.RunFrame();
            }
        }

        private static void Write(string file, params string[] lines) => File.WriteAllLines(Path.Combine(Paths.PluginPath, file), lines);

        /// <summary>
        /// Counts the captured lines that contain the text; each log call writes one line.
        /// </summary>
        private int Logged(string text) => _log.ToString().Split('\n').Count(line => line.Contains(text));

        private static Level NewLevel(string name)
        {
            var level = ScriptableObject.CreateInstance<Level>();
            level.name = name;
            return level;
        }

        private static StartRoom SceneRoom(string name) => new GameObject(name).AddComponent<StartRoom>();

        /// <summary>
        /// The parent is set before LevelPoint is added, so the point already sits under the room
        /// when its Start runs.
        /// </summary>
        private static LevelPoint PointUnder(Transform parent)
        {
            var point = new GameObject("Level Point");
            point.transform.SetParent(parent, false);
            return point.AddComponent<LevelPoint>();
        }

        /// <summary>
        /// Needs Game() to have run: it sets the level on the game's generator, then calls the
        /// patched EnvironmentDirector.Setup on the same object.
        /// </summary>
        private static void Setup(Level level)
        {
            LevelGenerator.Instance.Level = level;
            LevelGenerator.Instance.gameObject.GetComponent<EnvironmentDirector>().Setup();
        }
    }
}

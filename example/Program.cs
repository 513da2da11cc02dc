// The start: plays the plug-in's host (the game under BepInEx, with REPOLib, on Unity) on the stand-ins in stubs/
// and runs the real EmpressSisyphusFixPlugin against the bundles in a plug-in folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace EmpressSisyphusFix.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Paths.PluginPath = Path.GetFullPath(args.Length > 0 ? args[0] : "plugins");

            // The game: its managers, one ambience, and REPOLib's generic valuables preset.
            var game = new GameObject("Game");
            var run = game.AddComponent<RunManager>();
            var ambience = ScriptableObject.CreateInstance<LevelAmbience>();
            ambience.name = "Ambience - Default";
            game.AddComponent<AudioManager>().levelAmbiences = new List<LevelAmbience> { ambience };
            var generator = game.AddComponent<LevelGenerator>();
            var director = game.AddComponent<EnvironmentDirector>();
            REPOLib.Modules.ValuablePresets.GenericValuablePreset = ScriptableObject.CreateInstance<LevelValuables>();
            REPOLib.Modules.ValuablePresets.GenericValuablePreset.name = "Valuables - Generic";

            // BepInEx adds the plug-in, REPOLib loads the bundles, and Unity runs enough frames for 120 tries.
            new GameObject("BepInEx_Manager").AddComponent<EmpressSisyphusFixPlugin>();
            REPOLib.BundleLoader.LoadAllBundles();
            for (var frame = 0; frame < 125; frame++)
            {
                MonoBehaviour.RunFrame();
            }

            var level = REPOLib.Modules.Levels.AllLevels.FirstOrDefault(candidate => $"{candidate.name} {candidate.NarrativeName}".IndexOf("sisyphus", StringComparison.OrdinalIgnoreCase) >= 0);
            if (level == null)
            {
                Console.WriteLine($"No Sisyphus level in the bundles under {Paths.PluginPath}.");
                return;
            }

            // The game generates the level: a start room holding a level point, and an extraction point.
            run.levelCurrent = level;
            generator.Level = level;
            generator.StartRoomGeneration();
            director.Setup();
            var room = new GameObject(level.StartRooms?.FirstOrDefault()?.Prefab.name ?? "Start Room");
            room.AddComponent<StartRoom>();
            var point = new GameObject("Level Point");
            point.transform.SetParent(room.transform, false);
            var levelPoint = point.AddComponent<LevelPoint>();
            var extraction = new GameObject("Extraction Point").AddComponent<ExtractionPoint>();
            MonoBehaviour.RunFrame();
            MonoBehaviour.RunFrame();

            Console.WriteLine($"Level: {level.name}");
            Console.WriteLine($"Start rooms: {Join(level.StartRooms, startRoom => startRoom.Id)}");
            var modules = new[] { level.ModulesNormal1, level.ModulesPassage1, level.ModulesDeadEnd1, level.ModulesExtraction1, level.ModulesNormal2, level.ModulesPassage2, level.ModulesDeadEnd2, level.ModulesExtraction2, level.ModulesNormal3, level.ModulesPassage3, level.ModulesDeadEnd3, level.ModulesExtraction3 };
            Console.WriteLine($"Module list sizes: {string.Join(" ", modules.Select(list => list?.Count ?? 0))}");
            Console.WriteLine($"Valuable presets: {Join(level.ValuablePresets, preset => preset.name)}");
            Console.WriteLine($"Ambience presets: {Join(level.AmbiencePresets, preset => preset.name)}");
            foreach (Transform child in extraction.transform)
            {
                Console.WriteLine($"Extraction point child: {child.gameObject.name} (active: {child.gameObject.activeSelf}, hidden: {child.gameObject.hideFlags.HasFlag(HideFlags.HideInHierarchy)})");
            }

            Console.WriteLine($"Nav-mesh check of the start room's level point ran: {levelPoint.navMeshCheckRan}");
        }

        // A list that the level may not have yet prints as nothing.
        private static string Join<T>(IEnumerable<T> items, Func<T, string> text) => string.Join(", ", items?.Select(text) ?? Enumerable.Empty<string>());
    }
}

// Plain stand-ins for the game's own classes that EmpressSisyphusFix reads, fills and patches. The patched methods
// keep their names and are never inlined, so that Harmony's patches run wherever they are called.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public Level levelCurrent;
    public List<Level> levels = new List<Level>();

    private void Awake() => instance = this;
}

public class Level : ScriptableObject
{
    public string NarrativeName;
    public List<PrefabRef> StartRooms;
    public List<PrefabRef> ModulesNormal1, ModulesPassage1, ModulesDeadEnd1, ModulesExtraction1;
    public List<PrefabRef> ModulesNormal2, ModulesPassage2, ModulesDeadEnd2, ModulesExtraction2;
    public List<PrefabRef> ModulesNormal3, ModulesPassage3, ModulesDeadEnd3, ModulesExtraction3;
    public List<LevelValuables> ValuablePresets;
    public List<LevelAmbience> AmbiencePresets;
}

// A network prefab as registered: its id and the prefab.
public class PrefabRef
{
    public string Id;
    public GameObject Prefab;
}

public class LevelValuables : ScriptableObject
{
}

public class LevelAmbience : ScriptableObject
{
}

public class StartRoom : MonoBehaviour
{
}

public class Module : MonoBehaviour
{
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;

    private void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRoomGeneration()
    {
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public List<LevelAmbience> levelAmbiences;

    private void Awake() => instance = this;
}

public class EnvironmentDirector : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup()
    {
    }
}

public class LevelPoint : MonoBehaviour
{
    public bool navMeshCheckRan;

    private void Start() => StartCoroutine(NavMeshCheck());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator NavMeshCheck()
    {
        yield return null;
        navMeshCheckRan = true;
        Console.WriteLine($"{gameObject.name}: the nav-mesh check ran.");
    }
}

public class ExtractionPoint : MonoBehaviour
{
    public GameObject extractionArea;
    public GameObject grossUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }
}

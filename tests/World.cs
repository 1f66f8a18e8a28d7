// Each test begins from a fresh stand-in world through the same start the example uses: the loader
// adds the plug-in, the game loads its content, and a run puts Doctrine on a floor.
using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using DoctrineMod;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class World : IDisposable
{
    protected static readonly string ConfigPath = Path.Combine("BepInEx", "config", Plugin.GUID + ".cfg");
    protected BaseUnityPlugin plugin;
    protected CharacterBody player;
    protected static StandInGame.PlayerInput Input => StandInGame.input;
    protected static GameObject Commando => LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");

    protected World(bool load = true, string settings = null)
    {
        StandInEngine.Reset();
        if (File.Exists(ConfigPath)) File.Delete(ConfigPath);
        if (settings != null) { Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)); File.WriteAllText(ConfigPath, settings); }
        plugin = Chainloader.LoadPlugin(typeof(Plugin).Assembly);
        if (load) StandInGame.Load();
    }

    // A floor under the origin and the player as Doctrine standing on it, started.
    protected CharacterBody StartRun()
    {
        StandInGame.AddBox(new Vector3(0, -.5f, 0), new Vector3(200, 1, 200));
        player = StandInGame.StartRun(SurvivorCatalog.FindSurvivorDef("Doctrine"), new Vector3(0, 1, 0));
        StandInEngine.Step();
        return player;
    }

    protected static CharacterBody Spawn(TeamIndex team, Vector3 position, bool playerControlled = false)
    {
        var body = StandInGame.Spawn(Commando, team, position, playerControlled);
        StandInEngine.Step();
        return body;
    }

    // Presses the buttons for one frame pass, then releases them and lets time run.
    protected static void Press(Action press, float seconds = .5f)
    {
        press();
        StandInEngine.Advance(.05f);
        Input.primary = Input.secondary = Input.utility = Input.special = Input.equipment = Input.jump = false;
        StandInEngine.Advance(seconds);
    }

    public virtual void Dispose()
    {
        if (plugin) UnityEngine.Object.DestroyImmediate(plugin.gameObject);
        StandInEngine.Reset();
        NetworkServer.active = true;
        Application.isBatchMode = false;
    }
}

// The host's part for Doctrine: loads the plug-in as the loader does, loads the game's content, shows
// the survivor's display, then plays a short run using each skill and the equipment in turn.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;

static class Program
{
    /// <summary>
    /// The three bodies the run spawns, set once in Main and read again by the closing report.
    /// </summary>
    static CharacterBody player, enemy, ally;

    static void Main()
    {
        // The plug-in assembly is loaded from the program's own folder, ahead of the content load
        // and the survivor lookup below.
        Chainloader.LoadPlugin(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "Doctrine.dll")));
        StandInGame.Load();
        SurvivorDef survivor = SurvivorCatalog.FindSurvivorDef("Doctrine");
        // Both names go through Language.GetString, so they print as text rather than as tokens.
        Console.WriteLine("Survivor: " + Language.GetString(survivor.displayNameToken) + ", "
            + Language.GetString(survivor.bodyPrefab.GetComponent<CharacterBody>().subtitleNameToken));

        // The listener camera sits at head height, 4 units behind the origin, looking toward where
        // the display and the run take place.
        new GameObject("Camera", typeof(Camera)).AddComponent<AkAudioListener>().transform.position = new Vector3(0, 1.5f, -4);
        GameObject display = StandInGame.ShowDisplay(survivor);
        // The display gets five seconds of frames and is destroyed before the run starts.
        StandInEngine.Advance(5f);
        UnityEngine.Object.Destroy(display);

        // The floor is centred half a unit down and is 1 unit thick, so its top face is at y = 0
        // across 200 by 200 units.
        StandInGame.AddBox(new Vector3(0, -.5f, 0), new Vector3(200, 1, 200));
        // The wall centre is at x = -6, z = 10, which is on the straight line from (-12, 1, 0) to
        // the enemy at (0, 1, 20), so it blocks the sight line in the third step.
        StandInGame.AddBox(new Vector3(-6, 2, 10), new Vector3(4, 4, .5f));
        player = StandInGame.StartRun(survivor, new Vector3(0, 1, 0));
        GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
        enemy = StandInGame.Spawn(commando, TeamIndex.Monster, new Vector3(0, 1, 20));
        enemy.level = 20;
        ally = StandInGame.Spawn(commando, TeamIndex.Player, new Vector3(4, 1, 0), true);
        // Half a second lets the spawned bodies settle, and the 60 damage leaves the ally below
        // full health, so any gain shows in its before and after line.
        StandInEngine.Advance(.5f);
        ally.healthComponent.TakeDamage(new DamageInfo { damage = 60f, position = ally.corePosition });

        Use("Scepter at the enemy", enemy, () => StandInGame.input.primary = true);
        Use("Scepter at the ally", ally, () => StandInGame.input.primary = true);
        player.transform.position = new Vector3(-12, 1, 0);
        Use("Scepter with the wall between", enemy, () => StandInGame.input.primary = true);
        // Secondary is held for 0.2 s before primary is pressed, so both are down during the 0.1 s
        // that Use allows before it releases every input.
        Use("Infuse held, Scepter through the wall", enemy, () => { StandInGame.input.secondary = true; StandInEngine.Advance(.2f); StandInGame.input.primary = true; });
        // Each reset puts Doctrine back at the origin, so the next step aims from the same place
        // whatever the previous one did.
        player.transform.position = new Vector3(0, 1, 0);
        Use("Momentum through the enemy", enemy, () => StandInGame.input.utility = true, 2.5f);
        player.transform.position = new Vector3(0, 1, 0);
        // The ultimate's voice plays through the audio device in real time while the frames wait.
        Use("Deliverance at the enemy", enemy, () => { StandInGame.input.special = true; StandInEngine.Advance(.3f); StandInGame.input.special = false; StandInEngine.Advance(.1f); System.Threading.Thread.Sleep(700); }, 7.5f);
        Use("Drones on the ally", ally, () => StandInGame.input.equipment = true, 3f);

        // Buffs are found by scanning every buff definition and keeping those with a nonzero
        // count, printed as name×count.
        foreach (var (name, body) in new[] { ("Doctrine", player), ("Enemy", enemy), ("Ally", ally) })
            Console.WriteLine(name + ": health " + body.healthComponent.health.ToString("0.0") + " / " + body.maxHealth.ToString("0.0")
                + ", barrier " + body.healthComponent.barrier.ToString("0.0") + ", buffs "
                + string.Join(" ", BuffCatalog.buffDefs.Where(b => body.GetBuffCount(b) > 0).Select(b => b.name + "×" + body.GetBuffCount(b))));
        // The byte count is printed only when the variable names a file that exists.
        string device = Environment.GetEnvironmentVariable("DOCTRINE_AUDIO_OUT");
        if (device != null && File.Exists(device)) Console.WriteLine("Audio device received " + new FileInfo(device).Length + " bytes");
    }

    // Aims at the target, presses what the step needs, lets frames run, releases everything and
    // prints the target's health before and after.
    static void Use(string step, CharacterBody target, Action press, float seconds = 1f)
    {
        // Health is read before aiming and pressing, so the printed change covers the whole step.
        float before = target.healthComponent.health;
        StandInGame.AimAt(target.corePosition);
        press();
        // The inputs stay held for 0.1 s of frames, then all five are cleared so that nothing
        // carries over into the next step.
        StandInEngine.Advance(.1f);
        var input = StandInGame.input;
        input.primary = input.secondary = input.utility = input.special = input.equipment = false;
        // The default of 1 s is used by the quick steps; the longer skills pass their own wait.
        StandInEngine.Advance(seconds);
        Console.WriteLine(step + ": " + target.name + " health " + before.ToString("0.0") + " -> " + target.healthComponent.health.ToString("0.0"));
    }
}

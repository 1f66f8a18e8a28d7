// The character select entrance and the survivor's sounds: the skill cues posted to the sound engine,
// the hit sounds mixed into the audio device, the ultimate's voice and the WAV readers beneath them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using DoctrineMod;
using RoR2;
using UnityEngine;
using Xunit;

public class AudioTests : World
{
    /// <summary>
    /// Reaches the private static fields this class resets or marks through reflection:
    /// listenerScan, pcm, instance and clips.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    /// <summary>
    /// The local voice WAV and the soundbank are written into the plugin assembly's own directory,
    /// and Dispose deletes both.
    /// </summary>
    static readonly string Beside = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);
    static readonly string LocalWav = Path.Combine(Beside, "audio", "UltimateVoice.local.wav");
    static readonly string Bank = Path.Combine(Beside, "soundbanks", "DoctrineAudio.bnk");
    /// <summary>
    /// A fresh file name for each test instance, so each test reads only what the device wrote for
    /// it.
    /// </summary>
    readonly string device = Path.Combine(Path.GetTempPath(), "doctrine-audio-" + Guid.NewGuid() + ".raw");
    Transform listener;
    bool played;

    /// <summary>
    /// With overwrite set to 1, setenv replaces any value the variable already has.
    /// </summary>
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);
    [DllImport("libc")] static extern int unsetenv(string name);

    /// <summary>
    /// The base does not load the game, so each test can write its WAV or bank before calling Load.
    /// The static listenerScan and pcm outlive a test instance and are reset here.
    /// </summary>
    public AudioTests() : base(load: false)
    {
        typeof(DoctrineAudio).GetField("listenerScan", Hidden).SetValue(null, -1f);
        typeof(LocalVoice).GetField("pcm", Hidden).SetValue(null, null);
    }

    // The device reads its output file when it opens (at load); the listener stands where the example's camera does.
    void Load(bool bank = false)
    {
        // The bank is four bytes at the soundbank path. The cue test shows that with it the
        // Doctrine_ cues are posted, and without it the game's own cues are.
        if (bank) { Directory.CreateDirectory(Path.GetDirectoryName(Bank)); File.WriteAllBytes(Bank, new byte[4]); }
        setenv("DOCTRINE_AUDIO_OUT", device, 1);
        StandInGame.Load();
        // The fade test places sounds at this position plus a rightward offset, so its distances
        // are measured from here.
        listener = new GameObject("Camera").AddComponent<AkAudioListener>().transform;
        listener.position = new Vector3(0, 1.5f, -4);
    }

    public override void Dispose()
    {
        foreach (var voice in UnityEngine.Object.FindObjectsOfType<LocalVoice>()) UnityEngine.Object.DestroyImmediate(voice.gameObject);
        base.Dispose();
        unsetenv("DOCTRINE_AUDIO_OUT");
        typeof(LocalVoice).GetField("pcm", Hidden).SetValue(null, null);
        // A bank or WAV left beside the assembly would change what the next test's Load plays.
        foreach (string file in new[] { device, LocalWav, Bank }) if (File.Exists(file)) File.Delete(file);
    }

    // The four mixer clips (infused × 2 + healing) become constant .1, .2, .3, .4 so the device stream tells them apart.
    static void MarkClips()
    {
        // Reads WeaponAudio's private static instance, then that object's clips array, and
        // overwrites its first four entries in place; every caller does this after Load.
        var clips = (float[][])typeof(WeaponAudio).GetField("clips", Hidden).GetValue(typeof(WeaponAudio).GetField("instance", Hidden).GetValue(null));
        for (int i = 0; i < 4; i++) clips[i] = Enumerable.Repeat(.1f * (i + 1), 2048).ToArray();
    }

    // A mixed float as the mixer writes it: soft-compressed, then 16-bit.
    static double Out(double value) => value / (1 + .35 * value) * 32767;

    // The device file's entries of 48 kHz 16-bit sound with that many channels, once real time has played them.
    List<short[]> Received(int channels)
    {
        // The first read waits 400 ms so the device has time to write what was played; later reads
        // in the same test do not wait.
        if (!played) Thread.Sleep(400);
        played = true;
        var entries = new List<short[]>();
        byte[] bytes = File.Exists(device) ? File.ReadAllBytes(device) : Array.Empty<byte>();
        // Each entry is an ASCII header ending in a newline, whose last space-separated field is
        // the payload length n in bytes, followed by those n bytes.
        for (int i = 0, end; (end = Array.IndexOf(bytes, (byte)'\n', i)) > 0; )
        {
            string head = Encoding.ASCII.GetString(bytes, i, end - i);
            int n = int.Parse(head.Split(' ')[^1]);
            // An entry whose payload runs past the end of what was read ends the scan and is left
            // out.
            if (end + 1 + n > bytes.Length) break;
            // Only headers naming exactly this channel count at 48000 Hz and 16 bits are kept: hit
            // sounds are read as 2 channels, the voice as 1.
            if (head.Contains($" channels {channels} rate 48000 bits 16 "))
                entries.Add(Enumerable.Range(0, n / 2).Select(k => BitConverter.ToInt16(bytes, end + 1 + 2 * k)).ToArray());
            // Jumping past the payload keeps a newline byte inside the sample data from being
            // taken as the end of a header.
            i = end + 1 + n;
        }
        return entries;
    }

    /// <summary>
    /// Largest absolute sample over all matching entries, or 0 when none matched; widening to int
    /// first keeps Math.Abs from overflowing on -32768.
    /// </summary>
    int Peak(int channels) => Received(channels).SelectMany(e => e).Select(s => Math.Abs((int)s)).DefaultIfEmpty().Max();

    // A RIFF WAVE of 4800 frames of 10000 with `channels` channels, bent as `shape` says.
    static byte[] Wav(string shape, int channels)
    {
        // A RIFF chunk holds a four-character id, a 32-bit size, the body and one zero pad byte
        // when the body length is odd. Passing size changes only the declared size.
        static byte[] Chunk(string id, byte[] body, int size = -1) =>
            Encoding.ASCII.GetBytes(id).Concat(BitConverter.GetBytes(size < 0 ? body.Length : size)).Concat(body).Concat(new byte[body.Length & 1]).ToArray();
        // The fmt body holds the tag, channels, rate, byte rate = rate × channels × bits / 8,
        // block align and bits; mono 48000 Hz 16-bit gives a byte rate of 96000 and an align of 2.
        static byte[] Fmt(ushort tag, int channels, int rate, ushort bits) => Chunk("fmt ", BitConverter.GetBytes(tag)
            .Concat(BitConverter.GetBytes((ushort)channels)).Concat(BitConverter.GetBytes(rate)).Concat(BitConverter.GetBytes(rate * channels * bits / 8))
            .Concat(BitConverter.GetBytes((ushort)(channels * bits / 8))).Concat(BitConverter.GetBytes(bits)).ToArray());
        // 4800 frames of 10000 in every channel, a tenth of a second at 48 kHz.
        byte[] samples = Enumerable.Repeat(BitConverter.GetBytes((short)10000), 4800 * channels).SelectMany(b => b).ToArray();
        byte[] fmt = Fmt(1, channels, 48000, 16), data = Chunk("data", samples);
        // The channels shape writes 3 - channels, so mono claims two channels and stereo one.
        // Split frame holds 1 or 6 bytes, not whole frames. Over 10 s holds 480001 frames. Overrun
        // declares two bytes more than are present. Padded puts an odd 3-byte LIST chunk first,
        // whose pad byte must be skipped.
        byte[][] chunks = shape switch
        {
            "padded" => new[] { Chunk("LIST", new byte[3]), fmt, data },
            "channels" => new[] { Fmt(1, 3 - channels, 48000, 16), data },
            "rate" => new[] { Fmt(1, channels, 44100, 16), data },
            "bits" => new[] { Fmt(1, channels, 48000, 8), data },
            "float" => new[] { Fmt(3, channels, 48000, 16), data },
            "data first" => new[] { data, fmt },
            "split frame" => new[] { fmt, Chunk("data", new byte[channels == 1 ? 1 : 6]) },
            "over 10 s" => new[] { fmt, Chunk("data", new byte[480001 * channels * 2]) },
            "overrun" => new[] { fmt, Chunk("data", samples, samples.Length + 2) },
            "no data" => new[] { fmt },
            _ => new[] { fmt, data },
        };
        byte[] body = Encoding.ASCII.GetBytes("WAVE").Concat(chunks.SelectMany(c => c)).ToArray();
        // The RIFF size counts the body including its WAVE tag; the not RIFF shape writes RIFX as
        // the id instead.
        return Encoding.ASCII.GetBytes(shape == "not RIFF" ? "RIFX" : "RIFF").Concat(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void TheDisplayPlaysItsEntranceWithSoundOnlyOutsideARun(bool inRun)
    {
        Load();
        if (inRun) StartRun();
        GameObject display = StandInGame.ShowDisplay(SurvivorCatalog.FindSurvivorDef("Doctrine"));
        var pose = display.GetComponentInChildren<DoctrinePose>();
        Renderer renderer = pose.GetComponent<CharacterModel>().baseRendererInfos[0].renderer;
        // Starts is compared as a difference from here; sound is how many starts each audible
        // moment adds: none inside a run, one outside.
        int starts = WeaponAudio.Starts, sound = inRun ? 0 : 1;
        StandInEngine.Step();
        SoftGlow[] mist = display.GetComponentsInChildren<SoftGlow>(true).Where(g => g.name == "DoctrineEntranceMist").ToArray();
        Assert.Equal(sound, WeaponAudio.Starts - starts);
        Assert.Equal(-1f, pose.transform.forward.z, 3);
        Assert.False(renderer.enabled);
        Assert.Equal(12, mist.Count(m => m.gameObject.activeSelf && m.opacity == 1f));

        // Subtracting EntranceAge lands at exactly 1.2 s into the entrance, however far the first
        // step went.
        StandInEngine.Advance(1.2f - pose.EntranceAge);
        Assert.True(renderer.enabled);
        Assert.All(mist, m => Assert.Equal(.5f, m.opacity, .03f));
        StandInEngine.Advance(.8f);
        Assert.DoesNotContain(mist, m => m.gameObject.activeSelf);

        // At 4.15 s the pose has turned to face +z without a second start; that start comes within
        // the next .1 s.
        StandInEngine.Advance(4.15f - pose.EntranceAge);
        Assert.Equal(1f, pose.transform.forward.z, 3);
        Assert.Equal(sound, WeaponAudio.Starts - starts);
        StandInEngine.Advance(.1f);
        Assert.Equal(2 * sound, WeaponAudio.Starts - starts);
    }

    [Theory]
    [InlineData(false, "Play_railgunner_m1_fire", "Play_huntress_R_snipe_readyBow", "Play_railgunner_m2_fire", "Play_huntress_shift_start", "Play_mage_R_lightningBlast", "Play_engi_R_activate")]
    [InlineData(true, "Play_Doctrine_Primary", "Play_Doctrine_Infuse", "Play_Doctrine_InfusedShot", "Play_Doctrine_Momentum", "Play_Doctrine_Deliverance", "Play_Doctrine_Drones")]
    public void EachSkillPostsItsCueAtTheBody(bool customBank, params string[] cues)
    {
        Load(customBank);
        StartRun();
        var ally = Spawn(TeamIndex.Player, new Vector3(4, 1, 0), true);
        StandInGame.AimAt(new Vector3(0, 1, 20));
        var at = new List<Vector3>();
        // Presses in cue order: primary; secondary, then primary .2 s later; utility; special;
        // equipment aimed at the ally.
        foreach (Action press in new Action[] {
            () => Input.primary = true,
            () => { Input.secondary = true; StandInEngine.Advance(.2f); Input.primary = true; },
            () => Input.utility = true,
            () => Input.special = true,
            () => { StandInGame.AimAt(ally.corePosition); Input.equipment = true; } })
        {
            // The body's position as each press begins is where that press's cues are expected.
            at.Add(player.corePosition);
            Press(press, 3f);
        }
        var posted = AkSoundEngine.Events.Where(e => !e.name.Contains("UltimateVoice")).ToList();
        Assert.Equal(cues, posted.Select(e => e.name));
        // The infuse cue and the infused shot come from the same press; the shot sounds at the hand.
        Vector3[] where = { at[0], at[1], at[1], at[2], at[3], at[4] };
        for (int i = 0; i < cues.Length; i++) Assert.True(Vector3.Distance(where[i], posted[i].position) < 1f, cues[i]);
        // Every cue is posted at .65 × 1.5 = .975, the same factor the expected hit sounds carry
        // below.
        Assert.All(posted, e => Assert.Equal(.65f * 1.5f, e.volume, 4));
        Assert.Equal(customBank ? 1 : 0, AkSoundEngine.Events.Count(e => e.name == "Play_Doctrine_UltimateVoice"));
    }

    [Theory]
    [InlineData("EnableSkillSounds")]
    [InlineData("SkillVolume")]
    public void SkillSoundsOffOrAtZeroPostNothing(string setting)
    {
        Load();
        MarkClips();
        if (setting == "EnableSkillSounds") Plugin.EnableAudio.Value = false; else Plugin.AudioVolume.Value = 0f;
        StartRun();
        var enemy = Spawn(TeamIndex.Monster, new Vector3(0, 1, 20));
        StandInGame.AimAt(enemy.corePosition);
        Press(() => Input.primary = true);
        Press(() => Input.secondary = true);
        // The enemy lost health, so the silence below comes from the setting and not from a miss.
        Assert.True(enemy.healthComponent.health < enemy.maxHealth);
        Assert.Empty(AkSoundEngine.Events);
        Assert.Equal(0, Peak(2));
    }

    [Theory]
    [InlineData(false, false, .1)]
    [InlineData(false, true, .2)]
    [InlineData(true, false, .3)]
    public void AShotThatHitMixesItsClipIntoTheDevice(bool infused, bool atAlly, double clip)
    {
        Load();
        MarkClips();
        StartRun();
        var target = Spawn(atAlly ? TeamIndex.Player : TeamIndex.Monster, new Vector3(0, 1, 20));
        // With atAlly the target is a damaged ally and the expected clip is the healing one, .2.
        if (atAlly) target.healthComponent.TakeDamage(new DamageInfo { damage = 60f, position = target.corePosition });
        StandInEngine.Advance(.1f);
        StandInGame.AimAt(target.corePosition);
        Press(() => { if (infused) { Input.secondary = true; StandInEngine.Advance(.2f); } Input.primary = true; });
        // The plain shot expects .1 × .65 × .975 = .063375. Out compresses that to about .0620 and
        // scales it to about 2031.5, which must be within 1 of the peak.
        Assert.Equal(Out(clip * .65 * .975), Peak(2), 1.0);
    }

    // The hit sound fades from 10 m to 65 m, the voice from 10 m to 55 m; both follow the game's master and SFX volume.
    [Theory]
    [InlineData(5, "100", "100", 1, 1.3)]
    [InlineData(32.5, "100", "100", (65 - 32.5) / 55, 1.3 * .5)]
    [InlineData(60, "100", "100", 5 / 55.0, 0)]
    [InlineData(65, "100", "100", 0, 0)]
    [InlineData(5, "0", "100", 0, 0)]
    [InlineData(5, "100", "0", 0, 0)]
    [InlineData(5, "50", "100", .5, 1.3 * .5)]
    public void SoundsFadeWithDistanceAndFollowTheGameVolume(float distance, string master, string sfx, double hit, double voice)
    {
        File.WriteAllBytes(LocalWav, Wav("ok", 1));
        Load();
        MarkClips();
        StartRun();
        AudioManager.cvVolumeMaster.SetString(master);
        AudioManager.cvVolumeSfx.SetString(sfx);
        StandInEngine.Advance(.1f);
        Vector3 at = listener.position + Vector3.right * distance;
        WeaponAudio.Play(false, false, at, 1f);
        Assert.Equal(voice > 0, LocalVoice.Play(at));
        // At 32.5 m the hit keeps (65 - 32.5) / 55 ≈ .591 of its level, and the voice keeps 1.3 ×
        // .5, halfway through its 10 to 55 m fade.
        Assert.Equal(Out(.1 * hit * .975), Peak(2), 1.0);
        // The voice is not compressed: the WAV's 10000 is scaled by the gain, giving 13000 within
        // 10 m.
        Assert.Equal(10000 * voice, Peak(1), 1.0);
    }

    [Fact]
    public void DeliverancePlaysTheUltimateVoiceThroughTheDevice()
    {
        File.WriteAllBytes(LocalWav, Wav("ok", 1));
        Load();
        StartRun();
        int completions = LocalVoice.Completions;
        StandInGame.AimAt(new Vector3(0, 1, 20));
        Press(() => Input.special = true, .1f);
        // Exactly one mono entry arrives: the WAV's 4800 frames at 13000, which is its 10000 at
        // the full 1.3 gain.
        var voice = Assert.Single(Received(1));
        Assert.Equal(4800, voice.Length);
        Assert.All(voice, s => Assert.Equal(13000, s));
        StandInEngine.Step();
        Assert.Equal(completions + 1, LocalVoice.Completions);
    }

    [Fact]
    public void ANewUltimateVoiceStopsThePrevious()
    {
        File.WriteAllBytes(LocalWav, Wav("ok", 1));
        Load();
        StartRun();
        Assert.True(LocalVoice.Play(listener.position));
        // The second play replaces the first: only one mono entry reaches the device and only one
        // completion follows.
        Assert.True(LocalVoice.Play(listener.position));
        int completions = LocalVoice.Completions;
        Assert.Single(Received(1));
        StandInEngine.Step();
        Assert.Equal(completions + 1, LocalVoice.Completions);
    }

    [Theory]
    [InlineData("ok", null, null)]
    [InlineData("padded", null, null)]
    [InlineData("channels", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("rate", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("bits", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("float", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("data first", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("split frame", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("over 10 s", "PCM16 mono 48kHz <=10s required", "48k stereo PCM16 <=10s required")]
    [InlineData("overrun", "WAV chunk bounds", "chunk")]
    [InlineData("no data", "No PCM data", "No samples")]
    [InlineData("not RIFF", "RIFF required", "RIFF")]
    public void TheWavReadersCheckFormatAndChunks(string shape, string voiceError, string weaponError)
    {
        // The voice reader gets a mono file and the weapon reader a stereo one, so the channels
        // shape gives each reader the count it rejects.
        File.WriteAllBytes(LocalWav, Wav(shape, 1));
        Load();
        StartRun();
        Assert.Equal(voiceError == null, LocalVoice.Play(listener.position));
        if (voiceError != null) Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Original voice unavailable: " + voiceError));

        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
        File.WriteAllBytes(path, Wav(shape, 2));
        try
        {
            // A valid stereo file reads as 9600 floats (4800 frames × 2 channels), each 10000 /
            // 32768.
            if (weaponError != null) Assert.Equal(weaponError, Assert.Throws<InvalidDataException>(() => WeaponAudio.Read(path)).Message);
            else Assert.Equal(Enumerable.Repeat(10000 / 32768f, 9600), WeaponAudio.Read(path));
        }
        finally { File.Delete(path); }
    }
}

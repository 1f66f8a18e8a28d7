// Stand-in for the Wwise sound engine the game uses (AkSoundEngine, AkBankManager, AkGameObj,
// AkAudioListener, AKRESULT). Nothing sounds: it keeps the loaded banks and every posted event
// (name, game object, its position and output volume) so tests can read them.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public enum AKRESULT { AK_Success = 1, AK_Fail = 2 }

public sealed class AkGameObj : MonoBehaviour { }

public sealed class AkAudioListener : MonoBehaviour { }

public static class AkSoundEngine
{
    public sealed class Posted
    {
        public string name; public GameObject gameObject; public Vector3 position; public float volume = 1f; public uint playingId; public bool stopped;
    }

    public static readonly List<string> Banks = new List<string>();
    public static readonly List<Posted> Events = new List<Posted>();
    static readonly Dictionary<uint, string> bankIds = new Dictionary<uint, string>();
    static readonly Dictionary<GameObject, float> volumes = new Dictionary<GameObject, float>();
    static uint nextId;

    static AkSoundEngine() { StandInEngine.onReset += () => { Banks.Clear(); Events.Clear(); bankIds.Clear(); volumes.Clear(); }; }

    public static bool IsInitialized() => true;

    public static AKRESULT LoadBank(string path, out uint id)
    {
        id = 0;
        if (!File.Exists(path)) return AKRESULT.AK_Fail;
        id = ++nextId; bankIds[id] = path; Banks.Add(path);
        return AKRESULT.AK_Success;
    }

    public static AKRESULT UnloadBank(uint id, IntPtr memory)
    {
        if (!bankIds.Remove(id, out string path)) return AKRESULT.AK_Fail;
        Banks.Remove(path);
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string name, GameObject gameObject)
    {
        var posted = new Posted { name = name, gameObject = gameObject, position = gameObject.transform.position, playingId = ++nextId };
        if (volumes.TryGetValue(gameObject, out float volume)) posted.volume = volume;
        Events.Add(posted);
        return posted.playingId;
    }

    public static void StopPlayingID(uint playingId)
    {
        foreach (var e in Events) if (e.playingId == playingId) e.stopped = true;
    }

    /// <summary>
    /// Does nothing, so each Posted keeps the position its object had when the event was posted; in
    /// Wwise this call moves the emitter.
    /// </summary>
    public static AKRESULT SetObjectPosition(GameObject gameObject, Transform transform) => AKRESULT.AK_Success;

    public static AKRESULT SetGameObjectOutputBusVolume(GameObject emitter, GameObject listener, float volume)
    {
        volumes[emitter] = volume;
        foreach (var e in Events) if (e.gameObject == emitter) e.volume = volume;
        return AKRESULT.AK_Success;
    }
}

public static class AkBankManager
{
    public static void LoadBank(string name, bool decodeBank, bool saveDecodedBank) => AkSoundEngine.Banks.Add(name);
    public static void UnloadBank(string name) => AkSoundEngine.Banks.Remove(name);
}

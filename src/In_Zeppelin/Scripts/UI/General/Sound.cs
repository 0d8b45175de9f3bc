/*
 * Immediate keys go straight to Played, while keys with a positive delay wait in a private list
 * until PlaySounds moves them over. Music, ambients and volumes are only stored.
 */
using System.Collections.Generic;
using UnityEngine;

// The audio device can't be had headless: this keeps what the game asks to play, and plays nothing.
public class Sound
{
    public bool WaitBetweenTracks;
    public string Music = string.Empty;
    public List<string> Ambients = new List<string>();
    public List<string> Played = new List<string>();
    public Dictionary<SoundGroup, float> Volumes = new Dictionary<SoundGroup, float>();

    readonly List<string> delayed = new List<string>();

    public void Play(string key, SoundGroup group = SoundGroup.UI, bool looped = false, float delay = 0f, bool unique = false, string tag = "")
    {
        // unique compares only against the last played key, not against any still-delayed ones.
        if (unique && Played.Count > 0 && Played[Played.Count - 1] == key)
            return;
        if (delay > 0f)
            delayed.Add(key);
        else
            Played.Add(key);
        // Drops the oldest entry to keep Played near 100. PlaySounds appends without trimming, so
        // the count can exceed 100 until the next Play.
        if (Played.Count > 100)
            Played.RemoveAt(0);
    }

    public void PlaySounds()
    {
        Played.AddRange(delayed);
        delayed.Clear();
    }

    public void PlayRandomSound(string key, SoundGroup group)
    {
        // Range(0, 4) on ints gives 0..3, so the key becomes one of key_0 to key_3.
        Play(key + "_" + Random.Range(0, 4), group);
    }

    public void ActiveMusic(string key)
    {
        Music = key;
    }

    public void AddAmbient(string key)
    {
        if (!Ambients.Contains(key))
            Ambients.Add(key);
    }

    public void SetVolume(SoundGroup group, float volume)
    {
        Volumes[group] = volume;
    }
}

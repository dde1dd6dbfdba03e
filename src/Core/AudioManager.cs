/*
 * Loads music, ambient and sound-effect files from an Audio folder under the assets path and plays
 * them through MonoGame's MediaPlayer and SoundEffect APIs. LoadContent fills a shuffled song list
 * and two name-keyed sound banks, then flags a pending start that the next Update turns into
 * playback. Update must run every frame, because it is what moves on to the next song once
 * MediaPlayer reports Stopped. Ambient sounds are looped instances created per name on first use
 * and then reused.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

namespace Buildaria.Core;

/// <summary>
/// Manages all audio: shuffled background music playlist, looping ambient sound layers,
/// and one-shot sound effects. Call Update() once per frame to keep the music playing.
/// </summary>
public class AudioManager
{
    // ── Background music ──────────────────────────────────────────────────────

    private readonly List<Song> _songs = new();
    /// <summary>
    /// Starts at -1 so the first PlayNextSong lands on 0. With three songs the index runs 0, 1, 2,
    /// 0, and each return to 0 reshuffles the list first, including the very first play.
    /// </summary>
    private int _musicIndex = -1;

    public bool MusicEnabled { get; private set; } = true;
    public bool SfxEnabled { get; private set; } = true;

    /// <summary>Applied to MediaPlayer immediately and on every Play() call.</summary>
    private float _musicVolume = 0.7f;
    public float MusicVolume
    {
        get => _musicVolume;
        set
        {
            _musicVolume = Math.Clamp(value, 0f, 1f);
            // The clamped value is stored even if MediaPlayer throws, and PlayNextSong reapplies
            // it before each song.
            try { MediaPlayer.Volume = _musicVolume; } catch { }
        }
    }

    /// <summary>Applied live to all running ambient instances and used for new starts.</summary>
    private float _ambientVolume = 0.5f;
    public float AmbientVolume
    {
        get => _ambientVolume;
        set
        {
            _ambientVolume = Math.Clamp(value, 0f, 1f);
            // Pushes the new volume to every live ambient instance and skips disposed ones;
            // instances created later get it in PlayAmbient.
            foreach (var instance in _ambientInstances.Values)
                if (!instance.IsDisposed)
                    instance.Volume = _ambientVolume;
        }
    }

    private float _sfxVolume = 1.0f;
    public float SfxVolume
    {
        get => _sfxVolume;
        // The value is only stored here; PlaySfx reads it on each call, so a change affects later
        // effects, not ones already playing.
        set => _sfxVolume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// Set only after MediaPlayer.Play succeeds and cleared by StopMusic, so Update auto-advances
    /// only while a playlist is actually running.
    /// </summary>
    private bool _musicActive;
    private bool _musicPendingStart;

    // ── Load ──────────────────────────────────────────────────────────────────

    private readonly Dictionary<string, SoundEffect> _ambientBank = new();
    private readonly Dictionary<string, SoundEffectInstance> _ambientInstances = new();
    private readonly Dictionary<string, SoundEffect> _sfxBank = new();

    public void LoadContent(string assetsPath, Action<string>? onProgress = null)
    {
        var audioPath = Path.Combine(assetsPath, "Audio");
        if (!Directory.Exists(audioPath)) return;

        LoadMusicFiles(Path.Combine(audioPath, "Music"), onProgress);
        LoadSoundBank(_ambientBank, Path.Combine(audioPath, "Ambient"), "ambient", onProgress);
        LoadSoundBank(_sfxBank, Path.Combine(audioPath, "SFX"), "SFX", onProgress);

        if (_songs.Count > 0)
            _musicPendingStart = true;
    }

    private void LoadMusicFiles(string musicPath, Action<string>? onProgress)
    {
        if (!Directory.Exists(musicPath)) return;

        var files = Directory.GetFiles(musicPath)
            .Where(IsAudioFile)
            .OrderBy(f => f)
            .ToArray();

        for (int i = 0; i < files.Length; i++)
        {
            var name = Path.GetFileNameWithoutExtension(files[i]);
            onProgress?.Invoke($"Loading music... ({name} {i + 1}/{files.Length})");
            // Files that fail to load are skipped, so the song count can be lower than
            // files.Length.
            try { _songs.Add(Song.FromUri(name, new Uri(Path.GetFullPath(files[i])))); }
            catch { /* unsupported format — skip silently */ }
        }

        Shuffle(_songs);
    }

    private static void LoadSoundBank(Dictionary<string, SoundEffect> bank, string folder, string label, Action<string>? onProgress)
    {
        if (!Directory.Exists(folder)) return;
        var files = Directory.GetFiles(folder).Where(IsAudioFile).ToArray();
        for (int i = 0; i < files.Length; i++)
        {
            var name = Path.GetFileNameWithoutExtension(files[i]);
            onProgress?.Invoke($"Loading {label}... ({name} {i + 1}/{files.Length})");
            // A later file with the same base name, such as a .wav and an .ogg, overwrites the
            // earlier entry; the using disposes the stream after FromStream has read it.
            try { using var fs = File.OpenRead(files[i]); bank[name] = SoundEffect.FromStream(fs); }
            catch { /* unsupported format — skip silently */ }
        }
    }

    // ── Per-frame update ──────────────────────────────────────────────────────

    public void Update()
    {
        if (_musicPendingStart && MusicEnabled)
        {
            _musicPendingStart = false;
            PlayNextSong();
            // Returns so the Stopped check below is not made in the same frame the song was
            // started.
            return;
        }

        if (_musicActive && MusicEnabled)
        {
            try
            {
                // Only Stopped advances: with IsRepeating off, a finished song stops, while a
                // paused song reports Paused and is left alone.
                if (MediaPlayer.State == MediaState.Stopped)
                    PlayNextSong();
            }
            catch { }
        }
    }

    // ── Sound effects ─────────────────────────────────────────────────────────

    public void PlaySfx(string name, float pitchVariance = 0f)
    {
        if (!SfxEnabled) return;
        if (!_sfxBank.TryGetValue(name, out var sfx)) return;
        // Pitch is uniform within plus or minus pitchVariance: a variance of 0.2 and a roll of
        // 0.75 give (1.5 - 1) * 0.2 = 0.1.
        float pitch = pitchVariance > 0f ? (System.Random.Shared.NextSingle() * 2f - 1f) * pitchVariance : 0f;
        sfx.Play(_sfxVolume, Math.Clamp(pitch, -1f, 1f), 0f);
    }

    // ── Ambient sound ─────────────────────────────────────────────────────────

    public void PlayAmbient(string name)
    {
        // A missing or disposed instance is rebuilt from the bank; a name absent from the bank
        // returns silently.
        if (!_ambientInstances.TryGetValue(name, out var instance) || instance.IsDisposed)
        {
            if (!_ambientBank.TryGetValue(name, out var sfx)) return;
            instance = sfx.CreateInstance();
            instance.IsLooped = true;
            _ambientInstances[name] = instance;
        }
        instance.Volume = _ambientVolume;
        // Checking State lets callers invoke this every frame without restarting the loop.
        if (instance.State != SoundState.Playing)
            instance.Play();
    }

    public void StopAmbient(string name)
    {
        if (_ambientInstances.TryGetValue(name, out var instance) && !instance.IsDisposed)
            instance.Stop();
    }

    public void StopAllAmbient()
    {
        foreach (var instance in _ambientInstances.Values)
            if (!instance.IsDisposed)
                instance.Stop();
    }

    // ── Public API ────────────────────────────────────────────────────────────

    public void PauseMusic()  { try { MediaPlayer.Pause();  } catch { } }
    public void ResumeMusic() { if (MusicEnabled) try { MediaPlayer.Resume(); } catch { } }
    /// <summary>
    /// Clearing _musicActive first keeps Update from treating the resulting Stopped state as a
    /// finished song.
    /// </summary>
    public void StopMusic()   { _musicActive = false; try { MediaPlayer.Stop(); } catch { } }

    public void SetMusicEnabled(bool enabled)
    {
        MusicEnabled = enabled;
        // Enabling starts the next song in the queue rather than resuming the previous one.
        if (!enabled) StopMusic();
        else if (_songs.Count > 0) PlayNextSong();
    }

    public void SetSfxEnabled(bool enabled) => SfxEnabled = enabled;

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void PlayNextSong()
    {
        if (_songs.Count == 0) return;
        _musicIndex = (_musicIndex + 1) % _songs.Count;
        if (_musicIndex == 0) Shuffle(_songs);
        try
        {
            MediaPlayer.IsRepeating = false; // one song at a time; Update() advances the queue
            MediaPlayer.Volume = _musicVolume;
            MediaPlayer.Play(_songs[_musicIndex]);
            _musicActive = true;
        }
        catch { _musicActive = false; }
    }

    private static bool IsAudioFile(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        return ext is ".wav" or ".ogg" or ".mp3";
    }

    private static void Shuffle<T>(List<T> list)
    {
        // Fisher-Yates shuffle in place: j is drawn from 0 to i inclusive, so each element may
        // also stay where it is.
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = System.Random.Shared.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }
}

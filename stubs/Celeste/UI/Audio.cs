// Stand-in for Celeste's Audio (FMOD Studio wrapper) and FMOD.Studio.EventInstance: no sound, every event goes to the trace.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using FMOD.Studio;

namespace FMOD {
    public enum RESULT { OK, ERR_INVALID_HANDLE }
}

namespace FMOD.Studio {
    public enum STOP_MODE { ALLOWFADEOUT, IMMEDIATE }

    public class EventInstance {
        public readonly string Path;
        private bool playing, released;

        public EventInstance(string path) {
            Path = path;
        }

        public bool IsPlaying => playing && !released;

        public FMOD.RESULT start() {
            if (released)
                return FMOD.RESULT.ERR_INVALID_HANDLE;
            playing = true;
            return FMOD.RESULT.OK;
        }

        /// <summary>
        /// The mode is ignored and the event stops at once; in FMOD, ALLOWFADEOUT lets the event
        /// fade out first.
        /// </summary>
        public FMOD.RESULT stop(STOP_MODE mode) {
            if (playing && !released)
                Celeste.Trace.Log("audio stop " + Path);
            playing = false;
            return FMOD.RESULT.OK;
        }

        public FMOD.RESULT release() {
            released = true;
            return FMOD.RESULT.OK;
        }

        /// <summary>
        /// No paused state is kept in this stub, so pausing changes nothing about IsPlaying; FMOD
        /// actually pauses or resumes the event.
        /// </summary>
        public FMOD.RESULT setPaused(bool value) => released ? FMOD.RESULT.ERR_INVALID_HANDLE : FMOD.RESULT.OK;

        /// <summary>
        /// The value is not stored in this stub; FMOD sets the named parameter on the event.
        /// </summary>
        public FMOD.RESULT setParameterValue(string name, float value) => released ? FMOD.RESULT.ERR_INVALID_HANDLE : FMOD.RESULT.OK;
    }
}

namespace Celeste {
    public static class Audio {
        public static EventInstance CurrentMusicEventInstance { get; private set; }
        public static EventInstance CurrentAmbienceEventInstance { get; private set; }
        private static readonly Dictionary<string, float> musicParams = new Dictionary<string, float>();
        private static readonly Dictionary<string, bool> pausedBuses = new Dictionary<string, bool>();
        private static bool pauseMusic;

        public static string CurrentMusic => CurrentMusicEventInstance?.Path ?? "";
        public static string CurrentAmbience => CurrentAmbienceEventInstance?.Path ?? "";

        public static bool PauseMusic {
            get => pauseMusic;
            set {
                if (pauseMusic != value)
                    Trace.Log("audio pausemusic " + (value ? "true" : "false"));
                pauseMusic = value;
            }
        }

        public static void Reset() {
            CurrentMusicEventInstance = CurrentAmbienceEventInstance = null;
            musicParams.Clear();
            pausedBuses.Clear();
            pauseMusic = false;
        }

        public static EventInstance Play(string path) => Start("play", path);
        /// <summary>
        /// The position is ignored in this stub; the game places the event in 3D at that point.
        /// </summary>
        public static EventInstance Play(string path, Vector2 position) => Start("play", path);

        public static EventInstance Play(string path, Vector2 position, string param, float value) {
            EventInstance instance = Start("play", path);
            SetParameter(instance, param, value);
            return instance;
        }
        /// <summary>
        /// The position is ignored here too, so the loop plays like Play with no placement.
        /// </summary>
        public static EventInstance Loop(string path, Vector2 position) => Start("loop", path);

        private static EventInstance Start(string kind, string path) {
            if (string.IsNullOrEmpty(path))
                return null;
            Trace.Log("audio " + kind + " " + path);
            EventInstance instance = new EventInstance(path);
            instance.start();
            return instance;
        }

        public static void Stop(EventInstance instance, bool allowFadeOut = true) {
            if (instance != null) {
                instance.stop(allowFadeOut ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
                instance.release();
            }
        }

        public static void Pause(EventInstance instance) {
            instance?.setPaused(true);
        }

        public static void Resume(EventInstance instance) {
            instance?.setPaused(false);
        }

        public static void SetParameter(EventInstance instance, string param, float value) {
            instance?.setParameterValue(param, value);
        }

        private static bool IsNone(string path) => string.IsNullOrEmpty(path) || path == "null" || path == "event:/none";

        public static bool SetMusic(string path, bool startPlaying = true, bool allowFadeOut = true) {
            if (IsNone(path)) {
                bool had = CurrentMusicEventInstance != null;
                if (had)
                    Trace.Log("audio music " + (string.IsNullOrEmpty(path) ? "none" : path));
                Stop(CurrentMusicEventInstance, allowFadeOut);
                CurrentMusicEventInstance = null;
                musicParams.Clear();
                return false;
            }
            if (string.Equals(CurrentMusic, path, StringComparison.OrdinalIgnoreCase))
                return false;
            Trace.Log("audio music " + path);
            Stop(CurrentMusicEventInstance, allowFadeOut);
            musicParams.Clear();
            CurrentMusicEventInstance = new EventInstance(path);
            if (startPlaying)
                CurrentMusicEventInstance.start();
            return true;
        }

        public static bool SetAmbience(string path, bool startPlaying = true) {
            if (IsNone(path)) {
                if (CurrentAmbienceEventInstance != null)
                    Trace.Log("audio ambience " + (string.IsNullOrEmpty(path) ? "none" : path));
                Stop(CurrentAmbienceEventInstance);
                CurrentAmbienceEventInstance = null;
                return false;
            }
            if (string.Equals(CurrentAmbience, path, StringComparison.OrdinalIgnoreCase))
                return false;
            Trace.Log("audio ambience " + path);
            Stop(CurrentAmbienceEventInstance);
            CurrentAmbienceEventInstance = new EventInstance(path);
            if (startPlaying)
                CurrentAmbienceEventInstance.start();
            return true;
        }

        public static void SetMusicParam(string param, float value) {
            if (musicParams.TryGetValue(param, out float old) && old == value)
                return;
            musicParams[param] = value;
            CurrentMusicEventInstance?.setParameterValue(param, value);
            Trace.Log("audio param " + param + "=" + value.ToString(CultureInfo.InvariantCulture));
        }

        public static EventInstance CreateSnapshot(string name, bool start = true) {
            Trace.Log("audio snapshot " + name);
            EventInstance snapshot = new EventInstance(name);
            if (start)
                snapshot.start();
            return snapshot;
        }

        public static void ReleaseSnapshot(EventInstance snapshot) {
            if (snapshot != null) {
                snapshot.stop(STOP_MODE.ALLOWFADEOUT);
                snapshot.release();
            }
        }

        public static bool BusPaused(string path, bool? pause = null) {
            if (pause.HasValue)
                pausedBuses[path] = pause.Value;
            return pausedBuses.TryGetValue(path, out bool paused) && paused;
        }
    }
}

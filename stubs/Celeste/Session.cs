// Stand-in for Celeste's Session (flags, room, respawn, keys, audio state) and its AudioState/AudioTrackState.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste {
    public class MEP {
        public string Key;
        public float Value;

        public MEP(string key, float value) {
            Key = key;
            Value = value;
        }
    }

    public class AudioTrackState {
        public string Event;
        public List<MEP> Parameters = new List<MEP>();

        public void SetProgress(int value) => Param("progress", value);

        public AudioTrackState Param(string key, float value) {
            MEP p = Parameters.Find(m => m.Key == key);
            if (p == null)
                Parameters.Add(new MEP(key, value));
            else
                p.Value = value;
            return this;
        }
    }

    public class AudioState {
        public AudioTrackState Music = new AudioTrackState();
        public AudioTrackState Ambience = new AudioTrackState();

        // Sets the session's music and ambience on the audio stand-in (which writes them to the trace).
        public void Apply(bool forceSixteenthNoteHack = false) {
            if (Music.Event != null) {
                Audio.SetMusic(Music.Event);
                foreach (MEP p in Music.Parameters)
                    Audio.SetMusicParam(p.Key, p.Value);
            }
            // Ambience parameters and forceSixteenthNoteHack are not used here, unlike the game,
            // which also applies the ambience track's parameters.
            if (Ambience.Event != null)
                Audio.SetAmbience(Ambience.Event);
        }
    }

    public class PlayerInventory {
        public int Dashes = 1;
        public bool DreamDash = true;
    }

    public class Session {
        public AreaKey Area;
        public string Level;
        public HashSet<string> Flags = new HashSet<string>();
        public HashSet<EntityID> DoNotLoad = new HashSet<EntityID>();
        public HashSet<EntityID> Keys = new HashSet<EntityID>();
        public Vector2? RespawnPoint;
        public bool StartedFromBeginning;
        public AudioState Audio = new AudioState();
        public PlayerInventory Inventory = new PlayerInventory();
        public bool GrabbedGolden;
        public float LightingAlphaAdd;

        public Session(AreaKey area) {
            Area = area;
            foreach (Mod.EverestModule m in Mod.Everest.Modules)
                Mod.Everest.NewSession(m);
            Level = MapData?.Levels.Count > 0 ? MapData.Levels[0].Name : null;
        }

        public MapData MapData => AreaData.Get(Area)?.Mode[(int)Area.Mode].MapData;
        public LevelData LevelData => MapData?.Get(Level);

        public bool GetFlag(string flag) => Flags.Contains(flag);

        public void SetFlag(string flag, bool value = true) {
            // Logs to the trace only when the set actually changes; the game's SetFlag just adds
            // or removes the flag.
            bool changed = value ? Flags.Add(flag) : Flags.Remove(flag);
            if (changed)
                Trace.Log("flag " + flag + "=" + (value ? "true" : "false"));
        }

        /// <summary>
        /// Empty in this stub; the game stores the current dash count here as the room's starting
        /// dashes.
        /// </summary>
        public void UpdateLevelStartDashes() { }
    }
}

// Stand-in for Celeste's AreaKey, AreaMode, AreaData (registered chapters and their maps) and AreaStats.
using System.Collections.Generic;

namespace Celeste {
    public enum AreaMode { Normal, BSide, CSide }

    public struct AreaKey {
        public int ID;
        public AreaMode Mode;

        public AreaKey(int id, AreaMode mode = AreaMode.Normal) {
            ID = id;
            Mode = mode;
        }

        public string SID => AreaData.Get(ID)?.SID;

        public override string ToString() => SID + " " + Mode;
    }

    public static class AreaKeyExt {
        public static string GetSID(this AreaKey key) => key.SID;
    }

    public class ModeProperties {
        public MapData MapData;
    }

    public class AreaData {
        public static List<AreaData> Areas = new List<AreaData>();

        public int ID;
        public string SID;
        public string Icon = "areas/null";
        public float DarknessAlpha = 0.05f;
        public ModeProperties[] Mode = { new ModeProperties(), new ModeProperties(), new ModeProperties() };

        // The vanilla prologue sits at ID 0 like in the game (save data reads Areas_Safe[0]).
        public static void Load() {
            // Only the prologue is registered, and only into an empty list; Celeste's own Load
            // fills in every vanilla chapter.
            if (Areas.Count == 0)
                Register("Celeste/0-Intro");
        }

        public static AreaData Register(string sid) {
            AreaData data = Get(sid);
            if (data == null) {
                data = new AreaData { ID = Areas.Count, SID = sid };
                Areas.Add(data);
            }
            return data;
        }

        public static AreaData Get(int id) => id >= 0 && id < Areas.Count ? Areas[id] : null;
        public static AreaData Get(AreaKey key) => Get(key.ID);
        public static AreaData Get(string sid) => Areas.Find(a => a.SID == sid);

        public AreaKey ToKey(AreaMode mode = AreaMode.Normal) => new AreaKey(ID, mode);
    }

    public class AreaModeStats {
        public bool Completed;
    }

    public class AreaStats {
        public AreaModeStats[] Modes = { new AreaModeStats(), new AreaModeStats(), new AreaModeStats() };

        /// <summary>
        /// The id is ignored in this stub; Celeste's AreaStats keeps it as its ID.
        /// </summary>
        public AreaStats(int id) { }
    }
}

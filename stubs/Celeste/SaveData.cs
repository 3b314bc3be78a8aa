// Stand-in for Celeste's SaveData: assists and per-area completion stats.
using System.Collections.Generic;

namespace Celeste {
    public struct Assists {
        public bool DashAssist;
    }

    public class SaveData {
        public static SaveData Instance;

        public Assists Assists;
        private readonly List<AreaStats> areas = new List<AreaStats>();

        public List<AreaStats> Areas_Safe {
            get {
                while (areas.Count < AreaData.Areas.Count)
                    areas.Add(new AreaStats(areas.Count));
                return areas;
            }
        }

        public AreaStats GetAreaStatsFor(AreaKey key) {
            List<AreaStats> list = Areas_Safe;
            return key.ID >= 0 && key.ID < list.Count ? list[key.ID] : null;
        }

        public void RegisterCompletion(Session session) {
            // Only marks the mode completed; the game also records time, deaths and other stats.
            GetAreaStatsFor(session.Area).Modes[(int)session.Area.Mode].Completed = true;
        }
    }
}

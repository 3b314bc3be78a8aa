// Stand-in for Celeste's map data: MapData (rooms, backdrops), LevelData (one room), EntityData, EntityID.
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;

namespace Celeste {
    public struct EntityID : IEquatable<EntityID> {
        public string Level;
        public int ID;

        public EntityID(string level, int entityId) {
            Level = level;
            ID = entityId;
        }

        public bool Equals(EntityID other) => Level == other.Level && ID == other.ID;
        public override bool Equals(object obj) => obj is EntityID e && Equals(e);
        public override int GetHashCode() => (Level ?? "").GetHashCode() * 31 + ID;
        public override string ToString() => Level + ":" + ID;
    }

    public class EntityData {
        public int ID;
        public string Name;
        public LevelData Level;
        public Vector2 Position;
        public Vector2[] Nodes = new Vector2[0];
        public int Width, Height;
        public Dictionary<string, object> Values = new Dictionary<string, object>();

        public string Attr(string key, string defaultValue = "") =>
            Values.TryGetValue(key, out object v) && v != null ? v.ToString() : defaultValue;

        public bool Bool(string key, bool defaultValue = false) =>
            Values.TryGetValue(key, out object v) && bool.TryParse(v.ToString(), out bool b) ? b : defaultValue;

        public float Float(string key, float defaultValue = 0f) =>
            Values.TryGetValue(key, out object v) && float.TryParse(v.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;

        public int Int(string key, int defaultValue = 0) =>
            Values.TryGetValue(key, out object v) && int.TryParse(v.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : defaultValue;

        public Vector2[] NodesOffset(Vector2 offset) {
            Vector2[] nodes = new Vector2[Nodes.Length];
            for (int i = 0; i < Nodes.Length; i++)
                nodes[i] = Nodes[i] + offset;
            return nodes;
        }
    }

    public class LevelData {
        public string Name;
        public Rectangle Bounds;
        public List<Vector2> Spawns = new List<Vector2>();
        public List<EntityData> Entities = new List<EntityData>();
        public List<EntityData> Triggers = new List<EntityData>();
        public List<Rectangle> Solids = new List<Rectangle>();

        public Vector2 Position => new Vector2(Bounds.X, Bounds.Y);
    }

    public class BackdropData {
        public bool Foreground;
        public string Tag;
    }

    public class MapData {
        public List<LevelData> Levels = new List<LevelData>();
        public List<BackdropData> Backdrops = new List<BackdropData>();

        /// <summary>
        /// Empty in this stub, so rooms and backdrops are added to the lists afterwards. The game's
        /// constructor loads the area's map from its file instead.
        /// </summary>
        public MapData(AreaKey area) { }

        public LevelData Get(string name) => Levels.Find(l => l.Name == name);
    }
}

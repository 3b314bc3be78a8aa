// Stand-in's scenario reader: the text format of HOST.md (area, flags, rooms, solids, spawns, entities, nodes, backdrops, input script).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Microsoft.Xna.Framework;

namespace Celeste {
    public class Scenario {
        public class InputLine {
            public int Frames;
            public string[] Buttons;
        }

        public string SID;
        public AreaMode Mode = AreaMode.Normal;
        public bool Fresh = true;
        public List<string> Flags = new List<string>();
        public List<LevelData> Rooms = new List<LevelData>();
        public List<BackdropData> Backdrops = new List<BackdropData>();
        public List<InputLine> Input = new List<InputLine>();

        public static Scenario Parse(string text) {
            Scenario s = new Scenario();
            LevelData room = null;
            EntityData entity = null;
            bool input = false;
            int nextId = 1, lineNo = 0;
            foreach (string raw in text.Split('\n')) {
                lineNo++;
                string[] w = Words(StripComment(raw));
                if (w.Length == 0)
                    continue;
                try {
                    if (input) {
                        s.Input.Add(new InputLine { Frames = Int(w[0]), Buttons = w[1..] });
                        continue;
                    }
                    switch (w[0]) {
                        case "area":
                            s.SID = w[1];
                            if (w.Length > 2)
                                s.Mode = ParseMode(w[2]);
                            if (w.Length > 3)
                                s.Fresh = w[3] switch { "fresh" => true, "save" => false, _ => throw new FormatException("fresh or save expected") };
                            break;
                        case "flag":
                            s.Flags.Add(w[1]);
                            break;
                        case "room":
                            room = new LevelData { Name = w[1], Bounds = new Rectangle(Int(w[2]), Int(w[3]), Int(w[4]), Int(w[5])) };
                            s.Rooms.Add(room);
                            entity = null;
                            break;
                        case "solid":
                            Room(room).Solids.Add(new Rectangle(Int(w[1]), Int(w[2]), Int(w[3]), Int(w[4])));
                            break;
                        case "spawn":
                            Room(room).Spawns.Add(Room(room).Position + new Vector2(Float(w[1]), Float(w[2])));
                            break;
                        case "entity":
                            entity = new EntityData { ID = nextId++, Name = w[1], Level = Room(room), Position = new Vector2(Float(w[2]), Float(w[3])) };
                            for (int i = 4; i < w.Length; i++) {
                                int eq = w[i].IndexOf('=');
                                if (eq <= 0)
                                    throw new FormatException("key=value expected: " + w[i]);
                                string key = w[i].Substring(0, eq), value = w[i].Substring(eq + 1);
                                entity.Values[key] = value;
                                if (key == "width")
                                    entity.Width = Int(value);
                                else if (key == "height")
                                    entity.Height = Int(value);
                                else if (key == "id")
                                    entity.ID = Int(value);
                            }
                            room.Entities.Add(entity);
                            break;
                        case "node":
                            if (entity == null)
                                throw new FormatException("node without an entity");
                            Vector2[] nodes = new Vector2[entity.Nodes.Length + 1];
                            entity.Nodes.CopyTo(nodes, 0);
                            nodes[^1] = new Vector2(Float(w[1]), Float(w[2]));
                            entity.Nodes = nodes;
                            break;
                        case "backdrop":
                            s.Backdrops.Add(new BackdropData { Foreground = w[1] switch { "fg" => true, "bg" => false, _ => throw new FormatException("fg or bg expected") }, Tag = w[2] });
                            break;
                        case "input":
                            input = true;
                            break;
                        default:
                            throw new FormatException("unknown line kind " + w[0]);
                    }
                } catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException) {
                    throw new FormatException("scenario line " + lineNo + ": " + raw.Trim() + " (" + e.Message + ")");
                }
            }
            if (s.SID == null || s.Rooms.Count == 0)
                throw new FormatException("a scenario needs an area line and a room");
            return s;
        }

        // Registers the area (SID) with this scenario's map, as the game's AreaData would hold it.
        public AreaData Register() {
            AreaData area = AreaData.Register(SID);
            MapData map = new MapData(area.ToKey(Mode));
            map.Levels.AddRange(Rooms);
            map.Backdrops.AddRange(Backdrops);
            area.Mode[(int)Mode].MapData = map;
            return area;
        }

        private static LevelData Room(LevelData room) => room ?? throw new FormatException("no room line before this one");

        private static AreaMode ParseMode(string m) => m.ToLowerInvariant() switch {
            "normal" or "a" => AreaMode.Normal,
            "bside" or "b" => AreaMode.BSide,
            "cside" or "c" => AreaMode.CSide,
            _ => throw new FormatException("mode normal, bside or cside expected"),
        };

        private static int Int(string s) => int.Parse(s, NumberStyles.Integer, CultureInfo.InvariantCulture);

        private static float Float(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        // A '#' starts a comment at the start of a line or after a space, so values like color=#ff0000 stay.
        private static string StripComment(string line) {
            for (int i = 0; i < line.Length; i++)
                if (line[i] == '#' && (i == 0 || char.IsWhiteSpace(line[i - 1])))
                    return line.Substring(0, i);
            return line;
        }

        // Splits on spaces; double quotes keep spaces inside a value (text="two words").
        private static string[] Words(string line) {
            List<string> words = new List<string>();
            StringBuilder cur = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char c in line.Trim()) {
                if (c == '"') {
                    quoted = !quoted;
                    any = true;
                } else if (char.IsWhiteSpace(c) && !quoted) {
                    if (any)
                        words.Add(cur.ToString());
                    cur.Clear();
                    any = false;
                } else {
                    cur.Append(c);
                    any = true;
                }
            }
            if (any)
                words.Add(cur.ToString());
            return words.ToArray();
        }
    }
}

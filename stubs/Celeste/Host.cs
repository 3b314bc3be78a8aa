// The stand-in host: loads the mod like Everest, enters a scenario's area through LevelEnter.Go, steps frames with its input, prints the end state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public static class Host {
        public static Scenario Scenario;
        public static Session Session;
        public static int Frame;
        private static Level lastLevel;

        // The level being played (the last one when the scene has moved on, e.g. after area complete).
        public static Level Level {
            get {
                if (Engine.Scene is Level level)
                    lastLevel = level;
                return lastLevel;
            }
        }

        public static Player Player => Level?.Tracker.GetEntity<Player>();

        // Runs a scenario file from start to end: the example's whole program.
        public static void Run(string scenarioPath, string modRoot = null) {
            Start(File.ReadAllText(scenarioPath), modRoot);
            RunScript();
            foreach (string line in EndState())
                Console.WriteLine(line);
            Mod.Everest.UnloadMods();
        }

        // Folder holding everest.yaml: the given one, or the first found walking up from the program's folder or the current one.
        public static string FindModRoot(string modRoot = null) {
            if (modRoot != null)
                return Path.GetFullPath(modRoot);
            foreach (string start in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "everest.yaml")))
                        return d.FullName;
            throw new FileNotFoundException("no everest.yaml above " + AppContext.BaseDirectory);
        }

        // Loads the mod (once per process) and enters the scenario's area; returns once the first scene after the loader is on.
        public static void Start(string scenarioText, string modRoot = null) {
            // A previous scenario's scene ends without another update, so it is never stepped with this scenario's map.
            if (Engine.Scene != null) {
                Engine.Scene = null;
                Engine.FreezeTimer = 1f;
                Engine.Step();
            }
            Trace.Lines.Clear();
            if (Mod.Everest.Modules.Count == 0)
                Mod.Everest.LoadMod(FindModRoot(modRoot));
            Scenario = Scenario.Parse(scenarioText);
            AreaData area = Scenario.Register();
            SaveData.Instance = new SaveData();
            Audio.Reset();
            Engine.TimeRate = 1f;
            Engine.FreezeTimer = 0f;
            Glitch.Value = 0f;
            Distort.Anxiety = 0f;
            SetInput();
            Session = new Session(area.ToKey(Scenario.Mode)) { StartedFromBeginning = Scenario.Fresh };
            Session.Level = Scenario.Rooms[0].Name;
            foreach (string flag in Scenario.Flags)
                Session.Flags.Add(flag);
            lastLevel = null;
            Frame = 0;
            Scene before = Engine.Scene;
            LevelEnter.Go(Session, !Scenario.Fresh);
            for (int i = 0; i < 10 && (Engine.Scene == before || Engine.Scene is LevelLoader); i++)
                Engine.Step();
            _ = Level;
        }

        public static void RunScript() {
            foreach (Scenario.InputLine line in Scenario.Input)
                Step(line.Frames, line.Buttons);
            SetInput();
        }

        // Runs frames holding the named buttons (left right up down jump dash grab talk confirm cancel pause esc).
        public static void Step(int frames = 1, params string[] buttons) {
            for (int i = 0; i < frames; i++) {
                SetInput(buttons);
                Engine.Step();
                Frame++;
                _ = Level;
            }
        }

        public static void SetInput(params string[] buttons) {
            Settings s = Settings.Instance;
            foreach (Binding b in s.All)
                b.Held = false;
            foreach (string name in buttons)
                Button(s, name).Held = true;
            int x = (s.Right.Held ? 1 : 0) - (s.Left.Held ? 1 : 0), y = (s.Down.Held ? 1 : 0) - (s.Up.Held ? 1 : 0);
            Input.MoveX.Value = x;
            Input.MoveY.Value = y;
            Input.Aim.Value = x == 0 && y == 0 ? Vector2.Zero : Vector2.Normalize(new Vector2(x, y));
        }

        private static Binding Button(Settings s, string name) => name switch {
            "left" => s.Left, "right" => s.Right, "up" => s.Up, "down" => s.Down,
            "jump" => s.Jump, "dash" => s.Dash, "grab" => s.Grab, "talk" => s.Talk,
            "confirm" => s.Confirm, "cancel" => s.Cancel, "pause" => s.Pause, "esc" => s.ESC,
            _ => throw new ArgumentException("unknown button " + name),
        };

        public static List<string> EndState() {
            Session session = Level?.Session ?? Session;
            Player player = Player;
            return new List<string> {
                "end room " + session.Level,
                player == null ? "player none" : "player (" + (int)Math.Round(player.X) + "," + (int)Math.Round(player.Y) + ") state " + player.StateMachine.State,
                "flags " + string.Join(",", session.Flags.OrderBy(f => f, StringComparer.Ordinal)),
            };
        }
    }
}

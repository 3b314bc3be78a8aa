// Stand-in for the game class Celeste.Celeste: freeze frames, play mode, and the one-time start of the stand-in game.
using Monocle;

namespace Celeste {
    public class Celeste {
        public enum PlayModes { Normal, Event }

        public static PlayModes PlayMode = PlayModes.Normal;
        private static bool initialized;

        public static void Freeze(float time) {
            if (Engine.FreezeTimer < time)
                Engine.FreezeTimer = time;
        }

        // Settings, save data, input, atlases: what the game has set up before Everest loads mods.
        public static void Initialize() {
            if (initialized)
                return;
            initialized = true;
            Tags.Initialize();
            if (Settings.Instance == null)
                Settings.Instance = new Settings();
            if (SaveData.Instance == null)
                SaveData.Instance = new SaveData();
            Input.Initialize();
            AreaData.Load();
        }
    }
}

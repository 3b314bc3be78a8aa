// Stand-in for Celeste's GFX (the game's atlases and the vanilla sprite bank) and OVR (the overworld atlas).
using System;
using System.IO;
using Monocle;

namespace Celeste {
    public static class GFX {
        public static Atlas Game, Gui;
        public static SpriteBank SpriteBank;

        public static void Load() {
            Game = new Atlas("Gameplay");
            Gui = new Atlas("Gui");
            OVR.Atlas = new Atlas("Overworld");
            SpriteBank = new SpriteBank(Game, Path.Combine(AppContext.BaseDirectory, "Content", "Sprites.xml"));
        }
    }

    public static class OVR {
        public static Atlas Atlas;
    }
}

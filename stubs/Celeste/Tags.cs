// Stand-in for Celeste's Tags (the game's entity BitTags).
using Monocle;

namespace Celeste {
    public static class Tags {
        public static BitTag PauseUpdate, TransitionUpdate, HUD, Persistent, Global;

        static Tags() {
            PauseUpdate = new BitTag("pauseUpdate");
            TransitionUpdate = new BitTag("transitionUpdate");
            HUD = new BitTag("hud");
            Persistent = new BitTag("persistent");
            Global = new BitTag("global");
        }

        /// <summary>
        /// Empty; the game creates these tags here.
        /// </summary>
        public static void Initialize() { }
    }
}

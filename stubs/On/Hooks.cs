// Stand-in for the On.Celeste hook events that MonoMod's HookGen makes for the game.
// Each hooked stand-in method calls Chain(its own body): the attached hooks run around it, last attached outermost.
using System;
using Microsoft.Xna.Framework;
using C = Celeste;

namespace On.Celeste {
    public static class DashSwitch {
        public delegate C.DashCollisionResults orig_OnDashed(C.DashSwitch self, C.Player player, Vector2 direction);
        public delegate C.DashCollisionResults hook_OnDashed(orig_OnDashed orig, C.DashSwitch self, C.Player player, Vector2 direction);
        public static event hook_OnDashed OnDashed;
        internal static orig_OnDashed Chain(orig_OnDashed body) {
            // HookGen's On classes have no Chain. Attaching a handler there detours the game's
            // method itself, while here the chain is rebuilt from the event's current handlers on
            // each call.
            foreach (hook_OnDashed h in OnDashed?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_OnDashed inner = body; body = (s, p, d) => h(inner, s, p, d); }
            return body;
        }
    }

    public static class LevelEnter {
        public delegate void orig_Go(C.Session session, bool fromSaveData);
        public delegate void hook_Go(orig_Go orig, C.Session session, bool fromSaveData);
        public static event hook_Go Go;
        internal static orig_Go Chain(orig_Go body) {
            foreach (hook_Go h in Go?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_Go inner = body; body = (s, f) => h(inner, s, f); }
            return body;
        }
    }

    public static class Level {
        public delegate void orig_StartPauseEffects(C.Level self);
        public delegate void hook_StartPauseEffects(orig_StartPauseEffects orig, C.Level self);
        public static event hook_StartPauseEffects StartPauseEffects;
        internal static orig_StartPauseEffects Chain(orig_StartPauseEffects body) {
            foreach (hook_StartPauseEffects h in StartPauseEffects?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_StartPauseEffects inner = body; body = s => h(inner, s); }
            return body;
        }

        public delegate void orig_LoadLevel(C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public delegate void hook_LoadLevel(orig_LoadLevel orig, C.Level self, C.Player.IntroTypes playerIntro, bool isFromLoader);
        public static event hook_LoadLevel LoadLevel;
        internal static orig_LoadLevel Chain(orig_LoadLevel body) {
            foreach (hook_LoadLevel h in LoadLevel?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_LoadLevel inner = body; body = (s, i, f) => h(inner, s, i, f); }
            return body;
        }
    }

    public static class Player {
        public delegate void orig_ctor(C.Player self, Vector2 position, C.PlayerSpriteMode spriteMode);
        public delegate void hook_ctor(orig_ctor orig, C.Player self, Vector2 position, C.PlayerSpriteMode spriteMode);
        public static event hook_ctor ctor;
        internal static orig_ctor Chain(orig_ctor body) {
            foreach (hook_ctor h in ctor?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_ctor inner = body; body = (s, p, m) => h(inner, s, p, m); }
            return body;
        }

        public delegate int orig_DreamDashUpdate(C.Player self);
        public delegate int hook_DreamDashUpdate(orig_DreamDashUpdate orig, C.Player self);
        public static event hook_DreamDashUpdate DreamDashUpdate;
        internal static orig_DreamDashUpdate Chain(orig_DreamDashUpdate body) {
            foreach (hook_DreamDashUpdate h in DreamDashUpdate?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_DreamDashUpdate inner = body; body = s => h(inner, s); }
            return body;
        }
    }

    public static class OuiChapterSelectIcon {
        public delegate void orig_Render(C.OuiChapterSelectIcon self);
        public delegate void hook_Render(orig_Render orig, C.OuiChapterSelectIcon self);
        public static event hook_Render Render;
        internal static orig_Render Chain(orig_Render body) {
            foreach (hook_Render h in Render?.GetInvocationList() ?? Array.Empty<Delegate>()) { orig_Render inner = body; body = s => h(inner, s); }
            return body;
        }
    }
}

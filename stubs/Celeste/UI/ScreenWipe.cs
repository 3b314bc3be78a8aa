// Stand-in for Celeste's ScreenWipe and FadeWipe: a scene renderer that counts its Duration (unscaled time), then calls OnComplete. Draws nothing.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract class ScreenWipe : Renderer {
        public static Color WipeColor = Color.Black;
        private static readonly List<ScreenWipe> current = new List<ScreenWipe>();

        public Scene Scene;
        public bool WipeIn;
        public float Percent;
        public Action OnComplete;
        public bool Completed;
        public float Duration = 0.5f;

        protected ScreenWipe(Scene scene, bool wipeIn, Action onComplete = null) {
            Scene = scene;
            WipeIn = wipeIn;
            OnComplete = onComplete;
            // A new wipe replaces the scene's previous one, as the game's Level.Wipe does.
            current.RemoveAll(w => w.Scene != scene && w.Scene != Engine.Scene);
            foreach (ScreenWipe old in current.FindAll(w => w.Scene == scene))
                old.Cancel();
            current.Add(this);
            scene.Add(this);
        }

        public override void Update(Scene scene) {
            if (Completed)
                return;
            if (Percent < 1f) {
                Percent = Calc.Approach(Percent, 1f, Engine.RawDeltaTime / Duration);
                OnProgress(Percent);
            } else {
                Completed = true;
                if (WipeIn)
                    Cancel();
                OnComplete?.Invoke();
            }
        }

        protected virtual void OnProgress(float percent) { }

        public virtual void Cancel() {
            current.Remove(this);
            Scene.Remove(this);
        }

        /// <summary>
        /// Empty body: the game's wipes draw over the screen in WipeColor as Percent grows.
        /// </summary>
        public override void Render(Scene scene) { }
    }

    public class FadeWipe : ScreenWipe {
        public Action<float> OnUpdate;

        public FadeWipe(Scene scene, bool wipeIn, Action onComplete = null) : base(scene, wipeIn, onComplete) { }

        protected override void OnProgress(float percent) {
            OnUpdate?.Invoke(percent);
        }
    }
}

// Stand-in for Celeste's CutsceneEntity: starts a level cutscene when added, ends or is skipped through the Level; start/skip/end go to the trace.
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public abstract class CutsceneEntity : Entity {
        public bool WasSkipped;
        public bool RemoveOnSkipped = true;
        public bool EndingChapterAfter;
        public Level Level;
        public bool Running { get; private set; }
        public bool FadeInOnSkip { get; private set; }

        public CutsceneEntity(bool fadeInOnSkip = true, bool endingChapterAfter = false) {
            FadeInOnSkip = fadeInOnSkip;
            EndingChapterAfter = endingChapterAfter;
        }

        public abstract void OnBegin(Level level);
        public abstract void OnEnd(Level level);

        public override void Added(Scene scene) {
            base.Added(scene);
            Level = scene as Level;
            Start();
        }

        public void Start() {
            Running = true;
            Trace.Log("cutscene start " + GetType().Name);
            Level.StartCutscene(SkipCutscene, FadeInOnSkip, EndingChapterAfter);
            OnBegin(Level);
        }

        private void SkipCutscene(Level level) {
            if (!Running)
                return;
            WasSkipped = true;
            Trace.Log("cutscene skip " + GetType().Name);
            foreach (Entity textbox in level.Tracker.GetEntities<Textbox>()) {
                textbox.Active = false;
                textbox.RemoveSelf();
            }
            // The skipped cutscene's coroutines stop now, not at the end of the frame.
            if (RemoveOnSkipped)
                Active = false;
            EndCutscene(level, RemoveOnSkipped);
        }

        public void EndCutscene(Level level, bool removeSelf = true) {
            if (!Running)
                return;
            Running = false;
            Trace.Log("cutscene end " + GetType().Name);
            OnEnd(level);
            level.EndCutscene();
            if (removeSelf)
                RemoveSelf();
        }

        // Moves the level camera to target over duration seconds.
        public static IEnumerator CameraTo(Vector2 target, float duration, Ease.Easer ease = null, float delay = 0f) {
            ease = ease ?? Ease.CubeInOut;
            if (delay > 0f)
                yield return delay;
            Level level = Engine.Scene as Level;
            Vector2 from = level.Camera.Position;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
                level.Camera.Position = from + (target - from) * ease(p);
                yield return null;
            }
            level.Camera.Position = target;
        }
    }
}

/*
 * Shows a heart appearing at a focus point. The camera pans there, the formation backdrop dims,
 * and 20 orbs spawn around a holder entity. A white heart image and glow then grow over about 1.2
 * seconds while the screen shakes, followed by a flash, cleanup and the reveal call. OnBegin opens
 * a music-muting snapshot, and EndSfx releases it on removal or scene end. OnEnd repeats the
 * cleanup and the reveal, so a skip still sets the solved flag and shows the hearts.
 */
using Celeste.Mod.AbandonedFactoryHelper.Controller;
using FMOD.Studio;
using Monocle;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_HeartAppear : CutsceneEntity {
        private Level level;

        private Player player;

        private Vector2 focusPoint;
        private Entity dummy;
        /// <summary>
        /// Orbs spawned during the scene, kept so they can all be removed together.
        /// </summary>
        private readonly List<Entity> absorbs = new List<Entity>();

        private float musicFade = 1f;

        /// <summary>
        /// Created in OnBegin and released in EndSfx.
        /// </summary>
        private EventInstance snapshot;

        public CS_HeartAppear(Vector2 focusPoint)
            : base(true, false) {
            this.focusPoint = focusPoint;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            snapshot = Audio.CreateSnapshot("snapshot:/music_mains_mute", true);
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene() {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = false;
            player.DummyAutoAnimate = true;

            float originalAlpha = level.Lighting.Alpha;

            // Camera position is the view's top-left corner, so an offset of (-160, -94) puts the
            // focus point near the middle of a 320 by 180 view.
            Add(new Coroutine(CameraTo(focusPoint + new Vector2(-160, -94), 1f)));
            level.FormationBackdrop.Display = true;
            level.FormationBackdrop.Alpha = 0.5f;
            yield return 0.533f;

            Audio.Play("event:/game/06_reflection/supersecret_heartappear");

            // The very negative depth draws the holder in front of nearly everything.
            dummy = new Entity(focusPoint) {Depth = -2000002};
            Scene.Add(dummy);

            Image white = new Image(GFX.Game["collectables/heartgem/white00"]);
            white.CenterOrigin();
            // Starts at zero scale, so the heart stays invisible until the growth loop.
            white.Scale = Vector2.Zero;

            dummy.Add(white);
            BloomPoint glow = new BloomPoint(0, 16);
            dummy.Add(glow);

            // Spawns one orb per frame for 20 frames; each orb is handed the holder entity.
            for (int i = 0; i < 20; ++i)
            {
                AbsorbOrb absorbOrb = new AbsorbOrb(focusPoint + new Vector2(0, -20), dummy);
                Scene.Add(absorbOrb);
                absorbs.Add(absorbOrb);
                yield return null;
            }

            yield return 0.8f;

            // p grows by frame time / 1.2, so it reaches 1 after about 1.2 seconds, roughly 72
            // frames at 60 fps; the last scale and glow used are just below 1.
            for (float duration = 1.2f, p = 0; p < 1.0; p += Engine.DeltaTime / duration)
            {
                white.Scale = Vector2.One * p;
                glow.Alpha = p;
                level.Shake(0.3f);
                yield return null;
            }

            // The orbs and holder go before the flash, and RevealHeart then shows the real hearts.
            ClearAnimationEntities();
            level.Flash(Color.White, false);
            Audio.Play("event:/BZFR/SFX/spotlightOn");
            RevealHeart();
            yield return 1f;
            level.FormationBackdrop.Display = false;
            EndCutscene(level);
        }

        /// <summary>
        /// Can run again: the cleared list and the null holder leave nothing to remove the second
        /// time.
        /// </summary>
        private void ClearAnimationEntities() {
            foreach (Entity absorb in absorbs)
            {
                absorb.RemoveSelf();
            }

            absorbs.Clear();

            if (dummy != null)
            {
                dummy.RemoveSelf();
                dummy = null;
            }
        }

        private void RevealHeart() {
            // Records the solution in the session, then shows the hearts through the controller.
            level.Session.SetFlag(ExplosionCodeController.SolvedFlag);
            ExplosionCodeController.SetHeartsVisible(level, true);
        }

        public override void OnEnd(Level level) {
            // A skip can stop the coroutine with orbs or the holder still present, so the cleanup
            // and the reveal are repeated here.
            ClearAnimationEntities();

            level.FormationBackdrop.Display = false;

            RevealHeart();

            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0;

                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;

                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }
            }
        }

        /// <summary>
        /// Unpauses four gameplay sound buses and releases the mute snapshot.
        /// </summary>
        private void EndSfx() {
            Audio.BusPaused("bus:/gameplay_sfx/ambience", false);
            Audio.BusPaused("bus:/gameplay_sfx/char", false);
            Audio.BusPaused("bus:/gameplay_sfx/game/general/yes_pause", false);
            Audio.BusPaused("bus:/gameplay_sfx/game/chapters", false);
            Audio.ReleaseSnapshot(snapshot);
        }

        /// <summary>
        /// Both removal and scene end call EndSfx, so the snapshot is released on either path.
        /// </summary>
        public override void Removed(Scene scene) {
            EndSfx();
            base.Removed(scene);
        }

        public override void SceneEnd(Scene scene) {
            EndSfx();
            base.SceneEnd(scene);
        }
    }
}

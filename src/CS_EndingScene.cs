/*
 * Plays the area's closing cutscene. It marks the area complete, turns the player into a dummy and
 * lifts the camera to the top of the room. Four backdrop-collapse routines and controller rumble
 * then run for 18 seconds while the "collapse_smoke" session flag is on. Afterwards the camera
 * pans back to the player and a dialog plays whose triggers turn and move the two NPCs picked in
 * Added. Credits music starts, the camera pans up again and a credits scroll runs until it
 * finishes. OnEnd removes any credits still present and completes the area.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_EndingScene : CutsceneEntity {
        Level level;
        Player player;
        /// <summary>
        /// Picked in Added by each CustomFactoryNPC's cutscene number; if several NPCs share a
        /// number, the last one found is kept.
        /// </summary>
        CustomFactoryNPC oshiro, edwin;
        CreditsScroll credits;

        public CS_EndingScene() : base(true, false) {}
        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
            // The flag is set as soon as the entity is added, before OnBegin, so the smoke is
            // already on when the cutscene starts; Cutscene clears it once the 18-second collapse
            // ends.
            level.Session.SetFlag("collapse_smoke", true);
            foreach (CustomFactoryNPC npc in Scene.Entities.FindAll<CustomFactoryNPC>())
                if (npc.cutscene == 39) oshiro = npc;
                else if (npc.cutscene == 38) edwin = npc;
        }

        public override void OnBegin(Level level) {
            level.RegisterAreaComplete();
            Add(new Coroutine(Cutscene()));
        }

        protected System.Collections.IEnumerator Cutscene() {
            // The player may not be tracked yet when the cutscene starts, so this polls once per
            // frame until it is found.
            while (player == null) { player = Scene.Tracker.GetEntity<Player>(); yield return null; }

            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;
            player.ForceCameraUpdate = false;
            player.Facing = Facings.Right;

            // The clamp keeps a 320-pixel-wide view inside the level: with bounds Left 0 and Right
            // 1000, a camera target X of 900 gives 680. The position is kept so the camera can
            // return here for the credits.
            Vector2 topPosition = new Vector2(MathHelper.Clamp(player.CameraTarget.X, level.Bounds.Left, level.Bounds.Right - 320), level.Bounds.Top);
            level.Camera.Position = topPosition;
            // Waits until the player is grounded and not rising, so the dummy stands still through
            // the collapse.
            while (!player.OnGround() || player.Speed.Y < 0)
                yield return null;

            // The four collapse routines run in parallel and stop after 14, 15, 16 and 18 seconds,
            // so the last one ends together with the 18-second wait below.
            Add(new Coroutine(CollapseBackdrop1()));
            Add(new Coroutine(CollapseBackdrop2()));
            Add(new Coroutine(CollapseBackdrop3()));
            Add(new Coroutine(CollapseBackdrop4()));
            Add(new Coroutine(RumbleDuringCollapse(18f)));
            yield return 18f;

            level.Session.SetFlag("collapse_smoke", false);
            yield return 2f;
            yield return CameraTo(player.CameraTarget, 5f, Ease.SineInOut);
            yield return 1f;

            // Each routine listed after the dialog key runs when the dialog reaches the matching
            // trigger, in the order given here.
            yield return Textbox.Say("SiTM_ending_scene",
                OshiroTurnsAround, EdwinTurnsLeftCamZoom, EdwinTurnsRight, OshiroMovesCloser, EdwinHopsToTheRight
            );

            level.Session.Audio.Music.Event = "event:/BZFR/OST/SoftenedFilaments_Credits";
            level.Session.Audio.Apply();

            yield return 1f;
            yield return CameraTo(topPosition, 5f, Ease.SineInOut);
            yield return Credits();

            EndCutscene(level);
        }

        protected System.Collections.IEnumerator Credits() {
            credits = new CreditsScroll("SiTM_credits_", 0, 20);
            level.Add(credits);
            while (!credits.Finished) yield return null;
            // Removed here when the scroll finishes; OnEnd also removes it if the cutscene ends
            // while the scroll is still showing.
            credits.RemoveSelf();
        }

        protected System.Collections.IEnumerator RumbleDuringCollapse(float duration) {
            for (float timer = 0f; timer < duration; timer += Engine.DeltaTime) {
                // Strength swings between 0.30 and 0.40 around 0.35, with a period of about 0.63
                // seconds. Each frame renews a 0.1-second rumble, so the vibration is continuous
                // for the whole duration.
                float strength = 0.35f + (0.05f * (float)Math.Sin(timer * 10f));
                Input.RumbleSpecific(strength, 0.1f);
                yield return null;
            }
        }

        protected System.Collections.IEnumerator OshiroTurnsAround() {
            // Runs as a separate coroutine so the dialog continues at once and the turn happens
            // one second later. A Scale.X of -1 mirrors the sprite.
            Add(new Coroutine(DelayedOshiroTurnsAround(-1f)));
            yield break;
        }

        protected System.Collections.IEnumerator DelayedOshiroTurnsAround(float dir) {
            yield return 1f;
            oshiro.Sprite.Scale.X = dir;
        }

        protected System.Collections.IEnumerator EdwinTurnsLeftCamZoom() {
            yield return 1f;
            edwin.Sprite.Scale.X = -1f;
            yield return 1f;
            yield return level.ZoomTo(new Vector2(120f, 110f), 1.4f, 1.5f);
            yield return 1f;
        }

        protected System.Collections.IEnumerator EdwinTurnsRight() {
            yield return 2f;
            edwin.Sprite.Scale.X = 1f;
            yield return 0.5f;
        }

        protected System.Collections.IEnumerator OshiroMovesCloser() {
            yield return 2f;
            oshiro.Maxspeed = 20f;
            yield return oshiro.MoveTo(oshiro.Position + new Vector2(-8f, 24f));
            yield return 0.5f;
        }
        protected System.Collections.IEnumerator EdwinHopsToTheRight() {
            yield return level.ZoomBack(1f);
            yield return 0.5f;
            // Turns Oshiro back to Scale.X 1 a second later, while Edwin moves 112 pixels right at
            // a maximum speed of 60.
            Add(new Coroutine(DelayedOshiroTurnsAround(1f)));
            edwin.Maxspeed = 60f;
            yield return edwin.MoveTo(edwin.Position + new Vector2(112f, 0));
            yield return 1f;
        }

        protected System.Collections.IEnumerator CollapseBackdrop1() {
            BackdropCollapseController.Start(level, "collapse_1", 0f, 4f, 20f, 0.75f, 0f, "event:/BZFR/SFX/Collapse/collapse_crumble_loop_1");
            yield return 14f;
            BackdropCollapseController.Stop(level, "collapse_1");
        }
        protected System.Collections.IEnumerator CollapseBackdrop2() {
            BackdropCollapseController.Start(level, "collapse_2", 0f, 3f, 18f, 0.6f, 1f, "event:/BZFR/SFX/Collapse/collapse_crumble_loop_2");
            yield return 15f;
            BackdropCollapseController.Stop(level, "collapse_2");
        }
        protected System.Collections.IEnumerator CollapseBackdrop3() {
            BackdropCollapseController.Start(level, "collapse_3", 0f, 3f, 16f, 0.5f, 1.5f, "event:/BZFR/SFX/Collapse/collapse_crumble_loop_3");
            yield return 16f;
            BackdropCollapseController.Stop(level, "collapse_3");
        }
        protected System.Collections.IEnumerator CollapseBackdrop4() {
            BackdropCollapseController.Start(level, "collapse_4", 0f, 2f, 14f, 0.4f, 2f, "event:/BZFR/SFX/Collapse/collapse_crumble_loop_4");
            yield return 18f;
            BackdropCollapseController.Stop(level, "collapse_4");
        }

        /// <summary>
        /// Runs when the cutscene finishes and also when it is skipped, so leftover credits are
        /// cleared before the area is completed.
        /// </summary>
        public override void OnEnd(Level level) {
            if (credits != null) {
                credits.RemoveSelf();
                credits = null;
            }
            level.CompleteArea(false, false);
        }
    }
}

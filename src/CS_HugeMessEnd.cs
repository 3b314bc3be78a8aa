/*
 * Runs a closing scene with an NPC. Once the player lands and faces right, one dialog drives five
 * beats. The NPC approaches under a zoom, music stops as it shuffles back 4 pixels, the lighting
 * flickers and settles darker, the NPC leaves, and a pause follows. After the dialog the zoom
 * returns. OnEnd fixes the dark lighting into the session, removes the NPC and clears the music
 * again, so finishing and skipping end alike.
 */
using Monocle;
using System.Collections;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_HugeMessEnd : CutsceneEntity {
        private Level level;

        private Player player;

        private CustomFactoryNPC edwin;

        public CS_HugeMessEnd(CustomFactoryNPC npc) : base(true, false) {
            edwin = npc;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene(), true));

        }

        private IEnumerator Cutscene() {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();

                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            player.Facing = Facings.Right;
            yield return 1f;

            // The five coroutines run at the dialog's trigger markers in argument order; sinkIn is
            // only a 1.5-second pause.
            yield return Textbox.Say("SiTM_edwin_hm_complete2", edwinMovesTowardMadeline, edwinScootsBackMusicOff, flickerLight, edwinLeaves, sinkIn);
            yield return level.ZoomBack(1.5f);
            EndCutscene(level);
        }

        private IEnumerator edwinMovesTowardMadeline() {
            // The zoom runs as its own coroutine, so the NPC's 64-pixel move left starts at the
            // same moment.
            Add(new Coroutine(level.ZoomTo(new Vector2(140, 100), 1.5f, 1f)));

            yield return edwin.MoveTo(edwin.Position + new Vector2(-64, 0));
        }

        private IEnumerator edwinScootsBackMusicOff() {
            // Clears the session's music event and applies it, so the music stops and the session
            // keeps it off.
            level.Session.Audio.Music.Event = "event:/none";
            level.Session.Audio.Apply(false);

            // At 5 pixels per second the 4-pixel shuffle takes 0.8 seconds.
            yield return ScoochEdwinTo(edwin.Position + new Vector2(4, 0));
            yield return 1f;
        }

        private IEnumerator edwinLeaves() {
            // Not awaited: the dialog goes on after half a second while the NPC keeps moving 400
            // pixels right.
            Add(new Coroutine(edwin.MoveTo(edwin.Position + new Vector2(400, 0), false, null, true)));

            yield return 0.5f;
        }

        private IEnumerator sinkIn() {
            yield return 1.5f;
        }

        /// <summary>
        /// Steps toward the target each frame; Approach never overshoots, so the loop ends exactly
        /// on target.
        /// </summary>
        private IEnumerator ScoochEdwinTo(Vector2 target) {
            edwin.Sprite.Play("scooch");

            Vector2 currentPos = edwin.Position;

            while (edwin.Position != target)
            {
                edwin.Position = Calc.Approach(edwin.Position, target, 5f * Engine.DeltaTime);

                yield return null;
            }

            edwin.Sprite.Play("idle");
        }

        /// <summary>
        /// Lighting pulses twice between its starting value and 0.5, then rises to 0.5 and stays.
        /// Example: from 0.2, the first rise takes about 0.075 seconds at 4 per second, each fall
        /// about 0.1 seconds, and the last rise about 0.43 seconds.
        /// </summary>
        private IEnumerator flickerLight() {
            float startLightAlpha = level.Lighting.Alpha;
            float targetLightAlpha = 0.5f;

            Audio.Play("event:/BZFR/SFX/lightFlicker");

            // If lighting already starts at 0.5 or more, every loop exits at once and only the
            // sounds and waits remain.
            while (level.Lighting.Alpha < targetLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 4f;
                yield return null;
            }

            while (level.Lighting.Alpha > startLightAlpha)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 3f;
                yield return null;
            }

            yield return 0.5f;

            while (level.Lighting.Alpha < targetLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 5f;
                yield return null;
            }

            while (level.Lighting.Alpha > startLightAlpha)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 3f;
                yield return null;
            }

            Audio.Play("event:/BZFR/SFX/lightFlicker");

            while (level.Lighting.Alpha < targetLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 0.7f;
                yield return null;
            }

            yield return 1.5f;
        }

        public override void OnEnd(Level level) {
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

            // Sets the end value of flickerLight directly, which also covers a skip.
            level.Lighting.Alpha = 0.5f;
            // Stores the difference from the base lighting, so base plus this value gives 0.5; for
            // example, a base of 0.2 stores 0.3.
            level.Session.LightingAlphaAdd = 0.5f - level.BaseLightingAlpha;
            level.ResetZoom();

            edwin?.RemoveSelf();

            // Cleared again here because a skip can bypass edwinScootsBackMusicOff.
            level.Session.Audio.Music.Event = "event:/none";
            level.Session.Audio.Apply(false);
        }
    }
}

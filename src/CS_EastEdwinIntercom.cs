/*
 * Runs a short scripted scene: once a player exists and has landed, it takes control of them,
 * flickers the room lighting, plays an intercom sound and shows a dialog whose one event plays a
 * click-off sound and zooms the camera in. After the dialog the camera zooms back and EndCutscene
 * hands over to OnEnd, which returns control to the player and sets the lighting alpha to 0.8. The
 * player is first looked up when the entity is added, and the coroutine looks again each frame if
 * it was still null then.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.AbandonedFactoryHelper;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EastEdwinIntercom : CutsceneEntity
    {
        private Level level;
        private Player player;

        public CS_EastEdwinIntercom() : base(true, false)
        {

        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }


        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene()));
        }

        private IEnumerator Cutscene()
        {
            // Polls each frame because the tracker may not hold a Player yet when the entity is
            // added; nothing below runs until one is found.
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            //init player state
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            //wait until player has landed
            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            // Runs to completion before the intercom sound plays, so the flicker and the dialog
            // never overlap.
            yield return flickerLight();

            Audio.Play("event:/BZFR/SFX/intercom_on");

            yield return 1f;

            yield return Textbox.Say("SiTM_east_factory_edwin_intercom", clickOff);

            yield return level.ZoomBack(1.5f);
            EndCutscene(level);
        }

        private IEnumerator flickerLight()
        {
            // Captured so each climb phase stops at the alpha the room had before the flicker;
            // with a start at or below 0.5 the falling loops do not run, and neither do the
            // climbs.
            float startLightAlpha = level.Lighting.Alpha;
            float targetLightAlpha = 0.5f;

            Audio.Play("event:/BZFR/SFX/lightFlicker");

            // From a start of 0.8 this falls 0.3 at 4 per second, about 0.075 seconds, and the
            // next loop climbs back at 3 per second in about 0.1 seconds.
            while (level.Lighting.Alpha > targetLightAlpha)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 4f;
                yield return null;
            }
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 3f;
                yield return null;
            }

            yield return 0.5f;

            while (level.Lighting.Alpha > targetLightAlpha)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 5f;
                yield return null;
            }
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 3f;
                yield return null;
            }

            Audio.Play("event:/BZFR/SFX/lightFlicker");

            // The last dip is slow: from a 0.8 start, 0.3 at 0.7 per second takes about 0.43
            // seconds.
            while (level.Lighting.Alpha > targetLightAlpha)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 0.7f;
                yield return null;
            }

            // The loops move in whole frame steps and can pass their target, so the alpha is
            // snapped back to the captured start.
            level.Lighting.Alpha = startLightAlpha;
            yield break;

        }

        /// <summary>
        /// Dialog event: plays the click-off sound, waits two seconds, then zooms to 1.5x on the
        /// point (120, 120) over 1.5 seconds; the zoom stays until Cutscene calls ZoomBack after
        /// the dialog closes.
        /// </summary>
        private IEnumerator clickOff()
        {
            Audio.Play("event:/BZFR/SFX/intercom_off");

            yield return 2f;

            yield return level.ZoomTo(new Vector2(120f, 120f), 1.5f, 1.5f);

            yield return 1f;
        }

        public override void OnEnd(Level level)
        {

            //reset palyer state
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                // Pushes the player up one pixel at a time until no Solid overlaps them; a player
                // embedded 3 pixels deep takes three steps.
                while (player.CollideCheck<Solid>())
                {
                    player.Y -= 1;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;

                if (WasSkipped)
                {
                    // On a skip the camera is placed at the player's target at once instead of
                    // following from wherever the cutscene left it.
                    level.Camera.Position = player.CameraTarget;
                }
            }

            //set brightness
            level.Lighting.Alpha = 0.8f;
        }
    }
}

/*
 * Scripts a long scene in which the player, under cutscene control, walks to a series of offsets
 * from an NPC while the room lighting flickers; then the NPC appears, a six-event dialog plays,
 * the NPC is removed and the lighting is set to 0.4. Every walk target is the NPC's X plus a fixed
 * offset, and every flicker dips Lighting.Alpha and climbs back to the alpha captured after
 * landing. Zooms and lightFlash are added as separate coroutines, so they run alongside the main
 * sequence. The dialog events drive the NPC's movement, facing and sprite. OnEnd places the player
 * at endPos, resets zoom and lighting, removes the NPC and sets the music event to none.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinIntro : CutsceneEntity
    {
        private Level level;
        private Player player;
        private CustomFactoryNPC edwin;
        private Vector2 endPos;

        /// <summary>
        /// Scales every dip depth and climb rate by the same factor: with flashes disabled a 0.5
        /// dip becomes 0.15 and a climb of 4 per second becomes 1.2, so the recovery still takes
        /// 0.125 seconds but goes only 30% as deep.
        /// </summary>
        private static float flashScale
        {
            get { return Settings.Instance.DisableFlashes ? 0.3f : 1f; }
        }

        public CS_EdwinIntro(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
            // 64 pixels right of the NPC at construction, the same offset as the player's last
            // walk, so OnEnd puts a skipped player where the scene would have left them.
            this.endPos = edwin.Position + new Vector2(64, 0);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = base.SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
        }


        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene()));
        }

        private IEnumerator Cutscene()
        {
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

            // Captured after landing; every climb loop below stops at this value, and each flicker
            // sequence ends by assigning it.
            float startLightAlpha = level.Lighting.Alpha;

            level.Session.Audio.Music.Event = ("event:/BZFR/OST/HalogenIntro");
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();

            // Walk targets are offsets from the NPC's X: +350, then +374, back to +180, then +120,
            // +92 and finally +64.
            yield return player.DummyWalkToExact((int)edwin.Position.X + 350, false, 0.7f, false);
            Audio.Play("event:/game/02_old_site/lantern_hit");
            Audio.Play("event:/BZFR/SFX/lightFlicker");


            // Each flicker subtracts a dip at once and climbs back over frames; the climb can pass
            // the start by part of a frame step, which the assignment after each sequence removes.
            level.Lighting.Alpha -= 0.5f * flashScale;
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 4f * flashScale;
                yield return null;
            }

            level.Lighting.Alpha -= 0.3f * flashScale;
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 2f * flashScale;
                yield return null;
            }

            level.Lighting.Alpha = startLightAlpha;


            
            // Auto-animation is turned off while the sprite and facing are set by hand, and turned
            // back on before the next plain walk.
            player.DummyAutoAnimate = false;
            yield return 0.5f;

            player.Sprite.Play("lookUp", false, false);
            yield return 1.5f;
            player.Sprite.Play("idle", false, false);

            yield return 0.5f;
            player.Facing = Facings.Right;
            yield return 1f;

            yield return player.DummyWalkToExact((int)edwin.Position.X + 374, false, 0.4f, false);

            yield return 1.5f;
            player.Facing = Facings.Left;
            yield return 1f;
            



            //turn on light
            player.DummyAutoAnimate = true; //back into movement
            yield return player.DummyWalkToExact((int)edwin.Position.X + 180, false, 0.7f, false);
            Audio.Play("event:/game/02_old_site/lantern_hit");
            Audio.Play("event:/BZFR/SFX/lightFlicker");

            level.Lighting.Alpha -= 0.7f * flashScale;
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 4f * flashScale;
                yield return null;
            }

            level.Lighting.Alpha -= 0.5f * flashScale;
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 1f * flashScale;
                yield return null;
            }

            Audio.Play("event:/game/02_old_site/lantern_hit");
            Audio.Play("event:/BZFR/SFX/lightFlicker");

            //look out
            level.Lighting.Alpha -= 0.5f * flashScale;
            player.DummyAutoAnimate = false;
            player.Facing = Facings.Right;
            player.Sprite.Play("shaking", false, false);
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 3f * flashScale;
                yield return null;
            }

            level.Lighting.Alpha -= 0.8f * flashScale;
            while (level.Lighting.Alpha < startLightAlpha)
            {
                level.Lighting.Alpha += Engine.DeltaTime * 4f * flashScale;
                yield return null;
            }

            level.Lighting.Alpha = startLightAlpha;
            
            yield return 1f;

            // With auto-animation off, the walking animation is chosen by hand before each slow
            // walk and set back to shaking after it.
            TryPlayWalkShaking(player);
            yield return player.DummyWalkToExact((int)edwin.Position.X + 120, false, 0.3f, false);
            player.Sprite.Play("shaking", false, false);

            yield return 1f;
            TryPlayWalkShaking(player);
            yield return player.DummyWalkToExact((int)edwin.Position.X + 92, false, 0.3f, false);

            // Started as a separate coroutine, so the flicker runs while the player shakes and
            // turns; the later three-round flash can start while this one is still running, and
            // both change the same alpha.
            Add(new Coroutine(lightFlash(startLightAlpha, 2)));
            player.Sprite.Play("shaking", false, false);

            yield return 0.4f;
            player.Facing = Facings.Left;
            yield return 0.5f;
            player.Facing = Facings.Right;
            

            Add(new Coroutine(lightFlash(startLightAlpha, 3)));

            yield return 1f;

            TryPlayWalkShaking(player);
            yield return player.DummyWalkToExact((int)edwin.Position.X + 64, false, 0.5f, false);
            player.Sprite.Play("shaking", false, false);

            yield return 3.8f;

            // This zoom runs in parallel with the NPC's appearance and is undone by the ZoomBack
            // after it.
            Add(new Coroutine(zoomLevel(new Vector2(160, 108), 1.5f, 0.5f)));

            //walk next to edwin
            yield return edwin.EdwinAppears();

            yield return level.ZoomBack(0.5f);
            yield return 1.5f;
            
            level.Session.Audio.Music.Event = ("event:/BZFR/OST/Halogen");
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();
            edwin.Sprite.Play("idle", false, false);
            // The six events are handed to the dialog in this order and each runs when the dialog
            // reaches its matching trigger index, from moving the NPC closer through its exit.
            yield return Textbox.Say("SiTM_edwin_intro", moveCloser, turnAround, turnAround2, chillEdwin, edwinPonders, edwinFucksOff);

            yield return 1f;
            // The NPC is removed after the dialog; OnEnd removes it again behind a null check,
            // which covers a skip.
            edwin.RemoveSelf();

            Audio.Play("event:/BZFR/SFX/spotlightOn");
            level.Lighting.Alpha = 0.4f;
            // Stores 0.4 as an offset from the base alpha so the new lighting lasts for the
            // session.
            level.Session.LightingAlphaAdd = 0.4f -level.BaseLightingAlpha;
            yield return 1f;
            EndCutscene(level);
        }

        /// <summary>
        /// Prefers a walkShaking animation when the current sprite defines one and falls back to
        /// walk otherwise.
        /// </summary>
        private void TryPlayWalkShaking(Player player)
        {
            //fangame skin compat
            if (player.Sprite.Has("walkShaking"))
                player.Sprite.Play("walkShaking");
            else
                player.Sprite.Play("walk");
        }

        /// <summary>
        /// Last dialog event: starts the music fade in parallel, moves the NPC 160 pixels left,
        /// then waits a second.
        /// </summary>
        IEnumerator edwinFucksOff()
        {
            Add(new Coroutine(fadeoutMusic()));
            yield return edwin.MoveTo(edwin.Position + new Vector2(-160, 0), false, null, false);

            yield return 1f;
        }

        /// <summary>
        /// Lowers the music fade parameter from 1 toward 0 at 0.3 per second, about 3.3 seconds,
        /// and stops once it reaches 0; Calc.Approach keeps it from going below 0.
        /// </summary>
        private IEnumerator fadeoutMusic()
        {
            float value = 1f;
            while (value > 0)
            {
                value = Calc.Approach(value, 0f, 0.3f * Engine.DeltaTime);
                Audio.SetMusicParam("fade", value);
                yield return null;
            }
        }

        /// <summary>
        /// First dialog event: stops auto-animation, zooms toward (200, 112) in parallel, and moves
        /// the NPC 32 pixels right.
        /// </summary>
        IEnumerator moveCloser()
        {
            player.DummyAutoAnimate = false;
            player.Sprite.Play("idle", false, false);
            Add(new Coroutine(zoomLevel(new Vector2(200, 112), 1.5f, 0.5f)));
            yield return edwin.MoveTo(edwin.Position + new Vector2(32, 0), false, null, false);
        }

        IEnumerator turnAround()
        {
            yield return 0.5f;
            // Negating the sprite's X scale mirrors the NPC; turnAround and turnAround2 each flip
            // once and edwinPonders flips twice, so after all events the NPC faces as it did
            // before the first flip.
            edwin.Sprite.Scale.X *= -1;
            yield return 0.5f;
        }

        IEnumerator turnAround2()
        {
            yield return 0.1f;
            edwin.Sprite.Scale.X *= -1;
            edwin.Sprite.Play("excited", false, false);
            yield return 1f;
        }

        IEnumerator chillEdwin()
        {
            edwin.Sprite.Play("idle", false, false);
            yield return 0.2f;
        }

        IEnumerator edwinPonders()
        {
            yield return 0.5f;
            edwin.Sprite.Scale.X *= -1;
            yield return 1f;
            // The zoom-out runs in parallel while the NPC walks 64 pixels left.
            Add(new Coroutine(level.ZoomBack(1.5f)));
            yield return edwin.MoveTo(edwin.Position + new Vector2(-64, 0), false, null, false);
            yield return 2f;
            edwin.Sprite.Scale.X *= -1;
            yield return 0.5f;
        }

        /// <summary>
        /// Wraps ZoomTo in its own enumerator so it can be added as a Coroutine that does not block
        /// the main sequence.
        /// </summary>
        IEnumerator zoomLevel(Vector2 target, float zoom, float duration)
        {
            yield return level.ZoomTo(target, zoom, duration);
        }

        /// <summary>
        /// Runs repeat rounds of five dips of 0.4, 0.6, 0.2, 0.3 and 0.7 times flashScale, each
        /// followed by a climb back to startLightAlpha; the slow 0.5-per-second climb after the 0.2
        /// dip takes about 0.4 seconds at either scale.
        /// </summary>
        private IEnumerator lightFlash(float startLightAlpha, int repeat)
        {
            for (int i = 0; i < repeat; i++)
            {

                Audio.Play("event:/BZFR/SFX/lightFlicker");
                level.Lighting.Alpha -= 0.4f * flashScale;
                while (level.Lighting.Alpha < startLightAlpha)
                {
                    level.Lighting.Alpha += Engine.DeltaTime * 3f * flashScale;
                    yield return null;
                }

                level.Lighting.Alpha -= 0.6f * flashScale;
                while (level.Lighting.Alpha < startLightAlpha)
                {
                    level.Lighting.Alpha += Engine.DeltaTime * 3f * flashScale;
                    yield return null;
                }

                level.Lighting.Alpha -= 0.2f * flashScale;
                while (level.Lighting.Alpha < startLightAlpha)
                {
                    level.Lighting.Alpha += Engine.DeltaTime * 0.5f * flashScale;
                    yield return null;
                }

                Audio.Play("event:/BZFR/SFX/lightFlicker");
                level.Lighting.Alpha -= 0.3f * flashScale;
                while (level.Lighting.Alpha < startLightAlpha)
                {
                    level.Lighting.Alpha += Engine.DeltaTime * 1f * flashScale;
                    yield return null;
                }

                level.Lighting.Alpha -= 0.7f * flashScale;
                while (level.Lighting.Alpha < startLightAlpha)
                {
                    level.Lighting.Alpha += Engine.DeltaTime * 2f * flashScale;
                    yield return null;
                }

            }
            // Restores the exact start value; a repeat of 0 skips the loop and only assigns this.
            level.Lighting.Alpha = startLightAlpha;
            yield break;
        }
        
        public override void OnEnd(Level level)
        {

            //reset palyer state
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                while (player.CollideCheck<Solid>())
                {
                    player.Y -= 1;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                player.Position = endPos;
                while (!player.OnGround())
                {
                    player.Y++;
                }
                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }

                // Undoes any zoom left by the parallel zoom coroutines, which matters when the
                // scene is skipped mid-zoom.
                level.ResetZoom();

                level.Lighting.Alpha = 0.4f;
                level.Session.LightingAlphaAdd = 0.4f - level.BaseLightingAlpha;

                if (edwin != null)
                    edwin.RemoveSelf();


                // Music is set to none on both paths; in the unskipped case the last dialog event
                // has already faded it out.
                level.Session.Audio.Music.Event = ("event:/none");
                level.Session.Audio.Music.Param("fade", 1f);
                level.Session.Audio.Apply();
            }
        }
    }
}

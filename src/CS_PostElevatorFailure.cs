/*
 * Plays a wake-up scene after a fall: the player lies in the roll animation for 5 seconds, then
 * dialog triggers sitting up, walking around, a zoom in and out, and a final turn. The player's
 * position is saved once the player is found. Every walk target is an offset from its X, so the
 * scene plays the same wherever the player entered. OnEnd gives back player control and always
 * resets the zoom.
 */
using System;
using System.Collections;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;
using Microsoft.Xna.Framework;


namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_PostElevatorFailure : CutsceneEntity
    {
        private Level level;
        private Player player;
        Vector2 initPosition;

        public CS_PostElevatorFailure() : base(true, false)
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = base.SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene()
        {
            while (this.player == null)
            {
                player = base.Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            // Saved before waiting for landing, so the offsets below are measured from where the
            // player was when the scene took over.
            initPosition = player.Position;

            this.player.StateMachine.State = Player.StDummy;
            // Auto-animation stays off until getUpWalkAround, so the roll and rollGetUp animations
            // are not replaced.
            player.DummyAutoAnimate = false;
            player.ForceCameraUpdate = true;


            while (!player.OnGround(1) || player.Speed.Y < 0f)
            {
                yield return null;
            }

            this.player.DummyAutoAnimate = false;
            this.player.Sprite.Play("roll");
            yield return 5f;

            yield return Textbox.Say(
                "SiTM_post_elevator_fail",
                new Func<IEnumerator>[] {
                    () => sitUp(),
                    () => getUpWalkAround(),
                    () => panCamera(),
                    () => panBackCamera(),
                    () => turnBackAround()
                }
            );
            this.EndCutscene(level, true);
            yield break;
        }
        private IEnumerator sitUp()
        {
            player.Sprite.Play("rollGetUp");
            yield return 1.5f;
            yield break;
        }

        private IEnumerator getUpWalkAround()
        {
            yield return 1f;
            player.Sprite.Play("idle");
            player.DummyAutoAnimate = true;
            yield return 1.5f;
            // The player walks to 16 pixels left of the saved X, then to 72 right; the later
            // segments move to +70, +82 and +74, each at its own speed multiplier.
            yield return player.DummyWalkToExact((int)initPosition.X -16, false, 0.6f, false);
            yield return 0.5f;
            yield return player.DummyWalkToExact((int)initPosition.X +72, false, 0.8f, false);
            yield return 0.5f;
            yield break;
        }
        
        private IEnumerator panCamera()
        {
            yield return player.DummyWalkToExact((int)initPosition.X + 70, false, 0.8f, false);
            // Zooms to 1.5x toward screen point (120, 92) over 1.5 s; panBackCamera undoes it.
            yield return level.ZoomTo(new Vector2(120f, 92f), 1.5f, 1.5f);
            yield return 0.5f;
            yield break;
        }
        private IEnumerator panBackCamera()
        {
            yield return level.ZoomBack(1.5f);
            yield return 0.5f;
            yield return player.DummyWalkToExact((int)initPosition.X + 82, false, 0.3f, false);
            yield return 1f;
            yield break;
        }
        private IEnumerator turnBackAround()
        {
            yield return 1.5f;
            yield return player.DummyWalkToExact((int)initPosition.X + 74, false, 0.2f, false);
            yield return 1f;
            yield break;
        }
        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }
                player.DummyAutoAnimate = false;
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;
                player.Visible = true;
            }
            
            // Reset outside the player check, so a skip between panCamera and panBackCamera does
            // not leave the view zoomed in.
            level.ResetZoom();
        }
    }
}

/*
 * Plays a scene in which the lighting flickers, the player walks to an elevator, the music changes
 * and the elevator's own cutscene runs, followed by a long fade and a teleport. Cutscene waits
 * until both the player and a FactoryElevator are tracked, lowers Lighting.Alpha to 0.25, tweens
 * it up to 0.5 and back, then hands control to elevator.Cutscene. OnEnd restores player control
 * and teleports to room c-12-in; only after a skip does it also set a session flag.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_ElevatorFailure : CutsceneEntity
    {
        private Level level;
        private Player player;
        private FactoryElevator elevator;

        public CS_ElevatorFailure() : base(true, false)
        {
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene()
        {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }
            // Polled the same way as the player, because the elevator may not be tracked on the
            // first frame.
            while (elevator == null)
            {
                elevator = Scene.Tracker.GetEntity<FactoryElevator>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;
            player.ForceCameraUpdate = true;

            while (!player.OnGround(1) || player.Speed.Y < 0)
                yield return null;

            Audio.Play("event:/game/general/touchswitch_last_oneshot");
            Audio.Play("event:/BZFR/SFX/lightFlickerFar");
            // Alpha drops by 8 per second, e.g. from 1.0 it reaches 0.25 in about 0.09 seconds;
            // the last step may end slightly below 0.25.
            while (level.Lighting.Alpha > 0.25f)
            {
                level.Lighting.Alpha -= Engine.DeltaTime * 8f;
                yield return null;
            }
            // Each tween is added as a component and awaited, so the two flickers run back to
            // back: 0.1 seconds up to 0.5, then 0.2 seconds back down to 0.25.
            Tween flickerUpTween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, 0.1f, true);
            flickerUpTween.OnUpdate = (Tween t) =>
            {
                level.Lighting.Alpha = MathHelper.Lerp(0.25f, 0.5f, t.Eased);
            };
            Add(flickerUpTween);
            yield return flickerUpTween.Wait();

            Audio.Play("event:/BZFR/SFX/lightFlickerFar");
            Tween flickerDownTween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, 0.2f, true);
            flickerDownTween.OnUpdate = (Tween t) =>
            {
                level.Lighting.Alpha = MathHelper.Lerp(0.5f, 0.25f, t.Eased);
            };
            Add(flickerDownTween);
            yield return flickerDownTween.Wait();

            yield return 1.5f;

            // The player stops 8 units left of the elevator's centre, then turns right toward it.
            yield return player.DummyWalkToExact((int)elevator.CenterX - 8, false, 0.2f);
            yield return 0.1f;
            player.Facing = Facings.Right;
            yield return 0.5f;

            // The session's music event and its fade parameter are changed, then applied so the
            // change takes effect.
            level.Session.Audio.Music.Event = "event:/BZFR/OST/MirageRock_static";
            level.Session.Audio.Music.Param("fade", 0.6f);
            level.Session.Audio.Apply(false);
            
            yield return elevator.Cutscene(player);

            // The wipe's duration is set to 8 seconds, and the scene waits the same 8 seconds
            // before ending.
            var fade = new FadeWipe(level, false, null);
            fade.Duration = 8f;
            yield return 8f;

            EndCutscene(level, true);
        }

        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                while (player.CollideCheck<Solid>())
                    player.Y--;

                player.DummyAutoAnimate = false;
                // DummyGravity and Visible are set back to true whether or not the elevator
                // sequence changed them.
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;
                player.Visible = true;

                // After a skip the flag is set here before the teleport.
                if (WasSkipped)
                    level.Session.SetFlag("BZFR_post_elevator_failure", true);

                AbandonedFactoryHelperModule.TeleportLevel("c-12-in", level, player, true, true);
            }
        }
    }
}

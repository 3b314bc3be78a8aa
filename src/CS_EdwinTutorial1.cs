/*
 * Runs a tutorial cutscene: the player walks up to an NPC, a first dialog makes lightbulb
 * followers appear inside rings of particles, the NPC steps aside, the player performs a forced
 * upward dash, and a second dialog moves the NPC and zooms the camera. Cutscene sequences the
 * steps and hands wattsonAppears, edwinMoves and zoomOutCam to Textbox.Say as dialog trigger
 * callbacks. dashUp takes over input and the Dash Assist setting for a while, and the value saved
 * in wasDashAssistOn is written back in OnEnd. OnEnd replaces the player with a fresh instance
 * that keeps its followers, puts the NPC at its final spot with a talk interaction, and shows any
 * still-hidden lightbulbs.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinTutorial1 : CutsceneEntity
    {
        /// <summary>
        /// Shared particle type for the lightbulb rings: it blinks between two colours, fades in
        /// and out, points along its travel direction, lives 0.5 to 1 second and moves at 30 to 40
        /// units per second.
        /// </summary>
        public static ParticleType P_Lightbulb = new ParticleType
        {
            Source = GFX.Game["particles/rect"],
            Color = Calc.HexToColor("fff454"),
            Color2 = Calc.HexToColor("fffef2"),
            ColorMode = ParticleType.ColorModes.Blink,
            FadeMode = ParticleType.FadeModes.InAndOut,
            Size = 0.5f,
            RotationMode = ParticleType.RotationModes.SameAsDirection,
            LifeMin = 0.5f,
            LifeMax = 1f,
            SpeedMin = 30f,
            SpeedMax = 40f
        };

        private Level level;
        private Player player;
        private CustomFactoryNPC edwin;
        private Vector2 edwinEndPos;
        /// <summary>
        /// The player's Dash Assist setting from before the forced dash; read at construction, read
        /// again just before dashUp turns it off, and restored in OnEnd.
        /// </summary>
        private bool wasDashAssistOn;

        public CS_EdwinTutorial1(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
            wasDashAssistOn = SaveData.Instance.Assists.DashAssist;
            // Final NPC spot 128 units left of spawn, matching the two 64-unit moves the NPC makes
            // during the cutscene.
            edwinEndPos = edwin.Position + new Vector2(-128f, 0f);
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

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            while (!player.OnGround(1) || player.Speed.Y < 0f)
                yield return null;

            // The player stops 56 units right of the NPC; every walk in this cutscene uses the 0.5
            // speed multiplier.
            yield return player.DummyWalkToExact((int)edwin.Position.X + 56, false, 0.5f);

            // wattsonAppears runs when the dialog reaches its trigger, while the dialog waits for
            // it.
            yield return Textbox.Say("SiTM_edwin_tutorial1", wattsonAppears);

            Add(new Coroutine(level.ZoomBack(1f)));
            yield return edwin.MoveTo(edwin.Position + new Vector2(-64, 0), false);


            // These offsets are measured from the NPC's position after its 64-unit move, e.g. an
            // NPC now at X=36 puts the dash spot at X=128 and the final walk target at X=68.
            yield return player.DummyWalkToExact((int)edwin.Position.X + 92, false, 0.5f);
            yield return dashUp();
            yield return 0.5f;

            yield return player.DummyWalkToExact((int)edwin.Position.X + 32, false, 0.5f);

            // The two callbacks are matched to the trigger numbers in the dialog text.
            yield return Textbox.Say("SiTM_edwin_tutorial2", edwinMoves, zoomOutCam);

            EndCutscene(level, true);
        }

        private IEnumerator edwinMoves()
        {
            yield return edwin.MoveTo(edwin.Position + new Vector2(-64, 0), false);
            edwin.Sprite.FlipX = true;
            yield return 0.5f;
            yield return level.ZoomTo(new Vector2(140f, 100f), 1.2f, 1f);
            yield return 1f;
        }

        private IEnumerator zoomOutCam()
        {
            yield return level.ZoomBack(1f);
            edwin.Sprite.FlipX = false;
            yield return 1f;
        }

        /// <summary>
        /// Forces a straight-up dash. Dash Assist is switched off, player input is disabled and the
        /// dash direction is overridden to up. The loop holds the dash count at zero and feeds an
        /// upward move each frame until the player is on the ground and not rising; then the
        /// override is cleared, the dummy state and its lock come back and input is enabled again.
        /// </summary>
        private IEnumerator dashUp()
        {
            player.DummyAutoAnimate = false;
            player.Sprite.Play("lookUp");
            yield return 1f;
            // Saved again here so the value restored in OnEnd is the one in force just before it
            // is switched off.
            wasDashAssistOn = SaveData.Instance.Assists.DashAssist;
            SaveData.Instance.Assists.DashAssist = false;
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
            MInput.Disabled = true;
            player.OverrideDashDirection = new Vector2(0f, -1f);
            // The state machine is unlocked only for this dash and locked again after landing.
            player.StateMachine.Locked = false;
            player.StateMachine.State = player.StartDash();
            player.Dashes = 0;
            // A short wait so the dash has started upward before the landing check runs; without
            // it the check could pass at once, while the player still stands on the ground.
            yield return 0.1f;
            while (!player.OnGround(1) || player.Speed.Y < 0f)
            {
                player.Dashes = 0;
                Input.MoveY.Value = -1;
                Input.MoveX.Value = 0;
                yield return null;
            }
            player.OverrideDashDirection = null;
            player.StateMachine.State = Player.StDummy;
            player.StateMachine.Locked = true;
            MInput.Disabled = false;
            player.DummyAutoAnimate = true;
        }

        /// <summary>
        /// For each tracked lightbulb, 24 particle rings are emitted 0.1 seconds apart, about 2.4
        /// seconds in all, then the bulb appears and the screen flashes; the bulbs are handled one
        /// after another.
        /// </summary>
        private IEnumerator wattsonAppears()
        {
            yield return level.ZoomTo(new Vector2(180f, 100f), 1.2f, 1f);
            Audio.Play("event:/BZFR/SFX/lightbulbAppear");
            foreach (LightbulbFollower lightbulb in level.Tracker.GetEntities<LightbulbFollower>())
            {
                for (int i = 0; i < 24; i++)
                {
                    this.emitParticles(lightbulb.Position);
                    yield return 0.1f;
                }
                yield return 0.2f;
                lightbulb.Appear(true);
                yield return 0.5f;
                level.Flash(Color.White, false);
            }
            yield return 1f;
        }

        /// <summary>
        /// Places 30 particles evenly on a circle of radius 32 around the centre, each aimed back
        /// at the centre; e.g. i=15 sits at angle pi, 32 units to the left, aimed right.
        /// </summary>
        private void emitParticles(Vector2 center)
        {
            float distance = 32f;

            int amount = 30;
            float fullCircle = MathHelper.TwoPi;
            for (int i = 0; i < amount; i++)
            {
                float angle = fullCircle * ((float)i / amount);
                Vector2 position = center + Calc.AngleToVector(angle, distance);
                float angleToCenter = Calc.Angle(center - position);
                level.ParticlesFG.Emit(CS_EdwinTutorial1.P_Lightbulb, position, angleToCenter);
            }
        }

        public override void OnEnd(Level level)
        {
            // Restored before the null check so the setting comes back even when no player is
            // held.
            SaveData.Instance.Assists.DashAssist = wasDashAssistOn;

            if (player != null)
            {
                level.ResetZoom();
                // Drops the player onto the ground, then lifts it out of any solid it overlaps.
                while (!player.OnGround(1))
                    player.MoveV(1f, null, null);
                while (player.CollideCheck<Solid>())
                    player.Y--;
                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                if (WasSkipped)
                    level.Camera.Position = player.CameraTarget;

                // The followers are copied before the player is removed so they can be reattached
                // to the replacement player.
                List<Follower> followers = new List<Follower>(player.Leader.Followers);
                player.RemoveSelf();
                // The new player takes the old player's position and sprite mode.
                level.Add(player = new Player(player.Position, player.DefaultSpriteMode));
                foreach (Follower follower in followers)
                {
                    player.Leader.Followers.Add(follower);
                    follower.Leader = player.Leader;
                }

                player.Facing = Facings.Left;
                player.IntroType = Player.IntroTypes.None;
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                edwin.Position = edwinEndPos;
                edwin.Sprite.Scale.X = -1;
                // After this cutscene the NPC responds to talking through onTalkEdwinTut.
                edwin.AddTalker(edwin.onTalkEdwinTut);
                foreach (LightbulbFollower lightbulb in level.Tracker.GetEntities<LightbulbFollower>())
                {
                    // Any bulb still hidden, as after a skip before wattsonAppears finished, is
                    // shown here.
                    if (lightbulb.hidden)
                        lightbulb.Appear(false);
                }
            }
        }
    }
}

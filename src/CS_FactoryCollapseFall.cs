/*
 * Plays the fall scene. It first waits until the player, the collapsing platform, a lightbulb
 * follower and a RechargeOshiro are all tracked. The dummy player then walks to 96 pixels right of
 * Edwin, and the platform cracks and breaks while the music changes and the camera zooms. The
 * player is put into the reflection-fall state. After 2.8 seconds Oshiro is sent to its next node,
 * and time slows to zero over 3.8 real seconds while the camera zooms in. The scene ends once the
 * lightbulb is activated and Explosion is pressed. OnEnd either teleports (on skip) or explodes
 * the lightbulb beside the player when a launch was queued.
 */
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryCollapseFall : CutsceneEntity {
        Level level;
        Player player;
        CustomFactoryNPC edwin;
        RechargeOshiro oshiro;
        LightbulbFollower lb;
        CollapsingMetal platform;

        bool stoppedFollowing;
        /// <summary>
        /// Set only by CheckExplosionLaunch when the press is accepted; OnEnd reads it to decide
        /// whether to explode the lightbulb.
        /// </summary>
        bool launchQueued;

        public CS_FactoryCollapseFall(CustomFactoryNPC npc) : base(true, false) {
            edwin = npc;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
            platform = scene.Tracker.GetEntity<CollapsingMetal>();
            // Any of these may not be tracked yet when the entity is added; Cutscene polls for
            // each one before doing anything.
            lb = scene.Tracker.GetEntity<LightbulbFollower>();
            oshiro = scene.Tracker.GetEntity<RechargeOshiro>();
        }
        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene()));
        }

        protected System.Collections.IEnumerator Cutscene() {
            while (player == null) { player = Scene.Tracker.GetEntity<Player>(); yield return null; }
            while (platform == null) { platform = Scene.Tracker.GetEntity<CollapsingMetal>(); yield return null; }
            while (lb == null) { lb = Scene.Tracker.GetEntity<LightbulbFollower>(); yield return null; }
            while (oshiro == null) { oshiro = Scene.Tracker.GetEntity<RechargeOshiro>(); yield return null; }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            // Waits until the player has landed before the platform starts cracking.
            while (!player.OnGround() || player.Speed.Y < 0)
                yield return null;

            Audio.Play("event:/BZFR/SFX/Collapse/metalPlatformCrack");
            yield return player.DummyWalkToExact((int)edwin.Position.X + 96, false, 1f);

            platform.Crack();
            level.Session.Audio.Music.Event = "event:/none";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();
            Add(new Coroutine(level.ZoomTo(new Vector2(160, 65), 1.4f, 0.2f)));
            yield return 0.1f;
            player.DummyAutoAnimate = false;
            player.Sprite.Play("shaking");
            edwin.Sprite.Play("reachOut");
            yield return 1.2f;
            player.Facing = Facings.Right;
            yield return 1.0f;
            platform.Break();
            level.Session.Audio.Music.Event = "event:/BZFR/OST/CorrodedAbsolution_2";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();
            Add(new Coroutine(level.ZoomBack(0.25f)));
            yield return 0.1f;
            // Switches straight from the dummy state to the falling state, 0.1 seconds after the
            // platform breaks.
            player.StateMachine.State = Player.StReflectionFall;

            yield return 2.8f;
            yield return SlowDownTime();
            EndCutscene(level);
        }

        private System.Collections.IEnumerator SlowDownTime() {
            const float dashSlowdownDuration = 3.8f;
            oshiro.ForceMoveToNextNode();

            float startRate = Engine.TimeRate;
            float startZoom = level.Zoom;
            // Zoom rises linearly to 1.25 times its start value. From a start of 1 at k = 0.5,
            // zoom is 1.125 and the time rate is half of startRate.
            float slowdownZoom = startZoom * 1.25f;
            float elapsed = 0f;

            while (elapsed < dashSlowdownDuration) {
                elapsed += Engine.RawDeltaTime;
                float k = MathHelper.Clamp(elapsed / dashSlowdownDuration, 0f, 1f);
                Engine.TimeRate = MathHelper.Lerp(startRate, 0f, k);
                level.ZoomFocusPoint = new Vector2(160, 90);
                level.ZoomTarget = MathHelper.Lerp(startZoom, slowdownZoom, k);
                // Setting both values every frame makes the zoom follow k directly.
                level.Zoom = level.ZoomTarget;

                // The cutscene can end during the slowdown as soon as the launch is accepted.
                if (CheckExplosionLaunch()) {
                    yield break;
                }

                yield return null;
            }

            Engine.TimeRate = 0f;

            // Once time is fully stopped, this waits with no limit for the lightbulb to be
            // activated and the button pressed.
            while (!CheckExplosionLaunch()) {
                yield return null;
            }
        }

        // Stop the following with owner and set launchqueued if activated
        private bool CheckExplosionLaunch() {
            if (!lb.IsActivated) return false;
            if (lb.IsFollowing) {
                lb.StopFollowing();
                stoppedFollowing = true;
            }
            // Pinned to the player every frame while activated, so it stays with the player even
            // while time is stopped.
            lb.Position = player.Center;
            if (!AbandonedFactoryHelperModule.Explosion.Pressed) return false;

            AbandonedFactoryHelperModule.Explosion.ConsumeBuffer();
            // Normal time is restored before the launch, so the explosion runs at full speed.
            Engine.TimeRate = 1f;
            launchQueued = true;
            return true;
        }

        public override void OnEnd(Level level) {
            Engine.TimeRate = 1f;
            // Only the time rate is restored when no player was found.
            if (player == null) return;

            player.StateMachine.State = Player.StNormal;
            player.Speed.Y = 0;
            while (player.CollideCheck<Solid>()) player.Y--;
            player.ForceCameraUpdate = false;
            player.DummyAutoAnimate = false;
            if (WasSkipped) {
                level.ResetZoom();
                // On skip, the post-fall flag is set before the teleport, so the destination room
                // can see it.
                level.Session.SetFlag("BZFR_collapse_post_fall", true);
                AbandonedFactoryHelperModule.TeleportLevel("i-05-transition2-in-mask-collapse", level, player);
            } else if (launchQueued && lb != null) {
                Vector2 origin = player.Center + new Vector2(16, 0);
                MInput.Disabled = true;
                Input.MoveX.Value = 0;
                Input.MoveY.Value = 0;
                player.Facing = Facings.Left;
                lb.Add(new Coroutine(level.ZoomBack(0.4f)));
                // Both routines run on the lightbulb, so they continue after the cutscene entity
                // is gone.
                lb.Add(new Coroutine(ExplosionLaunchRoutine(lb, player, origin)));
            }
        }

        /// <summary>
        /// Explodes the lightbulb next to the player, keeps movement input and dashes at zero for
        /// 0.3 real seconds, then writes true to the private following field and turns real input
        /// back on.
        /// </summary>
        private static System.Collections.IEnumerator ExplosionLaunchRoutine(LightbulbFollower lb, Player player, Vector2 origin) {
            lb.Position = origin;
            lb.Explode(origin);
            player.Dashes = 0;

            float t = 0f;
            while (t < 0.3f) {
                Input.MoveX.Value = 0;
                Input.MoveY.Value = 0;
                player.Dashes = 0;
                t += Engine.RawDeltaTime;
                yield return null;
            }

            new DynData<LightbulbFollower>(lb).Set("following", true);
            MInput.Disabled = false;
        }
    }
}

/*
 * Runs a scripted collapse sequence. First the player and both NPCs are hidden while the dummy
 * player walks and three distant impacts shake the camera. Then all three reappear and run left to
 * a resting spot, and the player jumps and is forced into a left dash while game time slows to
 * zero. During the jump or the slowdown, an impact fires near Oshiro and fakes the activation of
 * the first inactive lightbulb follower; the scene then waits for the module's Explosion button
 * and shows a fading HUD prompt. OnEnd restores time, dash assist and player state, then either
 * teleports (on skip) or explodes the stored lightbulb; refillImpactFired and activatedLightbulb
 * carry state between these steps.
 */
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Monocle;
using System;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryCollapse : CutsceneEntity {
        const string MusicEvent = "event:/BZFR/OST/CorrodedAbsolution_Intro";
        const float CameraPanDistance = 240f;
        const float ExplosionPromptDelay = 2f;
        const float ExplosionPromptFadeDuration = 1f;

        Level level;
        Player player;
        CustomFactoryNPC oshiro;
        CustomFactoryNPC edwin;
        FadeWipe fade;
        Vector2 cameraStart;
        Vector2 cameraLeft;
        bool refillImpactFired;
        /// <summary>
        /// Set by FireOshiroImpact; if no inactive lightbulb was found it stays null, and OnEnd
        /// then skips the explosion.
        /// </summary>
        LightbulbFollower activatedLightbulb;
        ExplosionPromptUI explosionPrompt;
        /// <summary>
        /// Null until the dash assist setting is captured; OnEnd restores the setting only when
        /// this has a value.
        /// </summary>
        bool? wasDashAssistOn;

        public CS_FactoryCollapse() : base(true, false) { }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
            foreach (CustomFactoryNPC f in Scene.Entities.FindAll<CustomFactoryNPC>()) {
                if (f.cutscene == 32) oshiro = f;
                else if (f.cutscene == 33) edwin = f;
            }
        }

        public override void OnBegin(Level level) {
            level.Session.Audio.Music.Event = MusicEvent;
            level.Session.Audio.Apply();

            Add(new Coroutine(Cutscene()));
        }

        protected System.Collections.IEnumerator Cutscene() {
            // The player may not be tracked yet at start, so this polls every frame.
            while (player == null) { player = Scene.Tracker.GetEntity<Player>(); yield return null; }

            player.StateMachine.State = Player.StDummy;
            // Keeps the camera following the player while it is in the dummy state.
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            // Hidden during Phase 1; made visible again in Phase 2 and in OnEnd.
            player.Visible = false;
            if (oshiro != null) oshiro.Visible = false;
            if (edwin != null) edwin.Visible = false;

            cameraStart = level.Camera.Position;
            cameraLeft = cameraStart - Vector2.UnitX * CameraPanDistance;

            // The glow is faded out by FireOshiroImpact and again in OnEnd.
            if (oshiro != null) oshiro.ActivateGlow();

            yield return Phase1_EmptyChaos();
            yield return Phase2_CharactersEnter();
            EndCutscene(level);
        }

        protected System.Collections.IEnumerator Phase1_EmptyChaos() {
            // The walk runs as its own coroutine, so the impacts below keep their timing however
            // long the walk takes. Phase 1 lasts 3 + 4 + 4 + 5 = 16 seconds, and only the third
            // impact is strong.
            Add(new Coroutine(player.DummyWalkToExact((int)edwin.Position.X + 20, false, 0.6f, false)));
            yield return 3.0f;
            DistantImpact(false);
            yield return 4.0f;
            DistantImpact(false);
            yield return 4.0f;
            DistantImpact(true);
            yield return 5.0f;
        }

        protected System.Collections.IEnumerator Phase2_CharactersEnter() {
            player.Visible = true;
            if (oshiro != null) {
                oshiro.Visible = true;
                oshiro.Maxspeed = 90f;
            }
            if (edwin != null) {
                edwin.Visible = true;
                edwin.Maxspeed = 90f;
            }

            // Resting spots are measured from the camera: with camera X 2000, the resting X is
            // 464, Oshiro goes to 368 (16 pixels lower) and the player runs to 440.
            float restingX = level.Camera.Position.X - 1536f;

            if (oshiro != null) Add(new Coroutine(oshiro.MoveTo(new Vector2(restingX - 96f, oshiro.Y + 16f))));
            if (edwin != null) Add(new Coroutine(edwin.MoveTo(new Vector2(restingX, edwin.Y))));
            yield return 0.5f;

            player.ForceCameraUpdate = true;
            yield return player.DummyRunTo(restingX - 24f, true);
            DistantImpact(true);
            yield return 1f;

            player.Facing = Facings.Right;
            yield return 1f;
            if (oshiro != null) oshiro.Sprite.FlipX = true;

            player.Facing = Facings.Left;
            yield return 0.5f;
            yield return JumpThenDashLeft();
        }

        protected System.Collections.IEnumerator JumpThenDashLeft() {
            player.DummyAutoAnimate = true;

            // AutoJump acts as if jump is held, so the jump reaches full height. Speed.X sends the
            // player left during the rise.
            player.Jump(particles: true, playSfx: true);
            player.AutoJump = true;
            player.Speed.X = -130f;

            // While the player rises, the time rate drops by 1.5 × raw delta each frame, with a
            // floor of 0.3. At 60 fps that is 0.025 per frame, so a rate of 1.0 reaches 0.3 after
            // 28 frames. Raw delta keeps this pace independent of the slowed rate. Each frame also
            // checks whether the player is close to Oshiro.
            while (player.Speed.Y < 0) {
                float target = Engine.TimeRate - Engine.RawDeltaTime * 1.5f;
                Engine.TimeRate = MathHelper.Max(target, 0.3f);
                TryFireOshiroImpact();
                yield return null;
            }

            // Dash assist would pause the game to let the player pick a direction, so it is turned
            // off for this forced left dash and restored afterwards, or in OnEnd.
            wasDashAssistOn = SaveData.Instance.Assists.DashAssist;
            SaveData.Instance.Assists.DashAssist = false;
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            // Real input is disabled; the loop below writes MoveX and MoveY by hand, so the dash
            // and its direction stay fixed.
            MInput.Disabled = true;
            player.OverrideDashDirection = new Vector2(-1, 0);
            // The machine is unlocked so the switch to the dash state can take effect.
            player.StateMachine.Locked = false;
            player.StateMachine.State = player.StartDash();
            // Zeroed here and on every frame of the slowdown, so the player cannot start another
            // dash.
            player.Dashes = 0;
            Add(new Coroutine(level.ZoomTo(new Vector2(130f, 100f), 1.5f, 0.3f)));
            Audio.Play("event:/BZFR/SFX/timeSlowdown");
            float startRate = Engine.TimeRate;
            float elapsed = 0f;
            const float slowdownDuration = 1.4f;

            // The time rate falls linearly from startRate to 0 over 1.4 real seconds: from 0.3, it
            // is 0.15 after 0.7 seconds. The impact fires when the player gets within range of
            // Oshiro or after 1 second, and the flag lets it fire only once.
            while (elapsed < slowdownDuration) {
                elapsed += Engine.RawDeltaTime;
                float k = MathHelper.Clamp(elapsed / slowdownDuration, 0f, 1f);
                Engine.TimeRate = MathHelper.Lerp(startRate, 0f, k);
                Input.MoveX.Value = -1;
                Input.MoveY.Value = 0;
                player.Dashes = 0;

                if (!refillImpactFired && (IsCloseToOshiro() || elapsed >= 1f)) {
                    FireOshiroImpact();
                }

                yield return null;
            }

            // Forces a full stop. The fallback impact makes sure a lightbulb gets picked even if
            // the loop never triggered one.
            Engine.TimeRate = 0f;
            if (!refillImpactFired) {
                FireOshiroImpact();
            }
            // Leaves a dash that is still running, so it does not carry on once time restarts.
            if (player.StateMachine.State == Player.StDash) player.StateMachine.State = Player.StDummy;

            player.OverrideDashDirection = null;
            SaveData.Instance.Assists.DashAssist = wasDashAssistOn.Value;
            MInput.Disabled = false;
            float idleTime = 0f;

            // Scaled delta is zero at a time rate of 0, so raw delta measures the wait. The prompt
            // is created after 2 idle seconds and its Alpha, which starts at 0, reaches 1 over one
            // more second.
            while (!AbandonedFactoryHelperModule.Explosion.Pressed) {
                idleTime += Engine.RawDeltaTime;
                if (idleTime > ExplosionPromptDelay) {
                    if (explosionPrompt == null) {
                        level.Add(explosionPrompt = new ExplosionPromptUI());
                    }
                    explosionPrompt.Alpha = Calc.Approach(explosionPrompt.Alpha, 1f, Engine.RawDeltaTime / ExplosionPromptFadeDuration);
                }
                yield return null;
            }

            if (explosionPrompt != null) {
                explosionPrompt.RemoveSelf();
                explosionPrompt = null;
            }
            // Clears the buffered press, so the same press is not read again later.
            AbandonedFactoryHelperModule.Explosion.ConsumeBuffer();
            Audio.Play("event:/BZFR/SFX/timeResume");
            Engine.TimeRate = 1f;
            // zoom to initial camera point
            if (activatedLightbulb != null) {
                // Attached to the lightbulb rather than to this entity, so the zoom keeps running
                // after the cutscene removes itself at its end.
                activatedLightbulb.Add(new Coroutine(level.ZoomBack(0.5f)));
            }
        }
        /// <summary>
        /// Distance is measured between the two centers, with a default radius of 40 pixels. A
        /// missing NPC or player counts as not close.
        /// </summary>
        protected bool IsCloseToOshiro(float radius = 40f) {
            if (oshiro == null || player == null) return false;
            return Vector2.Distance(player.Center, oshiro.Center) <= radius;
        }

        protected void TryFireOshiroImpact(float radius = 40f) {
            if (refillImpactFired) return;
            if (IsCloseToOshiro(radius)) FireOshiroImpact();
        }

        protected void FireOshiroImpact() {
            refillImpactFired = true;
            // Uses Oshiro's center, falls back to the player's center, and uses the world origin
            // if neither exists.
            Vector2 origin = oshiro != null ? oshiro.Center : (player != null ? player.Center : Vector2.Zero);
            Audio.Play("event:/BZFR/SFX/oshiroRecharge", origin);
            Celeste.Freeze(0.06f);
            level.Shake(0.2f);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
            level.Flash(Calc.HexToColor("fff454") * 0.1f);
            level.Displacement.AddBurst(origin, 0.5f, 8f, 72f, 0.6f);
            level.ParticlesFG.Emit(LightbulbFollower.P_Active, 20, origin, new Vector2(24, 24));

            // Only the first lightbulb in tracker order that is not yet activated is used; the
            // break stops after it.
            foreach (LightbulbFollower l in Scene.Tracker.GetEntities<LightbulbFollower>()) {
                if (!l.IsActivated) {
                    FakeActivateLightbulbVisuals(l);
                    activatedLightbulb = l;
                    Scene.Add(new LightbulbLightningEffect(origin, l.Center));
                    break;
                }
            }
            if (oshiro != null) oshiro.FadeOutGlow();
        }

        /// <summary>
        /// Reads the lightbulb's private sprite, light and bloom fields by name and turns on only
        /// their visuals; any that come back null are skipped. The real Activate call happens
        /// later, in CutsceneExplosionRoutine.
        /// </summary>
        private static void FakeActivateLightbulbVisuals(LightbulbFollower lb) {
            // fake an activation
            DynData<LightbulbFollower> d = new DynData<LightbulbFollower>(lb);
            Sprite sprite = d.Get<Sprite>("sprite");
            VertexLight light = d.Get<VertexLight>("light");
            BloomPoint bloom = d.Get<BloomPoint>("bloom");
            if (light != null) light.Visible = true;
            if (bloom != null) bloom.Visible = true;
            if (sprite != null) sprite.Play("active");
        }

        protected void DistantImpact(bool strong) {
            // A strong impact shakes for 0.4 seconds at up to 1.5 pixels; a weak one shakes for
            // 0.18 seconds at up to 0.8 pixels.
            Add(new Coroutine(Shake(strong ? 0.4f : 0.18f, strong ? 1.5f : 0.8f)));
            Input.Rumble(strong ? RumbleStrength.Medium : RumbleStrength.Light, RumbleLength.Medium);
            Audio.Play("event:/BZFR/SFX/bigClang");
        }

        protected System.Collections.IEnumerator Shake(float duration, float intensity) {
            float t = 0f;
            while (t < duration) {
                // The falloff shrinks linearly from 1 to 0. Each offset is removed after the frame
                // is shown, so the camera returns to where it started and the shakes do not add
                // up.
                float falloff = 1f - t / duration;
                Vector2 offset = new Vector2(
                    Calc.Random.Range(-intensity, intensity) * falloff,
                    Calc.Random.Range(-intensity, intensity) * falloff
                );
                level.Camera.Position += offset;
                yield return null;
                level.Camera.Position -= offset;
                t += Engine.DeltaTime;
            }
        }

        /// <summary>
        /// Runs on both completion and skip, so it undoes every global change made above: time
        /// rate, dash assist, prompt, player state and visibility.
        /// </summary>
        public override void OnEnd(Level level) {
            Engine.TimeRate = 1f;
            if (wasDashAssistOn.HasValue) SaveData.Instance.Assists.DashAssist = wasDashAssistOn.Value;

            if (explosionPrompt != null) {
                explosionPrompt.RemoveSelf();
                explosionPrompt = null;
            }

            if (player != null) {
                player.OverrideDashDirection = null;
                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                player.Visible = true;
                player.AutoJump = false;
                player.StateMachine.Locked = false;
                player.StateMachine.State = Player.StNormal;
                player.Speed = Vector2.Zero;
                while (player.CollideCheck<Solid>()) player.Y--;
                // On skip, the camera jumps straight to the player instead of staying where the
                // scene left it.
                if (WasSkipped) {
                    level.Camera.Position = player.CameraTarget;
                }
            }
            if (oshiro != null) oshiro.Visible = true;
            if (edwin != null) edwin.Visible = true;
            if (oshiro != null) oshiro.FadeOutGlow();
            if (WasSkipped) {
                // A skip can happen while input is disabled during the slowdown, so input is
                // turned back on before teleporting.
                MInput.Disabled = false;
                if (player != null) {
                    AbandonedFactoryHelperModule.TeleportLevel("i-00-collapse", level, player);
                }
            } else if (player != null && activatedLightbulb != null) {
                // On normal completion, input stays disabled until CutsceneExplosionRoutine turns
                // it back on. The explosion origin is 16 pixels right of the player's center.
                Vector2 origin = player.Center + new Vector2(16, 0);
                MInput.Disabled = true;
                Input.MoveX.Value = 0;
                Input.MoveY.Value = 0;
                player.Facing = Facings.Left;
                // Runs on the lightbulb, so it outlives this cutscene entity.
                activatedLightbulb.Add(new Coroutine(CutsceneExplosionRoutine(activatedLightbulb, origin)));
            } else {
                MInput.Disabled = false;
            }
        }

        /// <summary>
        /// Fully activates the lightbulb, moves it to the origin and explodes it there. For the
        /// next 0.3 real seconds movement input is held at zero, then real input returns.
        /// </summary>
        private static System.Collections.IEnumerator CutsceneExplosionRoutine(LightbulbFollower lb, Vector2 origin) {
            lb.Activate();
            lb.Position = origin;
            lb.Explode(origin);

            float t = 0f;
            while (t < 0.3f) {
                Input.MoveX.Value = 0;
                Input.MoveY.Value = 0;
                t += Engine.RawDeltaTime;
                yield return null;
            }

            MInput.Disabled = false;
        }

        /// <summary>
        /// Drawn on the HUD layer in 1920×1080 screen space, as the prompt text followed by the
        /// button icon, centered at (960, 980). With 300-pixel-wide text and a 64-pixel icon, the
        /// total width is 380 and drawing starts at x = 770.
        /// </summary>
        private class ExplosionPromptUI : Entity {
            public float Alpha;

            public ExplosionPromptUI() {
                Tag = Tags.HUD;
            }

            public override void Render() {
                base.Render();
                // Nothing is drawn until the cutscene raises Alpha above zero.
                if (Alpha <= 0f) return;
                MTexture gui = Input.GuiButton(AbandonedFactoryHelperModule.Explosion, Input.PrefixMode.Latest);
                string text = Dialog.Clean("BZFR_explosion_prompt");
                float textWidth = ActiveFont.Measure(text).X;
                float width = textWidth + 16f + gui.Width;
                Vector2 position = new Vector2(960f, 980f);
                float x = position.X - width / 2f;
                ActiveFont.DrawOutline(text, new Vector2(x, position.Y), new Vector2(0f, 0.5f), Vector2.One,
                    Color.White * Alpha, 2f, Color.Black * Alpha);
                gui.DrawJustified(new Vector2(x + textWidth + 16f, position.Y), new Vector2(0f, 0.5f),
                    Color.White * Alpha);
            }
        }
    }
}

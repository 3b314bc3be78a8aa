/*
 * Scripts an elevator ride that climbs, stalls and then crashes downward. The elevator is a solid
 * platform moved by a per-frame vertical speed, with shaking, sparks, red flashing, lighting
 * pulses and looping sounds. Cutscene drives the ride by changing speedY and the phase flags, and
 * Update applies them each frame: it moves the platform, emits sparks by phase, jitters the camera
 * and fades foreground backdrops tagged factoryRed. Lighting pulses and the camera zoom run as
 * side coroutines beside the cutscene. Render draws both sprite layers at the shaken position, and
 * Awake must run before Update because it caches the level.
 */
using Celeste;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity(new string[] { "SolvovanHelper/FactoryElevator" })]
    [Tracked(false)]
    public class FactoryElevator : Solid
    {
        // Picks the spark pattern in Update. While rising, slow sparks fall now and then; while
        // falling, denser sparks rise every frame.
        private enum SparkPhase
        {
            MovingUp,
            Falling
        }

        private Image front;
        private Image backImg;
        private Entity back;
        // Phase fed to a sine while flashing. It grows by 6 per second, so the red backdrops
        // finish one cycle about every 1.05 seconds.
        private float redAlpha = 0f;
        private float shakeTimer;
        private Vector2 shakeValue;
        // Pixels moved per frame, passed straight to MoveV with no scaling by frame time. Negative
        // values move up.
        private float speedY;
        // Extra wait added to the one-second spark interval while rising. It is redrawn in [0, 1)
        // after each burst, so bursts come unevenly.
        private float randomOffset = 0f;
        public Vector2 Start;
        public Vector2 Destination;
        private Level level;
        private bool oneLayer;
        private bool startFlashing;
        private bool startShake;
        public Vector2 RenderPosition => Position + shakeValue - new Vector2(0, 0);
        // Camera jitter steps, read in pairs by index % 11 and scaled to 0.5 pixel per frame. The
        // 11 x steps sum to zero, so each full cycle returns the horizontal camera offset to where
        // it began.
        private List<int> directionsX = new List<int>() { 1, 0, -1, 2, -1, -1, 0, 2, -2, 1, -1 };
        private List<int> directionsY = new List<int>() { 0, 1, -1, 2, -2, -1, -1, -1, -2, 2, 1 };
        private int index = 0;
        private SoundSource moveLoopSfx;
        private SoundSource crashLoopSfx;
        private SoundSource alarmLoopSfx;

        private SparkPhase sparkPhase = SparkPhase.MovingUp;
        // Smaller, slower and narrower sparks, used while the elevator rises.
        public static ParticleType P_SparksSlow = new ParticleType
        {
            Source = GFX.Game["particles/shatter"],
            Color = Calc.HexToColor("f3f788"),
            Color2 = Calc.HexToColor("ffc06e"),
            ColorMode = ParticleType.ColorModes.Blink,
            FadeMode = ParticleType.FadeModes.Late,
            Size = 0.5f,
            SizeRange = 0.2f,
            RotationMode = ParticleType.RotationModes.SameAsDirection,
            LifeMin = 0.1f,
            LifeMax = 0.3f,
            SpeedMin = 40f,
            SpeedMax = 60f,
            DirectionRange = (float)Math.PI / 8f
        };

        // Larger, faster and wider sparks, emitted every frame while the elevator falls.
        public static ParticleType P_Sparks = new ParticleType
        {
            Source = GFX.Game["particles/shatter"],
            Color = Calc.HexToColor("f3f788"),
            Color2 = Calc.HexToColor("ffc06e"),
            ColorMode = ParticleType.ColorModes.Blink,
            FadeMode = ParticleType.FadeModes.Late,
            Size = 0.75f,
            SizeRange = 0.25f,
            RotationMode = ParticleType.RotationModes.SameAsDirection,
            LifeMin = 0.2f,
            LifeMax = 0.4f,
            SpeedMin = 50f,
            SpeedMax = 70f,
            DirectionRange = (float)Math.PI / 4f
        };

        public FactoryElevator(EntityData data, Vector2 offset) : base(data.Position + offset, 40f, 60f, safe: true)
        {
            Depth = -100;
            oneLayer = data.Bool("oneLayer");
            
            string spritePath = "objects/elevator/factory/elevator_f";
            if (oneLayer) spritePath = "objects/elevator/factory/elevator_fb";

            // The centered origin makes Position the sprite's center, which the hitbox offsets and
            // RenderPosition both build on.
            Add(front = new Image(GFX.Game[spritePath]));
            front.CenterOrigin();
            Start = Position;
            // Requires at least one node. The climb ends once the car comes within 40 pixels of
            // this node's Y.
            Destination = data.Nodes[0] + offset;
            // The 40-by-60 size given to the base only sizes this strip. The strip is 40 wide and
            // 8 tall, spanning x -20 to 20 and y 32 to 40 relative to Position, so only a floor
            // below the center collides.
            Collider = new Hitbox(Width, 8f, -Width / 2f, Height / 2f + 2f);

            Add(moveLoopSfx = new SoundSource());
            Add(crashLoopSfx = new SoundSource());
            Add(alarmLoopSfx = new SoundSource());

            SurfaceSoundIndex = 7;

        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Update, setLighting and the cutscene all use this cached level, so they depend on
            // Awake having run.
            level = SceneAs<Level>();
            scene.Add(new Rope()
            {
                elevator = this
            });
            // With oneLayer set, the front uses the combined texture and no back layer exists.
            // backImg then stays null, which both Render and the tilt loop check.
            if (!oneLayer)
            {
                backImg = new Image(GFX.Game["objects/elevator/factory/elevator_b"]);
                backImg.CenterOrigin();
                // The back layer sits on its own entity so it can draw at depth 1000, behind the
                // player, while the car draws at -100.
                scene.Add(back = new Entity(Position));
                back.Add(backImg);
                back.Depth = 1000;
            }

        }

        public override void Update()
        {
            base.Update();
            // The shake offset is re-rolled every 0.04 seconds and cleared when the timer runs
            // out, so drawing returns to the true position.
            if (shakeTimer > 0f)
            {
                shakeTimer -= Engine.DeltaTime;
                if (shakeTimer <= 0f)
                {
                    shakeValue = Vector2.Zero;
                }
                else if (base.Scene.OnInterval(0.04f))
                {
                    shakeValue = Calc.Random.ShakeVector() * 0.7f;
                }
            }
            if (speedY != 0f) MoveV(speedY);

            // While flashing, the sine of redAlpha sets the fade multiplier of every foreground
            // backdrop tagged factoryRed. Otherwise the multiplier is held at zero every frame, so
            // the red stays hidden outside the crash.
            if (startFlashing)
            {
                redAlpha += Engine.DeltaTime * 6f;
                foreach (Backdrop bd in level.Foreground.GetEach<Backdrop>("factoryRed")) bd.FadeAlphaMultiplier = (float)Math.Sin(redAlpha);
            }
            else
            {
                foreach (Backdrop bd in level.Foreground.GetEach<Backdrop>("factoryRed")) bd.FadeAlphaMultiplier = 0f;
            }

            switch (sparkPhase)
            {
                case SparkPhase.MovingUp:
                    // Only a climb faster than 0.5 pixel per frame makes sparks, at intervals of 1
                    // to 2 seconds. The emit points are 42 pixels above the hitbox top; with the
                    // top at Position.Y + 32, that is 10 pixels above the center.
                    if (speedY < -0.5f && base.Scene.OnInterval(1f + randomOffset))
                    {
                        randomOffset = (float)Calc.Random.NextDouble();
                        level.ParticlesBG.Emit(P_SparksSlow, 8, new Vector2(Left + 1f, Top - 42f), Vector2.Zero, (float)Math.PI / 2f);
                        level.ParticlesBG.Emit(P_SparksSlow, 8, new Vector2(Right - 1f, Top - 42f), Vector2.Zero, (float)Math.PI / 2f);
                    }
                    break;
                // Falling sparks come every frame at any nonzero speed, four per side, aimed
                // upward.
                case SparkPhase.Falling:
                    if (speedY != 0f)
                    {
                        level.ParticlesBG.Emit(P_Sparks, 4, new Vector2(Left + 1f, Top - 42f), Vector2.Zero, -(float)Math.PI / 2f);
                        level.ParticlesBG.Emit(P_Sparks, 4, new Vector2(Right, Top - 42f), Vector2.Zero, -(float)Math.PI / 2f);
                    }
                    break;
            }

            // Camera jitter runs every frame while startShake is on, and a strong rumble repeats
            // every 0.6 seconds. rumbleTimer starts at zero, so the first shaking frame rumbles at
            // once.
            if (startShake)
            {
                level.Camera.X += directionsX[index % 11] * 0.5f;
                level.Camera.Y += directionsY[index % 11] * 0.5f;
                index++;

                rumbleTimer -= Engine.DeltaTime;
                if(rumbleTimer <= 0f)
                {
                    Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);
                    rumbleTimer = 0.6f;
                }
            }

        }
        private float rumbleTimer = 0f;
        // Yielding this from a coroutine starts the sprite shake and waits out its length, so the
        // caller resumes only when the shake ends.
        public IEnumerator shake(float time)
        {
            shakeTimer = time;
            yield return time;
        }

        // Pulses the lighting alpha from beginAlpha to endAlpha with a CubeOut tween, then back
        // again unless shouldReset is false. A full pulse lasts delay plus twice duration. It is
        // always started as its own Coroutine, so the cutscene keeps going during it.
        private IEnumerator setLighting(float duration, float beginAlpha, float endAlpha, bool shouldReset=true, float delay=0f)
        {
            if(delay > 0f) yield return delay;

            Audio.Play("event:/BZFR/SFX/lightFlickerFar");
            Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, duration, start: true);
            tween.OnUpdate = delegate (Tween t)
            {
                level.Lighting.Alpha = MathHelper.Lerp(beginAlpha, endAlpha, t.Eased);
            };
            Add(tween);
            yield return tween.Wait();
            if (shouldReset)
            {
                Tween resetTween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeOut, duration, start: true);
                resetTween.OnUpdate = delegate (Tween t)
                {
                    level.Lighting.Alpha = MathHelper.Lerp(endAlpha, beginAlpha, t.Eased);
                };
                Add(resetTween);
                yield return resetTween.Wait();
            }
        }

        // Drives the whole ride frame by frame through speedY. Each Approach loop ends because
        // Calc.Approach returns the exact target once it is within one step, so the float equality
        // tests are eventually met.
        public IEnumerator Cutscene(Player player)
        {
            moveLoopSfx.Play("event:/BZFR/SFX/elevatorMove");
            // Ramping from 0 to -0.7 at 0.001 per frame takes 700 frames, about 11.7 seconds at 60
            // frames per second.
            while (speedY != -0.7f)
            {
                speedY = Calc.Approach(speedY, -0.7f, 0.001f);
                yield return null;
            }

            Add(new Coroutine(setLighting(0.2f, 0.25f, 0.5f)));

            while (Position.Y > Destination.Y + 40f)
            {
                yield return null;
            }

            Add(new Coroutine(setLighting(0.15f, 0.25f, 0.5f)));

            while (speedY != -0.4f)
            {
                speedY = Calc.Approach(speedY, -0.4f, 0.1f);
                yield return null;
            }

            yield return 1f;

            // The component coroutine sets the speed before MoveV runs in the same Update.
            // Stepping from -0.4 toward 2 by 1 gives 0.6, 1.6 and 2, so the car drops 4.2 pixels
            // over three frames before halting.
            while (speedY != 2f)
            {
                speedY = Calc.Approach(speedY, 2f, 1f);
                yield return null;
            }

            Audio.Play("event:/BZFR/SFX/elevatorHalt");
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Long);
            moveLoopSfx.Stop();
            speedY = 0f;

            yield return shake(0.5f);
            Add(new Coroutine(setLighting(0.3f, 0.25f, 0.5f)));
            yield return 0.4f;
            Add(new Coroutine(setLighting(0.2f, 0.25f, 0.5f)));

            yield return 0.6f;
            yield return Textbox.Say("SiTM_elevator_fail_1");
            // From here Update switches to falling sparks, and this phase is never set back.
            sparkPhase = SparkPhase.Falling;
            yield return 0.5f;

            // Right is the hitbox edge at Position.X + 20, so the player walks to 4 pixels right
            // of the center.
            yield return player.DummyWalkToExact((int)Right - 16, false, 0.5f);

            Audio.Play("event:/BZFR/SFX/elevatorFall1");
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Long);

            yield return shake(0.1f);
            // Silences the session music before the fall.
            level.Session.Audio.Music.Event = "event:/none";
            level.Session.Audio.Apply(false);

            yield return shake(0.2f);
            player.DummyAutoAnimate = false;
            player.Sprite.Play("shaking");
            Add(new Coroutine(ZoomCamera(player)));

            // Going from 0 to 4 in steps of 0.2 takes 20 frames. Meanwhile both images tilt toward
            // 0.07 radians at 0.015 per frame, reaching it in 5 frames, and the tilt is kept
            // afterward.
            while (speedY != 4f)
            {
                speedY = Calc.Approach(speedY, 4f, 0.2f);
                float rotation = Calc.Approach(front.Rotation, 0.07f, 0.015f);
                front.Rotation = rotation;
                if (backImg != null) backImg.Rotation = rotation;
                yield return null;
            }

            speedY = 0f;
            Add(new Coroutine(setLighting(0.2f, 0.25f, 0.5f)));

            yield return shake(0.2f);
            Add(new Coroutine(setLighting(0.3f, 0.25f, 0.5f)));

            yield return Textbox.Say("SiTM_elevator_fail_2");
            yield return 0.5f;

            player.DummyAutoAnimate = true;
            yield return player.DummyWalkToExact((int)CenterX, false, 0.2f, keepWalkingIntoWalls: true);
            player.DummyAutoAnimate = false;

            player.Sprite.Play("shaking");

            yield return 0.5f;

            player.Sprite.Play("tired");
            Add(new Coroutine(setLighting(0.2f, 0.25f, 0.5f)));

            Audio.Play("event:/BZFR/SFX/elevatorFall2");
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);

            // startShake turns on the camera jitter and rumble in Update for this 15-frame ramp
            // from 0 to 3.
            startShake = true;

            while (speedY != 3f)
            {
                speedY = Calc.Approach(speedY, 3f, 0.2f);
                yield return null;
            }

            startShake = false;
            speedY = 0f;

            // With no reset and a 0.2 second delay, the lighting ends at 0.5 and stays there.
            Add(new Coroutine(setLighting(0.1f, 0.25f, 0.5f, false, 0.2f)));

            yield return shake(0.2f);
            yield return 0.5f;

            startFlashing = true;
            startShake = true;

            crashLoopSfx.Play("event:/BZFR/SFX/elevatorCrashLoop");

            // Going from 0 to 5 takes 25 frames. The alarm starts once the speed passes 4, and the
            // Playing check keeps it from restarting each frame.
            while (speedY != 5f)
            {
                speedY = Calc.Approach(speedY, 5f, 0.2f);
                if (speedY > 4f && !alarmLoopSfx.Playing)
                {
                    alarmLoopSfx.Play("event:/BZFR/SFX/dangerAlarm");
                }
                yield return null;
            }

            MiniTextbox mini = new MiniTextbox("SiTM_elevator_fail_3");
            Scene.Add(mini);
            // The car keeps falling at 5 pixels per frame through these 5.5 seconds, about 1650
            // pixels at 60 frames per second, while flashing and jitter continue.
            yield return 5f;

            Audio.Play("event:/BZFR/SFX/elevatorCrashEnd");
            Input.Rumble(RumbleStrength.Strong, (RumbleLength)4);

            yield return 0.5f;
            crashLoopSfx.Stop();
            alarmLoopSfx.Stop();
            speedY = 0f;
            // The ride ends with every loop stopped and the speed at zero. Turning flashing off
            // makes Update clear the red backdrops on the next frame.
            startFlashing = startShake = false;
        }

        // Runs beside the cutscene. After 0.2 seconds it zooms to 1.5 on screen point (110, 92)
        // over 0.1 seconds, then switches the player to the tired animation.
        private IEnumerator ZoomCamera(Player player)
        {
            yield return 0.2f;
            yield return level.ZoomTo(new Vector2(110f, 92f), 1.5f, 0.1f);
            player.Sprite.Play("tired");
        }

        // Both layers are placed at the shaken position. Monocle's RenderPosition setter turns
        // that position into an offset from each image's own entity, so the back image follows the
        // car even though its entity stays where Awake placed it.
        public override void Render()
        {
            base.Render();
            if (backImg != null) backImg.RenderPosition = RenderPosition;
            front.RenderPosition = RenderPosition;
        }

        // Separate entity added in Awake that holds a reference to its elevator and sits at depth
        // 1800.
        private class Rope : Entity
        {
            public FactoryElevator elevator;

            public Rope()
            {
                Depth = 1800;
            }
        }
    }
}

/*
 * Two switches that each set a session flag once: a lever the player talks to, and a valve solid
 * that must be dashed into from above. Each checks its flag when placed, so a flag that is already
 * set shows the finished state and blocks a repeat. The valve sets hm_audio_flag halfway through
 * its sinking motion but sets its own flag only after that motion ends. The turning field covers
 * the gap between the two.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [Tracked(true)]
    [CustomEntity(new string[] { "SolvovanHelper/HugeMessLever" })]
    public class HugeMessLever : Entity
    {
        private Sprite sprite;
        private string flag;
        private Level level;
        private TalkComponent talkComponent;

        public HugeMessLever(EntityData data, Vector2 offset) : base(data.Position + offset)
        {
            Depth = 100;
            Add(sprite = AbandonedFactoryHelperModule.SpriteBank.Create("hm_lever"));
            sprite.Play("idle");
            flag = data.Attr("flag");

            // The hitbox matches the sprite size and is centered on Position.
            Collider = new Hitbox(sprite.Width, sprite.Height, -sprite.Width / 2, -sprite.Height / 2);

            // Talking works from a 32-by-24 area, centered horizontally and reaching 24 pixels
            // down from the origin. The prompt is drawn 16 pixels above.
            Add(talkComponent = new TalkComponent(new Rectangle(-16, 0, 32, 24), new Vector2(0f, -16f), onTalk));
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = SceneAs<Level>();

            // Checked in Added, before the first frame: if the flag is set, the lever starts in
            // its active pose with talking disabled.
            if (level.Session.GetFlag(flag))
            {
                sprite.Play("idle_active");
                talkComponent.Enabled = false;
            }
        }

        void onTalk(Player player)
        {
            Add(new Coroutine(onTalkRoutine()));
        }

        private IEnumerator onTalkRoutine()
        {
            sprite.Play("switch");
            Audio.Play("event:/BZFR/SFX/lever", Position);
            level.Session.SetFlag(flag, true);
            level.Shake(0.3f);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            level.Flash(Color.White * 0.3f, false);

            // Disabling talk right after setting the flag makes the lever usable once per load.
            talkComponent.Enabled = false;
            yield return 0.1f;
        }
    }

    [Tracked(true)]
    [CustomEntity(new string[] { "SolvovanHelper/HugeMessPipe" })]
    public class HugeMessPipe : Solid
    {
        private Sprite sprite;
        private PlayerCollider playerCollider;
        private string flag;
        private Level level;
        private bool turning;

        // The base is shifted by (-8, -12) to center the 16-by-24 box on the placed point. The
        // collider is then moved by (4, 4), so it covers x -4 to 12 and y -8 to 16 around that
        // point.
        public HugeMessPipe(EntityData data, Vector2 offset) : base(data.Position + offset + new Vector2(-8, -12), 16f, 24f, true)
        {
            Depth = 100;
            Add(sprite = AbandonedFactoryHelperModule.SpriteBank.Create("hm_valve"));
            flag = data.Attr("flag");
            Collider.Position += new Vector2(4f, 4f);

            OnDashCollide = OnDashed;
        }
        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = SceneAs<Level>();
        }
        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            // Already-activated valves start 12 pixels lower, where the animated activation leaves
            // them.
            if (level.Session.GetFlag(flag))
            {
                Position.Y += 12;
            }
        }
        public override void Update()
        {
            base.Update();
            // Relaxes any stretch back to 1 at 4 units per second, so the 0.5 widening in Activate
            // fades in 0.125 seconds.
            sprite.Scale.X = Calc.Approach(sprite.Scale.X, 1, Engine.DeltaTime * 4);
            sprite.Scale.Y = Calc.Approach(sprite.Scale.Y, 1, Engine.DeltaTime * 4);
        }
        private DashCollisionResults OnDashed(Player player, Vector2 direction)
        {
            // Only a downward dash while the flag is off and no turn runs activates the valve; any
            // other dash is overridden.
            if (level.Session.GetFlag(flag) || turning) return DashCollisionResults.NormalOverride;
            else if (direction == Vector2.UnitY)
            {
                turning = true;
                Add(new Coroutine(Activate()));

                return DashCollisionResults.NormalCollision;
            }
            return DashCollisionResults.NormalOverride;
        }


        public override void Render()
        {
            base.Render();
        }


        private IEnumerator Activate()
        {
            Audio.Play("event:/new_content/game/10_farewell/fusebox_hit_2", Position);
            sprite.Scale.X += 0.5f;
            yield return 0.1f;
            sprite.Play("spin");
            Audio.Play("event:/BZFR/SFX/drill", Position);

            // The target is fixed at the start, but each frame lerps from the current position.
            // Because ExpoIn stays near zero early, most of the 12-pixel drop happens late in the
            // 1.5 seconds.
            Vector2 targetPosition = Position + new Vector2(0, 12);
            float at = 0;
            while (at < 1)
            {
                Vector2 newPos = Vector2.Lerp(Position, targetPosition, Ease.ExpoIn(at));
                MoveToX(newPos.X);
                MoveToY(newPos.Y);
                at = MathHelper.Clamp(at + Engine.DeltaTime / 1.5f, 0f, 1f);
                yield return null;

                // Once the timeline passes its halfway point, hm_audio_flag is set each frame
                // while the valve is still sinking.
                if (at >= 0.5f)
                {
                    level.Session.SetFlag("hm_audio_flag", true);
                }
            }
            sprite.Play("idle");
            level.Shake();
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);

            // The flag is set only after the move ends; turning keeps a dash during the motion
            // from starting a second run.
            level.Session.SetFlag(flag, true);
            yield break;
        }
    }
}

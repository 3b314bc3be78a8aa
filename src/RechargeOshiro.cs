using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/RechargeOshiro")]
    [Tracked(false)]
    public class RechargeOshiro : Entity
    {
        private enum MoveState { Idle, Moving }

        private const string GlowPath = "objects/oshiroRecharge/BZFR/factory/glow";
        private const float Radius = 24f;

        // Indicator Settings
        private const string ArrowTexturePath = "objects/oshiroRecharge/BZFR/factory/arrow";
        private const string NodeTexturePath = "objects/oshiroRecharge/BZFR/factory/node";
        private const float ArrowSpacing = 8f;
        private const float ArrowTravelSpeed = 32f;
        private const float ArrowEndFadeDistance = 16f;
        private const float IndicatorFadeSpeed = 4f;
        private const float MovingSpriteAlpha = 0.6f;
        private const float DreamBlockGlowDim = 0.5f;

        // State Machine
        private MoveState state;
        private readonly List<Vector2> waypoints;
        private int currentWaypoint;
        private bool depleted;

        // Facing Lock
        private bool facingLocked;
        private Vector2 facingLockTarget;

        // Behavior Properties
        private readonly float moveTime;
        private readonly float glowBrightness; // 0 = dim, 1 = full Oshiro glow
        private float glowDim;                 // smoothed dim factor (0 = full bright, 1 = fully dimmed)

        // Components
        private Sprite sprite;
        private Image glow;
        private float glowAlpha;
        private float glowTargetAlpha;
        private bool hasGlowAsset;
        private SineWave pulseSine;
        private float pulse;
        private float spriteAlpha;   // smoothed alpha for the Oshiro sprite (dimmed while moving)
        private SoundSource moveSfx;

        // Behavior Properties
        private static readonly Color GlowColor = Calc.HexToColor("fff454");
        private static readonly FieldInfo lookoutInteracting = typeof(Lookout).GetField("interacting", BindingFlags.Instance | BindingFlags.NonPublic);
        private bool inFront;
        private readonly int indicatorCount;

        // Indicator State
        private readonly float[] indicatorAlpha;

        // Cached textures
        private readonly MTexture arrowTexture;
        private readonly MTexture nodeTexture;
        private float arrowTravel;

        // other state
        private bool playerUsingLookout;
        private Player player;

        public RechargeOshiro(EntityData data, Vector2 offset)
            : base(data.Position + offset)
        {
            moveTime = data.Float("moveTime", 1f);
            inFront = data.Bool("inFront", false);
            glowBrightness = data.Float("glowBrightness", 1f);

            // The spawn position is waypoint 0, so nodes become waypoints 1..n and segment i runs
            // from waypoint i to i + 1.
            waypoints = new List<Vector2> { Position };
            foreach (Vector2 node in data.Nodes)
                waypoints.Add(node + offset);
            currentWaypoint = 0;

            indicatorCount = data.Int("indicatorCount", 1);

            // One indicator per segment between consecutive waypoints; with no nodes the array is
            // empty and nothing is drawn.
            indicatorAlpha = new float[Math.Max(waypoints.Count - 1, 0)];
            arrowTexture = GFX.Game.Has(ArrowTexturePath) ? GFX.Game[ArrowTexturePath] : GFX.Game["particles/rect"];
            nodeTexture = GFX.Game.Has(NodeTexturePath) ? GFX.Game[NodeTexturePath] : GFX.Game["particles/rect"];

            // Negative depth draws in front of most entities; 100 puts Oshiro behind the player.
            Depth = inFront ? -15000 : 100;

            Collider = new Circle(Radius);

            // Optional glow image, used only if the asset exists.
            hasGlowAsset = GFX.Game.Has(GlowPath);
            if (hasGlowAsset)
            {
                glow = new Image(GFX.Game[GlowPath]);
                glow.CenterOrigin();
                Add(glow);
            }

            Add(pulseSine = new SineWave(0.4f));
            pulseSine.Randomize();

            // Add the Oshiro sprite
            Add(sprite = GFX.SpriteBank.Create("oshiro"));
            // Frames can differ in size, so the origin is re-centred on every frame change to keep
            // the sprite from jumping.
            sprite.OnFrameChange = JustifySpriteOrigin;
            sprite.Play("idle", restart: true);
            sprite.JustifyOrigin(0.5f, 0.5f);

            Add(new PlayerCollider(OnPlayerCollide));

            Add(moveSfx = new SoundSource());
            glowAlpha = 1f;
            glowTargetAlpha = 1f;
            state = MoveState.Idle;
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            player = scene.Tracker.GetEntity<Player>();
            FacePlayer();

            // Maps the sine from -1..1 onto 0..1, so the glow has its pulsed look on the first
            // frame instead of after one Update.
            pulse = (pulseSine.Value + 1f) * 0.5f;
            if (glow != null)
            {
                float scale = 1.0f + pulse * 0.08f;
                glow.Scale = new Vector2(scale, scale);
                glow.Color = Color.White * (glowAlpha * CurrentGlowBrightness * (0.8f + pulse * 0.2f));
            }
        }

        // The how-bright factor actually used to render glow + indicators this frame:
        // glowBrightness reduced by the smoothed DreamBlock dim.
        private float CurrentGlowBrightness => glowBrightness * (1f - glowDim);

        public override void Update()
        {
            base.Update();
            player = Scene.Tracker.GetEntity<Player>();
            playerUsingLookout = IsPlayerUsingLookout();

            // Scroll arrows along the upcoming segments.
            arrowTravel = (arrowTravel + ArrowTravelSpeed * Engine.DeltaTime) % ArrowSpacing;

            // Each segment's indicator fades in/out smoothly depending on whether
            // the segment is currently indicated.
            for (int i = 0; i < indicatorAlpha.Length; i++)
            {
                float target = IsSegmentIndicated(i) ? 1f : 0f;
                indicatorAlpha[i] = Calc.Approach(indicatorAlpha[i], target, IndicatorFadeSpeed * Engine.DeltaTime);
            }

            glowAlpha = Calc.Approach(glowAlpha, glowTargetAlpha, Engine.DeltaTime * 4f);
            // Inside a DreamBlock the glow eases toward half brightness at 2 per second and
            // recovers the same way once clear.
            glowDim = Calc.Approach(glowDim, CollideCheck<DreamBlock>() ? DreamBlockGlowDim : 0f, Engine.DeltaTime * 2f);

            // Update glow pulse
            pulse = (pulseSine.Value + 1f) * 0.5f;
            if (glow != null)
            {
                float scale = 1.0f + pulse * 0.08f;
                glow.Scale = new Vector2(scale, scale);
                glow.Color = Color.White * (glowAlpha * CurrentGlowBrightness * (0.8f + pulse * 0.2f));
            }

            // Oshiro dims while moving to a new node, returns to full when idle.
            spriteAlpha = Calc.Approach(spriteAlpha, state == MoveState.Moving ? MovingSpriteAlpha : 1f, Engine.DeltaTime * 4f);
            sprite.Color = Color.White * spriteAlpha;

            if (state == MoveState.Idle)
            {
                // While a scripted cutscene holds Oshiro's facing, keep it locked
                // on the chosen target instead of auto-facing the player.
                if (facingLocked)
                    sprite.Scale.X = facingLockTarget.X >= Position.X ? 1f : -1f;
                else
                    FacePlayer();
            }
        }

        private bool IsPlayerUsingLookout()
        {
            foreach (Entity entity in Scene.Tracker.GetEntities<Lookout>())
            {
                Lookout lookout = (Lookout)entity;
                // Reads the non-public "interacting" field through reflection; the cast assumes
                // the field exists and is a bool.
                if ((bool)lookoutInteracting.GetValue(lookout))
                    return true;
            }
            return false;
        }

        // A segment is indicated when it is not already depleted and it falls within
        // the upcoming window starting at the current node.
        private bool IsSegmentIndicated(int segment)
        {
            // While the player uses a lookout every segment is shown; otherwise indicatorCount
            // segments from the current waypoint on.
            int windowSize = playerUsingLookout ? indicatorAlpha.Length : indicatorCount;
            // Depletion hides all indicators, and segments already passed never show again.
            return !depleted && segment >= currentWaypoint && segment < currentWaypoint + windowSize;
        }

        private void RenderIndicators()
        {
            for (int i = 0; i < indicatorAlpha.Length; i++)
            {
                float alpha = indicatorAlpha[i];

                // Skipping nearly invisible segments avoids drawing arrows that have fully faded.
                if (alpha <= 0.01f)
                    continue;

                RenderArrowLine(waypoints[i], waypoints[i + 1], alpha);

                nodeTexture.DrawCentered(waypoints[i + 1], Color.White * (alpha * (0.2f + pulse * 0.25f)) * Math.Min(1f, CurrentGlowBrightness * 1.2f));
            }
        }

        private void RenderArrowLine(Vector2 from, Vector2 to, float alpha)
        {
            Vector2 delta = to - from;
            float length = delta.Length();
            // Segments shorter than a pixel are skipped so the division by length below never
            // divides by zero.
            if (length < 1f)
                return;

            delta /= length; // normalised direction
            float rotation = Calc.Angle(delta); // 0 = right

            for (float d = arrowTravel; d < length; d += ArrowSpacing)
            {
                // fade in/out near both edges
                float edgeFade = Calc.Clamp(Math.Min(d, length - d) / ArrowEndFadeDistance, 0f, 1f);
                arrowTexture.DrawCentered(from + delta * d, Color.White * (alpha * edgeFade), 1f, rotation);
            }
        }

        public override void Render()
        {
            // Indicators are drawn before the glow and base.Render, so the sprite sits on top of
            // the arrows.
            RenderIndicators();

            if (glowAlpha > 0f)
            {
                float texRadius = Radius + pulse * 1.5f;
                float gAlpha = glowAlpha * CurrentGlowBrightness * (1.1f + pulse * 0.3f);

                for (int i = 0; i < 9; i++)
                {
                    // Nine rings spread across half the radius around texRadius; edgeFade peaks at 1 for
                    // the middle ring and falls to 1 - 4 * (0.444)^2 ≈ 0.21 at the outer ones,
                    // giving a soft band.
                    float n = (i + 0.5f) / 9f;
                    float layerOffsetFromCenter = (n - 0.5f) * 0.5f * Radius;
                    float circleRadius = texRadius + layerOffsetFromCenter;
                    float edgeFade = 1f - 4f * (n - 0.5f) * (n - 0.5f);
                    Draw.Circle(Center, circleRadius, GlowColor * gAlpha * edgeFade * 0.4f, 16);
                }
            }

            base.Render();
        }

        private void FacePlayer()
        {
            if (player == null) return;
            sprite.Scale.X = player.Position.X >= Position.X ? 1f : -1f;
        }

        private void OnPlayerCollide(Player p)
        {
            // Touches count only while idle and not depleted, so one touch cannot advance more
            // than one waypoint.
            if (state != MoveState.Idle || depleted) return;

            // Only relight a lightbulb that is following the player and not yet active.
            LightbulbFollower follower = FindFollowingLightbulb();
            // Only the first following lightbulb is considered; if it is already active the touch
            // does nothing.
            if (follower == null || follower.IsActivated) return;

            Refill(follower);
        }

        private LightbulbFollower FindFollowingLightbulb()
        {
            foreach (LightbulbFollower follower in Scene.Tracker.GetEntities<LightbulbFollower>())
            {
                if (follower.IsFollowing)
                    return follower;
            }
            return null;
        }

        private void Refill(LightbulbFollower lb)
        {
            lb.Activate();
            Scene.Add(new LightbulbLightningEffect(Center, lb.Center));

            PlayRefillImpact();

            // Each refill advances one waypoint; after the last one Oshiro stays depleted, fades
            // its glow and stops colliding.
            if (currentWaypoint < waypoints.Count - 1)
            {
                currentWaypoint++;
                BeginMove(waypoints[currentWaypoint]);
            }
            else
            {
                depleted = true;
                glowTargetAlpha = 0f;
                // Passing through once finished, so the player is no longer blocked by a spent
                // Oshiro.
                Collidable = false; // pass-through once finished
            }
        }

        /// <summary>
        /// Unlike Refill, this never depletes Oshiro when already at the last waypoint.
        /// </summary>
        public void ForceMoveToNextNode()
        {
            if (currentWaypoint < waypoints.Count - 1)
            {
                currentWaypoint++;
                BeginMove(waypoints[currentWaypoint]);
            }
        }

        public void PlayRefillImpact()
        {
            Level level = SceneAs<Level>();
            Audio.Play("event:/BZFR/SFX/oshiroRecharge", Position);
            Celeste.Freeze(0.02f);
            level.Shake(0.2f);
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            level.Flash(GlowColor * 0.1f);
            level.Displacement.AddBurst(Position, 0.5f, 8f, 72f, 0.6f);
            level.ParticlesFG.Emit(LightbulbFollower.P_Active, 20, Position, new Vector2(Radius, Radius));
            Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
        }

        private void BeginMove(Vector2 target)
        {
            bool rightwards = target.X - Position.X > 0f;
            Audio.Play("event:/char/badeline/temple_move_first", Position);
            moveSfx.Play(
                rightwards ? "event:/char/oshiro/move_04_pace_right" : "event:/char/oshiro/move_04_pace_left");

            state = MoveState.Moving;
            Collidable = false; // player passes through while Oshiro moves
            glowTargetAlpha = 0f;

            if (sprite.Has("move"))
                sprite.Play("move", restart: false);
            sprite.Scale.X = target.X >= Position.X ? 1f : -1f;

            Vector2 start = Position;
            // Zero distance: no tween to play, so finish the move without arming one.
            if (start == target)
            {
                FinishMove();
                return;
            }
            Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, moveTime, start: true);

            tween.OnUpdate = (t) =>
            {
                if (Scene.OnInterval(0.05f))
                    TrailManager.Add(this, Color.GreenYellow, 1f);
                // Position is lerped from the captured start, so each tween frame is independent
                // of earlier frames.
                Position = Vector2.Lerp(start, target, t.Eased);
            };
            tween.OnComplete = (t) =>
            {
                // Snaps to the exact target so float easing cannot leave Oshiro slightly off the
                // node.
                Position = target;
                FinishMove();
            };
            Add(tween);
        }

        private void FinishMove()
        {
            Collidable = true;
            glowTargetAlpha = 1f;
            sprite.Play("idle");
            state = MoveState.Idle;
        }

        // true while Oshiro is in the non-idle state.
        public bool IsMoving => state == MoveState.Moving;

        // true when Oshiro has reached the last node of his waypoint chain.
        public bool IsAtLastWaypoint => currentWaypoint >= waypoints.Count - 1;

        // Moves Oshiro directly to the FINAL node of his waypoint chain, regardless
        // of which node he is currently at.
        public void ForceToLastWaypoint()
        {
            if (IsAtLastWaypoint) return;
            currentWaypoint = waypoints.Count - 1;
            BeginMove(waypoints[currentWaypoint]);
        }

        // Locks Oshiro's sprite to face a fixed world point for the duration of a
        // scripted cutscene.
        public void LockFacingTowards(Vector2 target)
        {
            facingLocked = true;
            facingLockTarget = target;
            if (state == MoveState.Idle)
                sprite.Scale.X = target.X >= Position.X ? 1f : -1f;
        }

        // Kicks Oshiro into the same "charged/hovering" look the lightbulb
        // refill uses (Moving state disables collision, dims the sprite and
        // glow and plays the configured move animation) and faces him towards
        // a world target. Any running tweens are cancelled first.
        public void StartExternalRush(Vector2 target)
        {
            // Removes running tweens first so an in-flight move cannot keep changing Position or
            // call FinishMove later.
            foreach (Tween existing in new List<Tween>(Components.GetAll<Tween>()))
                existing.RemoveSelf();

            state = MoveState.Moving;
            Collidable = false;
            glowTargetAlpha = 0f;
            moveSfx.Play(
                target.X - Position.X >= 0f ? "event:/char/oshiro/move_04_pace_right" : "event:/char/oshiro/move_04_pace_left");

            if (sprite.Has("move"))
                sprite.Play("move", restart: false);
            sprite.Scale.X = target.X >= Position.X ? 1f : -1f;
        }

        // Returns Oshiro to his idle presentation.
        public void FinishExternalRush()
        {
            // Collision is not restored here, unlike FinishMove, so Collidable stays false after
            // an external rush.
            if (state != MoveState.Moving) return;
            state = MoveState.Idle;
            sprite.Play("idle");
            glowTargetAlpha = 1f;
        }

        // Sets the sprite's animation rate.
        public void SetSpriteRate(float rate) { sprite.Rate = rate; }

        // clears the scripted facing 
        public void UnlockFacing() { facingLocked = false; }

        // Powers Oshiro's own glow off. 
        public void FadeOutGlow()
        {
            glowTargetAlpha = 0f;
            // Marks Oshiro depleted so touches are ignored and indicators fade, not just the glow.
            depleted = true;
            Collidable = false;
        }

        // Sends Oshiro off in his movement animation towards a target, then removes him.
        public void ZoomAway(Vector2 target, float duration)
        {
            // Removes Oshiro when the room transition starts, so it cannot persist if the tween
            // has not finished.
            Add(new TransitionListener()
            {
                OnOutBegin = RemoveSelf
            }
            );
            // Cancels any running move tween so its OnComplete cannot restore Oshiro to idle
            // during the zoom.
            foreach (Tween existing in new List<Tween>(Components.GetAll<Tween>()))
                existing.RemoveSelf();

            Audio.Play("event:/char/oshiro/move_04_pace_left", Position);
            moveSfx.Play("event:/char/oshiro/move_04_pace_left");

            state = MoveState.Moving;
            Collidable = false;
            glowTargetAlpha = 0f;
            // Depleted keeps touches ignored for the rest of the zoom.
            depleted = true;


            if (sprite.Has("move"))
                sprite.Play("move", restart: false);
            sprite.Scale.X = target.X >= Position.X ? 1f : -1f;

            Vector2 start = Position;

            Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.SineIn, duration, start: true);
            tween.OnUpdate = (t) =>
            {
                if (Scene.OnInterval(0.03f))
                    TrailManager.Add(this, Color.GreenYellow, 1f);
                Position = Vector2.Lerp(start, target, t.Eased);
            };
            tween.OnComplete = (t) =>
            {
                Position = target;
                // The zoom ends by removing the entity; it does not return to idle.
                RemoveSelf();
            };
            Add(tween);
        }
    
        // needed for idle animation
        private void JustifySpriteOrigin(string anim)
        {
            sprite.JustifyOrigin(0.5f, 0.5f);
        }
    }
}

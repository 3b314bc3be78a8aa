/*
 * Drives a one-shot slow-motion finale. Entering starts a coroutine that slows game time and shows
 * Edwin. Oshiro rushes to his node with a refill tether, then the bulb is dragged down and armed
 * with flickers and a growing zoom. Finally the bulb detonates and only the barriers of this
 * trigger's group are destroyed. Every wait advances on Engine.RawDeltaTime, so it lasts in real
 * seconds while Engine.TimeRate is lowered. ShouldPanic is polled throughout and skips straight to
 * Detonate. Static counters let several instances share slow-mo, and Removed and SceneEnd restore
 * the time rate.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/CollapseRoomFinaleTrigger")]
public class CollapseRoomFinaleTrigger : Trigger {
    /// <summary>
    /// Base durations are real-time seconds multiplied by sequenceScale in the constructor; the
    /// bulb speed is divided by it instead.
    /// </summary>
    private const float BaseOshiroRushTime   = 0.32f;  // Oshiro crossing the room
    private const float BaseRefillReadTime   = 0.12f;  // Beat after the snap
    private const float BaseBulbMoveSpeed    = 480f;   // px/s, edwin yanking
    private const float BaseFlickerPulseTime = 0.06f;  // One flicker pulse
    private const float TimeRampBackDuration = 0.3f;
    private const float SlowMoMusicPitch     = 0.6f;

    /// <summary>
    /// Shared by all instances: counts those currently in slow-mo, so time is restored only when
    /// the last one ends.
    /// </summary>
    private static int activeSlowMoCount;
    /// <summary>
    /// True while a TimeRampBack coroutine is easing time back; ForceFinishRamp reads it to snap
    /// the rate to 1.
    /// </summary>
    private static bool rampInProgress;

    public Sprite   EdwinSprite;
    public Vector2  EdwinNodePos, OshiroNodePos, LightbulbNodePos;

    private readonly string groupId;
    private readonly float  slowTimeRate;
    private readonly float  rushTime, refillReadTime, bulbMoveSpeed, flickerPulseTime;
    private readonly float  detonationDelay;

    private bool triggered;
    private bool slowMoActive;
    private bool zoomedIn;

    private RechargeOshiro oshiro;
    private LightbulbFollower  bulb;
    /// <summary>
    /// Records whether the bulb was lit before the finale, so Detonate can restore that state.
    /// </summary>
    private bool      bulbWasActive;

    public CollapseRoomFinaleTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        // Needs three nodes: Edwin's spot, Oshiro's destination and the bulb's destination.
        Vector2[] nodes  = data.NodesOffset(offset);
        EdwinNodePos     = nodes[0];
        OshiroNodePos    = nodes[1];
        LightbulbNodePos = nodes[2];

        groupId = data.Attr("groupId", "");

        // Clamped to 0.05..1; the lower bound keeps 1/slowTimeRate in SetActorRates at 20 or
        // below.
        slowTimeRate = Calc.Clamp(data.Float("timeRate", 0.25f), 0.05f, 1f);

        // Floored at 0.1. For example, scale 2 gives a 0.64 s rush, a 0.24 s read, a 240 px/s drag
        // and 0.12 s pulses.
        float scale      = Calc.Max(data.Float("sequenceScale", 1f), 0.1f);
        rushTime         = BaseOshiroRushTime   * scale;
        refillReadTime   = BaseRefillReadTime   * scale;
        bulbMoveSpeed    = BaseBulbMoveSpeed    / scale;
        flickerPulseTime = BaseFlickerPulseTime * scale;

        // Negative values become 0. A positive delay lengthens the armed phase and turns on the
        // flash, rumble and shake in Detonate.
        detonationDelay = Calc.Max(data.Float("detonationDelay", 0f), 0f);

        Depth            = -100;
        Visible          = true;
        Add(EdwinSprite  = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
        EdwinSprite.Position = EdwinNodePos - Position;
        EdwinSprite.Scale.X  = data.Bool("edwinFlipX", true) ? -1f : 1f;
        EdwinSprite.Visible  = false;
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        if (triggered) { return; }
        triggered = true;
        Add(new Coroutine(Sequence(), true));
    }

    private IEnumerator Sequence() {
        Level level = SceneAs<Level>();
        oshiro = level.Tracker.GetEntity<RechargeOshiro>();
        bulb   = FindBulb(level);

        // Slow-mo starts first, and the loops below count RawDeltaTime, so their lengths stay in
        // real seconds while everything else is slowed.
        BeginSlowMo();
        Celeste.Freeze(0.03f);

        // Edwin flares into view at the alcove.
        EdwinSprite.Visible = true;
        EdwinSprite.Play("appear");
        Audio.Play("event:/BZFR/SFX/edwinReappear", EdwinNodePos);
        level.Displacement.AddBurst(EdwinNodePos, TimeRampBackDuration, 8f, 32f, 0.4f);

        // Pull the bulb off the shelf so it can be dragged down later.
        if (bulb != null) {
            bulbWasActive = bulb.IsActivated;
            bulb.StopFollowing();
        }

        // Once set, the bulb drag and arming are skipped and control falls through to Detonate.
        bool panic = false;

        // Oshiro crosses with a weak ding and a lightning tether to the bulb.
        if (oshiro != null) {
            oshiro.LockFacingTowards(LightbulbNodePos);
            // StartExternalRush and FinishExternalRush bracket the frames in which this loop sets
            // Oshiro's Position directly.
            oshiro.StartExternalRush(OshiroNodePos);
            Vector2 start    = oshiro.Position;
            float   t        = 0f;
            while (t < rushTime) {
                t               += Engine.RawDeltaTime;
                // CubeInOut easing over rushTime; halfway through, t/rushTime is 0.5 and Oshiro is
                // at the midpoint.
                oshiro.Position  = Vector2.Lerp(start, OshiroNodePos, Ease.CubeInOut(Calc.Clamp(t / rushTime, 0f, 1f)));
                TrailManager.Add(oshiro, Color.GreenYellow);
                if (ShouldPanic(level)) { panic = true; break; }
                yield return null;
            }
            // Runs on the panic path too, so the rush always ends; Detonate calls it again.
            oshiro.FinishExternalRush();
            if (!panic) {
                oshiro.PlayRefillImpact();
                if (bulb != null) {
                    Scene.Add(new LightbulbLightningEffect(oshiro.Center, bulb.Center));
                }
                float rt = 0f;
                // A panic here only ends the pause early and does not set panic; the drag loop
                // checks again.
                while (rt < refillReadTime && !ShouldPanic(level)) {
                    rt += Engine.RawDeltaTime;
                    yield return null;
                }
            }
        }

        // Edwin snaps: he was never dust. Ignite the bulb and drag it down.
        if (bulb != null && !bulb.IsActivated) {
            bulb.Activate();
        }
        EdwinSprite.Play("point", false, false);
        if (bulb != null && !panic) {
            // Stops within 2 px of the node; at the 480 px/s default, a 240 px pull takes 0.5 real
            // seconds.
            while (Vector2.Distance(LightbulbNodePos, bulb.Position) > 2f) {
                bulb.Position = Calc.Approach(bulb.Position, LightbulbNodePos, Engine.RawDeltaTime * bulbMoveSpeed);
                TrailManager.Add(bulb, Calc.HexToColor("fff870"));
                if (ShouldPanic(level)) { panic = true; break; }
                yield return null;
            }
        }

        // DETONATE THE BULB
        if (!panic && bulb != null) {
            // Three pulses plus the delay, e.g. 0.18 s at scale 1 with no delay. The ratio
            // armedElapsed/armedTotal drives the zoom from startZoom up to 1.25 times it.
            float armedTotal   = 3f * flickerPulseTime + detonationDelay;
            float armedElapsed = 0f;

            float startZoom  = level.Zoom;
            float targetZoom = startZoom * 1.25f;

            // Flickering brilliance.
            for (int i = 0; i < 3 && !ShouldPanic(level); i++) {
                level.ParticlesFG.Emit(LightbulbFollower.P_Active, 6, bulb.Position, new Vector2(3f, 3f));
                float ft = 0f;
                while (ft < flickerPulseTime) {
                    ft           += Engine.RawDeltaTime;
                    armedElapsed += Engine.RawDeltaTime;
                    UpdateArmedZoom(level, armedElapsed / armedTotal, startZoom, targetZoom);
                    yield return null;
                }
            }

            // Sustained danger pulse until the walls are set to fall.
            float sincePulse = 0f;
            // After the three pulses, armedElapsed has already reached 3*flickerPulseTime, so this
            // loop covers only the detonationDelay remainder, pulsing every 0.2 s.
            while (armedElapsed < armedTotal && !ShouldPanic(level)) {
                armedElapsed += Engine.RawDeltaTime;
                sincePulse   += Engine.RawDeltaTime;

                if (sincePulse >= 0.2f) {
                    sincePulse = 0f;
                    level.ParticlesFG.Emit(LightbulbFollower.P_Active, 4, bulb.Position, new Vector2(3f, 3f));
                    level.Displacement.AddBurst(bulb.Position, 0.25f, 4f, 24f, 0.25f);
                }

                UpdateArmedZoom(level, armedElapsed / armedTotal, startZoom, targetZoom);
                yield return null;
            }
        }

        // Reached on every path through the sequence, panic or not, so the walls fall once it
        // starts.
        Detonate(level);
    }

    private void Detonate(Level level) {
        // Take-off
        oshiro?.FinishExternalRush();
        oshiro?.UnlockFacing();

        // Passing false makes time ramp back through TimeRampBack instead of snapping to 1.
        EndSlowMo(false); // Time begins ramping back.
        Celeste.Freeze(0.05f);

        if (detonationDelay > 0f) {
            level.Flash(Color.White, false);
            Input.Rumble(RumbleStrength.Strong, RumbleLength.Medium);
            level.Shake(TimeRampBackDuration);
        }

        // Falls back to the bulb node when there is no bulb, so the shake direction still has an
        // origin.
        Vector2 burstPos = bulb != null ? bulb.Position : LightbulbNodePos;
        bulb?.FakeExplode(false);

        Player player = level.Tracker.GetEntity<Player>();
        // The shake points from the burst toward the player; SafeNormalize returns UnitX when they
        // coincide.
        Vector2 dir  = player != null ? (player.Center - burstPos).SafeNormalize(Vector2.UnitX) : Vector2.UnitX;
        level.DirectionalShake(dir, TimeRampBackDuration);
        Input.Rumble(RumbleStrength.Strong, RumbleLength.Long);

        Add(new Coroutine(GlitchSpike(), true));
        // Zoom is undone only if UpdateArmedZoom ran, over BaseRefillReadTime seconds.
        if (zoomedIn) {
            Add(new Coroutine(level.ZoomBack(BaseRefillReadTime), true));
        }

        // Fall.
        foreach (CollapseRoomEndBarrier barrier in level.Tracker.GetEntities<CollapseRoomEndBarrier>()) {
            // Only barriers whose GroupId equals this trigger's groupId are destroyed.
            if (barrier.GroupId == groupId) {
                barrier.Destroy();
            }
        }

        // Bulb becomes light again.
        if (bulb != null) {
            // Restores the bulb's lit state from before the finale and lets it follow again.
            if (bulbWasActive) {
                if (!bulb.IsActivated) bulb.Activate();
            } else {
                bulb.Deactivate();
            }
            bulb.ResumeFollowing();
        }
    }

    /// <summary>
    /// Sets the zoom directly each frame. The focus is in screen space on the 320x180 view and is
    /// clamped by half the zoomed view size. For example, at zoom 1.25 the focus X stays within
    /// 128..192 and Y within 72..108.
    /// </summary>
    private void UpdateArmedZoom(Level level, float progress, float startZoom, float targetZoom) {
        float zoom       = MathHelper.Lerp(startZoom, targetZoom, Ease.SineInOut(Calc.Clamp(progress, 0f, 1f)));
        Vector2 focus    = (bulb != null ? bulb.Position : LightbulbNodePos) - level.Camera.Position;
        float halfWidth  = 160f / zoom;
        float halfHeight =  90f / zoom;
        focus.X          = Calc.Clamp(focus.X, halfWidth,  320f - halfWidth);
        focus.Y          = Calc.Clamp(focus.Y, halfHeight, 180f - halfHeight);

        level.ZoomFocusPoint = focus;
        level.ZoomTarget = zoom;
        level.Zoom       = zoom;
        zoomedIn         = true;
    }

    /// <summary>
    /// Starts at 0.25 and decays by 1.5 per real second, so it lasts about 0.17 s.
    /// </summary>
    private static IEnumerator GlitchSpike() {
        // A sharp, brief distortion that decays fast. 
        Glitch.Value = 0.25f;
        while (Glitch.Value > 0f) {
            Glitch.Value = Calc.Approach(Glitch.Value, 0f, Engine.RawDeltaTime * 1.5f);
            yield return null;
        }
    }

    /// <summary>
    /// Panics if the player is missing or dead. It also panics if the player's bottom is lower than
    /// 16 px above the top of a barrier in this group while overlapping it horizontally, with an 8
    /// px margin on each side.
    /// </summary>
    private bool ShouldPanic(Level level) {
        Player player = level.Tracker.GetEntity<Player>();
        if (player == null || player.Dead) { return true; }
        foreach (CollapseRoomEndBarrier barrier in level.Tracker.GetEntities<CollapseRoomEndBarrier>()) {
            if (barrier.GroupId != groupId) continue;
            if (player.Bottom > barrier.Top - 16f
             && player.Right  > barrier.Left - 8f
             && player.Left   < barrier.Right + 8f) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Prefers a bulb that is currently following; otherwise returns any tracked bulb, or null.
    /// </summary>
    private LightbulbFollower FindBulb(Level level) {
        foreach (LightbulbFollower candidate in level.Tracker.GetEntities<LightbulbFollower>()) {
            if (candidate.IsFollowing) return candidate;
        }
        return level.Tracker.GetEntity<LightbulbFollower>();
    }

    /// <summary>
    /// Runs once per instance. Sprites get rate 1/slowTimeRate, e.g. 4 at the 0.25 default, so they
    /// still animate at normal speed while time is slowed.
    /// </summary>
    private void BeginSlowMo() {
        if (slowMoActive) return;
        slowMoActive = true;
        activeSlowMoCount++;
        Engine.TimeRate = slowTimeRate;
        SetActorRates(1f / slowTimeRate);
    }

    /// <summary>
    /// Decrements once per instance. Time is restored, instantly or by ramp, only when no instance
    /// is left in slow-mo; sprite rates reset to 1 either way.
    /// </summary>
    private void EndSlowMo(bool instant = true) {
        if (!slowMoActive) return;
        slowMoActive = false;
        activeSlowMoCount--;
        if (activeSlowMoCount <= 0) {
            activeSlowMoCount = 0;
            if (instant) {
                Engine.TimeRate = 1f;
            } else {
                Add(new Coroutine(TimeRampBack(), true));
            }
        }
        SetActorRates(1f);
    }

    /// <summary>
    /// Eases TimeRate from its current value to 1 over 0.3 real seconds with SineOut, and stops
    /// early if any instance re-enters slow-mo.
    /// </summary>
    private static IEnumerator TimeRampBack() {
        rampInProgress = true;
        float startRate  = Engine.TimeRate;
        float startPitch = SlowMoMusicPitch;
        float t          = 0f;
        while (t < TimeRampBackDuration) {
            if (activeSlowMoCount > 0) {
                rampInProgress = false;
                yield break;
            }
            t               += Engine.RawDeltaTime;
            float k = Ease.SineOut(Calc.Clamp(t / TimeRampBackDuration, 0f, 1f));
            Engine.TimeRate  = MathHelper.Lerp(startRate,  1f,  k);
            yield return null;
        }
        Engine.TimeRate  = 1f;
        rampInProgress   = false;
    }

    /// <summary>
    /// Snaps TimeRate to 1 only when a ramp was running and no slow-mo remains.
    /// </summary>
    private static void ForceFinishRamp() {
        if (!rampInProgress || activeSlowMoCount > 0) { return; }
        rampInProgress   = false;
        Engine.TimeRate  = 1f;
    }

    private void SetActorRates(float rate) {
        EdwinSprite.Rate = rate;
        oshiro?.SetSpriteRate(rate);
        bulb?.SetSpriteRate(rate);
    }

    /// <summary>
    /// The ramp coroutine belongs to this entity and stops with it, so ForceFinishRamp completes it
    /// here, and any leftover zoom is reset.
    /// </summary>
    public override void Removed(Scene scene) {
        EndSlowMo();
        ForceFinishRamp();
        if (zoomedIn && scene is Level level && level.Zoom != 1f) {
            level.ResetZoom();
        }
        base.Removed(scene);
    }

    /// <summary>
    /// Same time cleanup when the scene ends; zoom is not reset here.
    /// </summary>
    public override void SceneEnd(Scene scene) {
        EndSlowMo();
        ForceFinishRamp();
        base.SceneEnd(scene);
    }
}

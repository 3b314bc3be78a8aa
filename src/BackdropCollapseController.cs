/*
 * Shakes and lowers every background and foreground backdrop that carries the controller's tag. It
 * can also add a debris backdrop after each textured parallax and play an audio event. Start ends
 * any controller already driving that tag, then adds a new one; Added collects the tagged
 * backdrops into per-backdrop state. Update moves each backdrop only by the change in its
 * shake-plus-fall offset. Removal or scene end leaves backdrops where they fell, minus the shake.
 * ResetAndRemove, run by a LoadLevel hook on every non-transition load, restores original
 * positions and detaches the debris.
 */
using System;
using Celeste;
using Monocle;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

public class BackdropCollapseController : Entity
{
    /// <summary>
    /// Per-backdrop record. AppliedOffset is the offset already added to Backdrop.Position, so each
    /// frame only the difference from it is applied. Renderer is kept so the debris can later be
    /// removed from the right list.
    /// </summary>
    private class CollapseState
    {
        public Backdrop Backdrop;

        public Vector2 OriginalPosition;

        public float FallSpeed;

        public float FallDistance;

        public Vector2 AppliedOffset;

        public BackdropRenderer Renderer;

        public CollapseDebrisBackdrop Debris;
    }

    public float FallAcceleration;

    public float MaxFallSpeed;

    public float ShakeAmount;

    public float FallDelay;

    public float DebrisRate;

    public string AudioEvent;

    public string BackdropTag { get; private set; }

    /// <summary>
    /// Seconds over which shake amplitude and fall scaling rise linearly from 0 to 1. Zero or
    /// negative means full strength at once.
    /// </summary>
    public float RampTime = 1f;

    /// <summary>
    /// Starting FallSpeed for each tracked backdrop; it then grows by FallAcceleration up to
    /// MaxFallSpeed.
    /// </summary>
    private readonly float initialFallSpeed;

    private readonly List<CollapseState> states = new List<CollapseState>();

    private Vector2 shakeOffset;

    private float timer;

    private SoundSource sound;

    public BackdropCollapseController(string tag, float fallSpeed, float fallAcceleration, float maxFallSpeed, float shakeAmount, float fallDelay, float debrisRate, string audioEvent)
    {
        BackdropTag = tag;
        initialFallSpeed = fallSpeed;
        FallAcceleration = fallAcceleration;
        MaxFallSpeed = maxFallSpeed;
        ShakeAmount = shakeAmount;
        FallDelay = fallDelay;
        DebrisRate = debrisRate;
        AudioEvent = audioEvent;
        // Global keeps the controller alive across room loads in the same level, and
        // TransitionUpdate keeps it updating during room transitions.
        Tag = Tags.Global | Tags.TransitionUpdate;
    }

    internal static void Load()
    {
        On.Celeste.Level.LoadLevel += ResetOnLoadLevel;
    }

    internal static void Unload()
    {
        On.Celeste.Level.LoadLevel -= ResetOnLoadLevel;
    }
    
    private static void ResetOnLoadLevel(On.Celeste.Level.orig_LoadLevel orig, Level self, Player.IntroTypes playerIntro, bool isFromLoader)
    {
        // Room transitions keep the collapse running; any other load (spawn, respawn) undoes it.
        if (playerIntro != Player.IntroTypes.Transition)
        {
            // Remove any collapse controllers.
            foreach (BackdropCollapseController controller in self.Entities.FindAll<BackdropCollapseController>())
            {
                controller.ResetAndRemove();
            }
            
            // Cleanup only zeroes debris intensity and leaves debris in the renderers, so leftover
            // debris is stripped here.
            self.Background.Backdrops.RemoveAll(backdrop => backdrop is CollapseDebrisBackdrop);
            self.Foreground.Backdrops.RemoveAll(backdrop => backdrop is CollapseDebrisBackdrop);
        }
        
        // The reset runs before the original load, so backdrops are back in place when the level
        // reloads.
        orig(self, playerIntro, isFromLoader);
    }
    
    public static BackdropCollapseController Start(Level level, string tag, float fallSpeed, float fallAcceleration, float maxFallSpeed, float shakeAmount, float fallDelay, string audioEvent)
    {
        Stop(level, tag);
        // Controllers made through Start always use a debris rate of 12.
        BackdropCollapseController controller = new BackdropCollapseController(tag, fallSpeed, fallAcceleration, maxFallSpeed, shakeAmount, fallDelay, 12f, audioEvent);
        level.Add(controller);
        return controller;
    }

    public static void Stop(Level level, string tag)
    {
        foreach (BackdropCollapseController entity in level.Entities.FindAll<BackdropCollapseController>())
        {
            if (entity.BackdropTag == tag)
            {
                entity.RemoveSelf();
            }
        }
    }

    public override void Added(Scene scene)
    {
        base.Added(scene);
        Level level = scene as Level;
        // The matches are copied first because Track inserts debris into the same renderer's
        // Backdrops list during the loop.
        foreach (Backdrop backdrop in new List<Backdrop>(level.Background.GetEach<Backdrop>(BackdropTag)))
        {
            Track(backdrop, level.Background);
        }

        foreach (Backdrop backdrop in new List<Backdrop>(level.Foreground.GetEach<Backdrop>(BackdropTag)))
        {
            Track(backdrop, level.Foreground);
        }

        if (!string.IsNullOrEmpty(AudioEvent))
        {
            // Half of 320x180 past the camera is the view centre, so the sound plays from the
            // middle of the screen; Update keeps the entity there.
            Position = level.Camera.Position + new Vector2(320f, 180f) * 0.5f;
            Add(sound = new SoundSource());
            sound.Play(AudioEvent);
        }
    }

    private void Track(Backdrop backdrop, BackdropRenderer renderer)
    {
        CollapseState collapseState = new CollapseState
        {
            Backdrop = backdrop,
            OriginalPosition = backdrop.Position,
            FallSpeed = initialFallSpeed,
            Renderer = renderer
        };

        // Debris is added only for a Parallax with a texture and a positive rate. It is inserted
        // right after its backdrop so it draws just above it.
        if (DebrisRate > 0f && backdrop is Parallax parallax && parallax.Texture != null)
        {
            collapseState.Debris = new CollapseDebrisBackdrop(parallax, DebrisRate);
            renderer.Backdrops.Insert(renderer.Backdrops.IndexOf(backdrop) + 1, collapseState.Debris);
        }

        states.Add(collapseState);
    }

    public override void Update()
    {
        base.Update();
        Position = (base.Scene as Level).Camera.Position + new Vector2(320f, 180f) * 0.5f;
        timer += Engine.DeltaTime;
        // With RampTime 1 and timer 0.25, the shake runs at 25% of ShakeAmount.
        float shakeRamp = ((RampTime > 0f) ? Math.Min(timer / RampTime, 1f) : 1f);
        // A new random offset is picked every 0.04 s and held between picks.
        if (base.Scene.OnInterval(0.04f))
        {
            shakeOffset = new Vector2(Calc.Random.Range(-1f, 1f), Calc.Random.Range(-1f, 1f)) * ShakeAmount * shakeRamp;
        }

        float fallTime = timer - FallDelay;
        // Stays 0 until FallDelay has passed, then ramps. For example, FallDelay 2, RampTime 1 and
        // timer 2.5 give 0.5.
        float fallRamp = ((fallTime <= 0f) ? 0f : ((RampTime > 0f) ? Math.Min(fallTime / RampTime, 1f) : 1f));
        foreach (CollapseState state in states)
        {
            if (fallRamp > 0f)
            {
                // The stored speed rises at full acceleration and is capped; the ramp scales only
                // the distance gained. For example, speed 10, acceleration 60 and a 1/60 s step
                // give 11, and at ramp 0.5 the distance grows by 11*0.5/60.
                state.FallSpeed = Math.Min(state.FallSpeed + FallAcceleration * Engine.DeltaTime, MaxFallSpeed);
                state.FallDistance += state.FallSpeed * fallRamp * Engine.DeltaTime;
            }

            Vector2 offset = shakeOffset + Vector2.UnitY * state.FallDistance;
            // Adding only the delta keeps any position changes made to the backdrop elsewhere.
            state.Backdrop.Position += offset - state.AppliedOffset;
            state.AppliedOffset = offset;
            if (state.Debris != null)
            {
                // Debris intensity tracks the fall ramp and is 0 before the fall starts.
                state.Debris.Intensity = fallRamp;
            }
        }
    }

    public override void Removed(Scene scene)
    {
        Cleanup();
        base.Removed(scene);
    }

    public override void SceneEnd(Scene scene)
    {
        Cleanup();
        base.SceneEnd(scene);
    }

    /// <summary>
    /// Removes the shake but keeps the fall distance, so backdrops stay lowered. Debris is silenced
    /// and forgotten but stays in its renderer.
    /// </summary>
    private void Cleanup()
    {
        if (sound != null)
        {
            sound.Stop(true);
            sound = null;
        }

        foreach (CollapseState state in states)
        {
            state.Backdrop.Position += Vector2.UnitY * state.FallDistance - state.AppliedOffset;
            state.AppliedOffset = Vector2.UnitY * state.FallDistance;
            if (state.Debris != null)
            {
                state.Debris.Intensity = 0f;
                state.Debris = null;
            }
        }
    }

    /// <summary>
    /// Sets absolute original positions, discarding both fall and shake, and removes debris from
    /// the renderers. States are cleared before RemoveSelf, so the Cleanup triggered by removal has
    /// nothing left to move.
    /// </summary>
    public void ResetAndRemove()
    {
        foreach (CollapseState state in states)
        {
            state.Backdrop.Position = state.OriginalPosition;
            RemoveDebris(state);
        }

        states.Clear();
        base.RemoveSelf();
    }

    private static void RemoveDebris(CollapseState state)
    {
        if (state.Debris != null)
        {
            state.Renderer.Backdrops.Remove(state.Debris);
            state.Debris = null;
        }
    }
}

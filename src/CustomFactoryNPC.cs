/*
 * Runs a scripted NPC whose behaviour comes from the integer "scene" value in its map data. Awake
 * switches on that value to pick an Oshiro or Edwin sprite, to show or hide the entity and its
 * light, and then either to start a cutscene at once or to arm WatchRoutine, which waits for the
 * player to come near. Session flags record which cutscenes have played, so when a room reloads
 * the NPC skips them and is moved, given a talker or removed instead. Public coroutines and
 * helpers give other code control over movement, Edwin's entrance and the glow, for example the
 * cutscene objects that this entity passes itself to. The glow stays idle until ActivateGlow
 * creates its sine wave; after that, Update eases the glow and Render draws halo rings under the
 * sprite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

/// <summary>
/// Tracked lets other code find this NPC through Scene.Tracker lookups.
/// </summary>
[CustomEntity("SolvovanHelper/CustomFactoryNPC"), Tracked]
public class CustomFactoryNPC : NPC
{

    /// <summary>
    /// Particle style for Edwin's appearance: small rects that shift from yellow to near-white and
    /// fade in and out over 1 to 1.5 s. They move at 30 to 40 px/s in any direction, since
    /// DirectionRange is a full 2π turn, and are rotated to match their heading.
    /// </summary>
    public static ParticleType P_EdwinAppear = new ParticleType
    {
        Source = GFX.Game["particles/rect"],
        Color = Calc.HexToColor("fff454"),
        Color2 = Calc.HexToColor("fffef2"),
        ColorMode = ParticleType.ColorModes.Fade,
        FadeMode = ParticleType.FadeModes.InAndOut,
        Size = 0.5f,
        SizeRange = 0.2f,
        RotationMode = ParticleType.RotationModes.SameAsDirection,
        LifeMin = 1,
        LifeMax = 1.5f,
        SpeedMin = 30,
        SpeedMax = 40,
        DirectionRange = (float)Math.PI * 2f,
    };

    /// <summary>
    /// Colour of the halo rings drawn by Render; it is the same hex as the particle's first colour.
    /// </summary>
    private static readonly Color GlowHaloColor = Calc.HexToColor("fff454");

    /// <summary>
    /// Centre of the glow relative to Position. It starts 16 px above the origin and changes only
    /// when ActivateGlow is given an offset.
    /// </summary>
    private Vector2 glowOffset = DefaultGlowOffset;
    private static readonly Vector2 DefaultGlowOffset = new Vector2(0, -16);
    private const string GlowPath = "objects/oshiroRecharge/BZFR/factory/glow";
    /// <summary>
    /// Base halo radius in pixels. It also sets how far apart the rings spread in Render, and
    /// several Awake cases reuse it to move the light 24 px down, from 16 px above the origin to 8
    /// px below it.
    /// </summary>
    private const float GlowRadius = 24f;
    private MTexture glowTexture;
    /// <summary>
    /// Null until ActivateGlow runs. Update eases glowAlpha only while this exists, so the glow can
    /// never show before the first ActivateGlow call.
    /// </summary>
    private SineWave glowSine;
    /// <summary>
    /// The sine value mapped from -1..1 into 0..1.
    /// </summary>
    private float glowPulse;
    private float glowAlpha;
    /// <summary>
    /// Set to 1 by ActivateGlow and to 0 by FadeOutGlow. glowAlpha moves toward it at 4 per second,
    /// so a full fade takes 0.25 s.
    /// </summary>
    private float glowTargetAlpha;

    /// <summary>
    /// Chooses the setup done in Awake, the per-scene session flag used by MoveToTargets, the talk
    /// chosen in onTalkEdwinTut and the facing logic in Update.
    /// </summary>
    public int cutscene = 0;

    /// <summary>
    /// Read once in Awake. If no player exists at that moment it stays null, and that turns off the
    /// follow routine and the teleport in SwitchListener.
    /// </summary>
    private Player player;

    private Level level;

    /// <summary>
    /// Only scene 7 creates this decal. Removed takes it out of the scene together with this
    /// entity.
    /// </summary>
    private Decal lightsDecal;

    /// <summary>
    /// Node positions as stored in the map data, without the room offset. Every place that uses
    /// them adds offset to get level coordinates.
    /// </summary>
    private List<Vector2> targets;

    private Vector2 offset;

    /// <summary>
    /// Set by Update for scene 28 once the player comes within 64 px or passes to the right, and
    /// never cleared afterwards.
    /// </summary>
    private bool noticed = false;

    /// <summary>
    /// Keeps AddToPlayerFollower running. MoveToTargets(false) on scene 29 clears it, which ends
    /// both follow loops.
    /// </summary>
    private bool startFollowing = false;

    public CustomFactoryNPC(EntityData data, Vector2 offset) : base(data.Position + offset)
    {
        // A missing "scene" value gives 0, which matches no case in Awake and leaves a plain NPC.
        cutscene = data.Int("scene", 0);
        targets = new List<Vector2>(data.Nodes);
        this.offset = offset;
        MoveAnim = "move";
        IdleAnim = "idle";
        // The light sits 16 px above the origin and fades out between 32 and 64 px. Many cases in
        // Awake hide it.
        Add(Light = new VertexLight(-Vector2.UnitY * 16f, Color.White, 1f, 32, 64));
    }

    public override void Awake(Scene scene)
    {
        // The level and the player are looked up here because the scene is only available once the
        // entity is awake.
        base.Awake(scene);
        level = SceneAs<Level>();
        player = scene.Tracker.GetEntity<Player>();

        switch (cutscene)
        {
            case 1:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                // This cutscene plays only once. If the flag is already set, the NPC removes
                // itself; otherwise WatchRoutine sets the flag as soon as the player is within 450
                // px horizontally.
                if (!Session.GetFlag("BZFR_factory_reveal"))
                    Add(new Coroutine(WatchRoutine(450, new CS_FactoryReveal(this), "BZFR_factory_reveal", false)));
                else
                    RemoveSelf();
                break;

            case 2:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Sprite.Scale.X = -1;
                // Before the intro, Oshiro faces left. Once the intro flag is set he is instead
                // placed 180 px right and 64 px up, facing right.
                if (!Session.GetFlag("BZFR_factory_intro"))
                    Add(new Coroutine(WatchRoutine(48, new CS_FactoryOshiroIntro(this), "BZFR_factory_intro", false)));
                else
                {
                    Position += new Vector2(180, -64);
                    Sprite.Scale.X = 1;
                }

                // If the lights flag is already set, the backdrops tagged insideDark are hidden
                // straight away.
                if (Session.GetFlag("BZFR_factory_lights"))
                {
                    foreach (Backdrop backdrop in SceneAs<Level>().Background.GetEach<Backdrop>("insideDark"))
                    {
                        backdrop.FadeAlphaMultiplier = 0;
                    }
                }

                // This listener is armed on every visit, but SwitchListener only starts the lights
                // cutscene while the lights flag is still unset.
                Add(new Coroutine(SwitchListener(3)));

                break;

            case 3:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                // Sprite and light are created hidden.
                Sprite.Visible = false;
                Light.Visible = false;

                if (!Session.GetFlag("BZFR_factory_intro2"))
                    Add(new Coroutine(WatchRoutine(48, new CS_FactoryOshiroIntro2(this), "BZFR_factory_intro2", false)));

                break;

            case 4:
                Light.Visible = false;
                Add(new Coroutine(SwitchListener(4)));
                break;

            case 5:
                Light.Visible = false;
                // No flag is checked here, so the elevator failure cutscene is added every time
                // this entity wakes.
                Scene.Add(new CS_ElevatorFailure());
                break;

            case 6:
                Light.Visible = false;

                if (!Session.GetFlag("BZFR_post_elevator_failure"))
                {
                    // The flag is set before the cutscene is added, so leaving partway through
                    // will not replay it.
                    Session.SetFlag("BZFR_post_elevator_failure", true);
                    Scene.Add(new CS_PostElevatorFailure());
                }

                break;

            case 7: //intro
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                 Sprite.Visible = false;
                 Light.Visible = false;
                if (!Session.GetFlag("BZFR_factory_edwin1"))
                {
                    // Stage-lights decal placed 5 px left of and 46 px above the NPC at depth
                    // -10000. It stays hidden until EdwinAppears shows it.
                    lightsDecal = new Decal("factory/inside1/stagelights_a", Position + new Vector2(-5, -46), Vector2.One, -10000) { Visible = false };
                     Scene.Add(lightsDecal);
                     // The fourth argument, true, stops the player's horizontal movement while the
                     // player is in range.
                     Add(new Coroutine(WatchRoutine(450, new CS_EdwinIntro(this), "BZFR_factory_edwin1", true)));
                }
 
                break;

            case 8:
                Light.Visible = false;

                if (!Session.GetFlag("BZFR_metalworks_intro"))
                    Add(new Coroutine(WatchRoutine(16, new CS_MetalworksIntro(Position), "BZFR_metalworks_intro", false)));
                break;

            case 9:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));

                if (!Session.GetFlag("BZFR_factory_edwin2"))
                    Add(new Coroutine(WatchRoutine(96, new CS_EdwinTutorial1(this), "BZFR_factory_edwin2", false)));
                else
                {
                    // When the room reloads after the tutorial, every LightbulbFollower appears,
                    // and Edwin stands 128 px further left, faces left and can be talked to.
                    foreach (LightbulbFollower bulb in level.Tracker.GetEntities<LightbulbFollower>())
                    {
                        bulb.Appear(false);
                    }
                    Position.X -= 128;
                    Sprite.Scale.X = -1;
                    AddTalker(onTalkEdwinTut);
                    // Once the follow-up flag edwin2b is also set, this NPC is removed altogether.
                    if(Session.GetFlag("BZFR_factory_edwin2b"))
                    RemoveSelf();}

                break;

            case 10:
                if (!Session.GetFlag("BZFR_factory_edwin2b"))
                {
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Sprite.Visible = false;
                    Light.Visible = false;
                    Add(new Coroutine(WatchRoutine(48, new CS_EdwinTutorial1b(this), "BZFR_factory_edwin2b", false)));
                } else
                    RemoveSelf();

                break;

            case 11:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                if (!Session.GetFlag("BZFR_factory_edwin3"))
                {
                    // The flag is set first, and then the tutorial cutscene starts at once without
                    // waiting for the player.
                    Session.SetFlag("BZFR_factory_edwin3", true);
                    Scene.Add(new CS_EdwinTutorials(1, this));

                }
                else
                {
                    Sprite.FlipX = true;
                    AddTalker(onTalkEdwinTut);
                }
                break;

            case 12:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                if (!Session.GetFlag("BZFR_factory_edwin4"))
                {
                    Sprite.Visible = false;
                    Light.Visible = false;
                    // The last true means the trigger also needs the player on the ground and
                    // within 20 px vertically.
                    Add(new Coroutine(WatchRoutine(80, new CS_EdwinTutorials(2, this), "BZFR_factory_edwin4", false, true)));

                }
                else
                    AddTalker(onTalkEdwinTut);
                break;

            case 13:
                if (!Session.GetFlag("BZFR_factory_edwin5"))
                {
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Sprite.Visible = false;
                    Light.Visible = false;
                    Add(new Coroutine(WatchRoutine(48, new CS_EdwinTutorials(3, this), "BZFR_factory_edwin5", false)));
                }
                break;

            case 14:
                if (!Session.GetFlag("BZFR_factory_edwin_operations_center"))
                {
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Sprite.Scale.X = -1;
                    Add(new Coroutine(WatchRoutine(48, new CS_EdwinOperationsCenter(this), "BZFR_factory_edwin_operations_center", false, true)));
                }

                break;

            case 15:
                if (!Session.GetFlag("BZFR_factory_edwin_operations_complete"))
                {
                    // Edwin only appears once all three huge mess flags are set. Until then the
                    // case exits without creating a sprite.
                    if (!isHugeMessComplete())
                        break;
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Sprite.Scale.X = -1;
                    Add(new Coroutine(WatchRoutine(48, new CS_EdwinOperationsComplete(this), "BZFR_factory_edwin_operations_complete", true)));
                }
                break;

            case 16:
                if (!Session.GetFlag("BZFR_factory_edwin_long_elevator"))
                {
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Sprite.Visible = false;
                    Light.Visible = false;
                    Sprite.Scale.X = -1;
                    Add(new Coroutine(WatchRoutine(640, new CS_EdwinElevator(this), "BZFR_factory_edwin_long_elevator", true)));
                }
                break;

            case 17:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                if (!Session.GetFlag("BZFR_factory_oshiro_confront"))
                {
                    Sprite.Play("idle_ground");
                    Sprite.Scale.X = -1;
                    Add(new Coroutine(WatchRoutine(160, new CS_OshiroConfront(this), "BZFR_factory_oshiro_confront", true)));
                }
                else
                {
                    Sprite.Play("idle");
                    Sprite.Scale.X = 1;
                }
                break;

            case 18:
                if (!Session.GetFlag("BZFR_factory_edwin_huge_mess_over"))
                {
                    Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                    Light.Visible = true;
                    // Moves the light from 16 px above the origin to 8 px below it.
                    Light.Position += new Vector2(0, GlowRadius);
                    Sprite.Scale.X = -1;
                    Add(new Coroutine(WatchRoutine(128, new CS_HugeMessEnd(this), "BZFR_factory_edwin_huge_mess_over", true)));
                }
                break;

            case 19:
                if (!Session.GetFlag("BZFR_factory_east_edwin_intercom"))
                {
                    // Hidden entity that serves only as a distance trigger for the intercom
                    // cutscene.
                    Visible = false;
                    Light.Visible = false;
                    Add(new Coroutine(WatchRoutine(64, new CS_EastEdwinIntercom(), "BZFR_factory_east_edwin_intercom", false)));
                }
                break;
            case 20:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                if (!Session.GetFlag("BZFR_factory_oshiro_confront2"))
                {
                    Sprite.Play("idle_ground");
                    Sprite.Scale.X = 1;
                    // C# evaluates arguments left to right, so GetDustBunnies runs first and hides
                    // the nearby spinners. GetDustBunnyHomes then lists the positions of the same
                    // spinners.
                    Add(new Coroutine(WatchRoutine(184, new CS_OshiroBreakdown(this, GetDustBunnies(), GetDustBunnyHomes()), "BZFR_factory_oshiro_confront2", true)));
                }
                break;

            case 21:
            case 22:
            case 23:
            case 24:
            case 25:
            case 26:
            case 27:
            case 28:
                // Each of these Oshiro NPCs has its own flag, and MoveToTargets sets it the first
                // time it runs.
                if (Session.GetFlag($"BZFR_factory_oshiro_small_dialog_{cutscene}"))
                    RemoveSelf();
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Depth = -12000;
                Visible = true;
                break;

            case 29:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Depth = -20000;
                Visible = true;
                break;

            case 30:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Light.Visible = true;
                Light.Position += new Vector2(0, GlowRadius);
                Sprite.Scale.X = -1;
                // No flag is checked here, so this cutscene starts every time the entity wakes.
                Scene.Add(new CS_PresidentialSuite(this));
                break;

            case 31:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Visible = false;
                break;

            case 32:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Depth = -20000;
                Visible = true;      
                if(!Session.GetFlag("BZFR_collapse_begin"))
                    Scene.Add(new CS_FactoryCollapse());
                break;

            case 33:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Visible = true;
                break;
            case 34:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Visible = true;
                Sprite.Scale.X = 1;
                // With an empty flag, WatchRoutine sets nothing, so this fall cutscene triggers
                // again whenever the entity is created.
                Add(new Coroutine(WatchRoutine(152, new CS_FactoryCollapseFall(this), "", true)));
                break;
            case 35:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Depth = -20000;
                Visible = false;
                Sprite.Scale.X = 1;
                if(!Session.GetFlag("BZFR_collapse_post_fall"))
                {
                    // The flag is set before the cutscene is added, so it plays only once.
                    Session.SetFlag("BZFR_collapse_post_fall");
                    Scene.Add(new CS_FactoryCollapsePostFall(this));
                }
                break;

            case 36:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Depth = -20000;
                Sprite.Scale.X = -1;
                if (!Session.GetFlag("BZFR_collapse_reunite"))
                {
                    Add(new Coroutine(WatchRoutine(152, new CS_FactoryCollapseReunite(this), "BZFR_collapse_reunite", false)));
                }
                else
                {
                    // After the reunion, every CollapseRoomEndBarrier in the scene is removed
                    // along with this NPC.
                    foreach (CollapseRoomEndBarrier barrier in Scene.Tracker.GetEntities<CollapseRoomEndBarrier>())
                    {
                        barrier.RemoveSelf();
                    }
                    RemoveSelf();
                }
                break;

            case 37:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Visible = false;
                break;
            case 38:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Visible = true;
                break;
            case 39:
                Add(Sprite = GFX.SpriteBank.Create("oshiro"));
                Visible = true;
                Scene.Add(new CS_EndingScene());
                break;
            case 40:
                Add(Sprite = AbandonedFactoryHelperModule.SpriteBank.Create("edwin"));
                Sprite.Play("tinkering");
                Sprite.Visible = true;
                Light.Visible = true;
                Light.Position += new Vector2(0, GlowRadius);
                Sprite.Scale.X = -1;
                // The talker is only added while the optional dialog is unread; the talk handler
                // sets that flag.
                if (!level.Session.GetFlag("BZFR_edwin_optional_dialog"))
                {
                    AddTalker(OnOptionalEdwinDialog);
                }
                break;

            case 41:

                Visible = false;
                if (!Session.GetFlag("BZFR_east_factory_intro"))
                {
                    // Reads the first node, so this case needs at least one node. The room offset
                    // is added to that node's position.
                    Add(new Coroutine(WatchRoutine(8, new CS_EastIntro(targets[0] + offset), "BZFR_east_factory_intro", false)));
                }
                break;
        }
    }

    /// <summary>
    /// Follows the player in two phases. First it moves straight toward a point 20 px right of the
    /// player at 100 px/s until it is within 1 px of that point. Then it keeps tracking that point,
    /// but X moves at only 30 px/s while Y moves at 100 px/s, so it lags behind sideways. In both
    /// phases the sprite faces the player. For example, with the NPC at X 300 and the player at X
    /// 200, it heads for X 220 and uses scale -1. The routine ends when startFollowing is cleared
    /// or player is null.
    /// </summary>
    private IEnumerator AddToPlayerFollower()
    {
        while (player != null && startFollowing && Vector2.Distance(Position, player.Position + new Vector2(20, 0)) > 1)
        {
            Position = Calc.Approach(Position, player.Position + new Vector2(20, 0), Engine.DeltaTime * 100);
            bool leftOfPlayer = Position.X - player.Position.X < 0;
            Sprite.Scale.X = leftOfPlayer ? 1 : -1;
            yield return null;
        }
        while (player != null && startFollowing)
        {
            Position.X = Calc.Approach(Position.X, player.Position.X + 20, Engine.DeltaTime * 30);
            Position.Y = Calc.Approach(Position.Y, player.Position.Y, Engine.DeltaTime * 100);
            bool leftOfPlayer = Position.X - player.Position.X < 0;
            Sprite.Scale.X = leftOfPlayer ? 1 : -1;
            yield return null;
        }

    }

    /// <summary>
    /// For scene 29, true starts following the player and false stops it. For other values it runs
    /// only once per session per scene number: the flag is set first. Then true adds the small
    /// dialog cutscene, while false walks to each node in turn and removes the NPC after the last
    /// one.
    /// </summary>
    public IEnumerator MoveToTargets(bool triggerCutscene)
    {
        if (cutscene == 29)
        {
            if (triggerCutscene)
            {
                startFollowing = true;
                Add(new Coroutine(AddToPlayerFollower()));

            }
            else
            {

                startFollowing = false;
            }
        }
        else
        {
            if (Session.GetFlag($"BZFR_factory_oshiro_small_dialog_{cutscene}"))
                yield break;
            Session.SetFlag($"BZFR_factory_oshiro_small_dialog_{cutscene}", true);
            if (triggerCutscene)
            {
                Scene.Add(new CS_OshiroSmallDialogs(this, cutscene));
            }
            else
            {

                foreach (Vector2 target in targets)
                {
                    yield return MoveTo(target + offset);
                }

                RemoveSelf();
            }
        }

    }

    /// <summary>
    /// Moves toward a target without ever flipping the sprite. Speed starts at 0 and rises by 160
    /// px/s every second, up to Maxspeed. With MoveY off, only X moves and target.Y is ignored.
    /// With fadeIn, alpha starts at 0 and rises by 1 per second, and it keeps rising after arrival.
    /// For example, a walk that finishes in 0.4 s leaves alpha at 0.4, so another 0.6 s of fading
    /// runs before the turn.
    /// </summary>
    public IEnumerator MoveToWithoutTurning(Vector2 target, bool fadeIn = false, int? turnAtEndTo = null, bool removeAtEnd = false)
    {
        // Lets the entity keep updating during a room transition, so the removal at the end still
        // happens.
        if (removeAtEnd)
            Tag |= Tags.TransitionUpdate;

        Vector2 direction = (target - Position).SafeNormalize();
        float alpha = fadeIn ? 0 : 1;

        if (Sprite != null && Sprite.Has(MoveAnim))
        {
            Sprite.Play(MoveAnim);
        }
        float speed = 0f;
        // Calc.Approach lands exactly on its target, so an exact equality check is enough to end
        // the loop.
        while ((MoveY && Position != target) || (!MoveY && X != target.X))
        {
            speed = Calc.Approach(speed, Maxspeed, 160f * Engine.DeltaTime);
            if (MoveY)
            {
                Position = Calc.Approach(Position, target, speed * Engine.DeltaTime);
            }
            else
            {
                X = Calc.Approach(X, target.X, speed * Engine.DeltaTime);
            }

            if (Sprite != null) Sprite.Color = Color.White * alpha;
            alpha = Calc.Approach(alpha, 1, Engine.DeltaTime);
            yield return null;
        }
        if (Sprite != null && Sprite.Has(IdleAnim))
        {
            Sprite.Play(IdleAnim);
        }
        while (alpha < 1)
        {
            if (Sprite != null) Sprite.Color = Color.White * alpha;
            alpha = Calc.Approach(alpha, 1, Engine.DeltaTime);
            yield return null;
        }
        if (turnAtEndTo != null && Sprite != null)
        {
            Sprite.Scale.X = turnAtEndTo.Value;
        }

        if (removeAtEnd) Scene.Remove(this);

        yield return null;
    }

    /// <summary>
    /// Collects the dust spinners within 128 px of the NPC, in random order, and hides them.
    /// </summary>
    private List<DustStaticSpinner> GetDustBunnies()
    {
        List<DustStaticSpinner> bunnies = new List<DustStaticSpinner>();
        List<DustStaticSpinner> dusts = level.Entities.FindAll<DustStaticSpinner>();
        Calc.Shuffle(dusts);
        foreach (DustStaticSpinner dust in dusts)
        {

            if ((dust.Position - Position).Length() < 128)
            {
                bunnies.Add(dust);
                dust.Visible = false;
            }
        }
        return bunnies;
    }

    /// <summary>
    /// Lists the positions of the spinners within 128 px. The list is shuffled separately from
    /// GetDustBunnies, so its order usually differs from that list's.
    /// </summary>
    private List<Vector2> GetDustBunnyHomes()
    {
        List<Vector2> homes = new List<Vector2>();
        List<DustStaticSpinner> dusts = level.Entities.FindAll<DustStaticSpinner>();
        Calc.Shuffle(dusts);
        foreach (DustStaticSpinner dust in dusts)
        {

            if ((dust.Position - Position).Length() < 128)
            {
                homes.Add(dust.Position);
            }
        }
        return homes;
    }

    /// <summary>
    /// True only when all three huge mess flags are set.
    /// </summary>
    private bool isHugeMessComplete()
    {
        return Session.GetFlag("hm_switch_on") && Session.GetFlag("hm_lever_on") && Session.GetFlag("hm_engine_on");
    }

    /// <summary>
    /// Sets the flag so that later Awake calls no longer add the talker. The talker already
    /// attached stays in place.
    /// </summary>
    public void OnOptionalEdwinDialog(Player player)
    {
        level.Session.SetFlag("BZFR_edwin_optional_dialog", true);
        Scene.Add(new TS_EdwinOptional(this));
    }
    /// <summary>
    /// Maps scene 9, 11 and 12 to tutorial talks 1, 2 and 3. Any other value adds nothing.
    /// </summary>
    public void onTalkEdwinTut(Player player)
    {
        switch (cutscene)
        {
            case 9:
                Scene.Add(new TS_EdwinTutorial(this, 1));
                break;
            case 11:
                Scene.Add(new TS_EdwinTutorial(this, 2));
                break;
            case 12:
                Scene.Add(new TS_EdwinTutorial(this, 3));
                break;

        }
    }

    public override void Update()
    {
        base.Update();

        switch (cutscene)
        {
            case 28:
                if(player != null)
                {
                    bool faceLeft = Position.X > player.Position.X;
                    // Until the player is noticed, an NPC more than 64 px right of the player
                    // faces right. For example, with the NPC at X 200 and the player at X 100, the
                    // gap is 100, so it faces right. When the player reaches X 150 (gap 50),
                    // noticed latches on and the NPC faces the player from then on.
                    if (!noticed && Position.X - player.Position.X > 64)
                    {
                        faceLeft = false;
                    }
                    else
                    {
                        noticed = true;
                    }
                    Sprite.Scale.X = faceLeft ? -1 : 1;
                }
                break;
        }

        // Glow easing only runs once ActivateGlow has created the sine wave.
        if (glowSine != null)
        {
            glowAlpha = Calc.Approach(glowAlpha, glowTargetAlpha, Engine.DeltaTime * 4f);
            glowPulse = (glowSine.Value + 1f) * 0.5f;
        }
    }

    /// <summary>
    /// Draws the glow before base.Render so that it appears behind the sprite.
    /// </summary>
    public override void Render()
    {
        if (glowAlpha > 0f)
        {
            Vector2 center = Position + glowOffset;
            float radius = GlowRadius + glowPulse * 1.5f;
            float alpha = glowAlpha * (1.1f + glowPulse * 0.3f);

            const int layers = 9;
            for (int i = 0; i < layers; i++)
            {
                // Nine thin rings spread around the current radius. For i = 0, t ≈ 0.056 and d ≈
                // -5.3 px; for i = 4, t = 0.5 and d = 0; for i = 8, d ≈ +5.3 px.
                float t = (i + 0.5f) / layers;         
                float d = (t - 0.5f) * 0.5f * GlowRadius;
                float r = radius + d;

                // Parabolic weight: 1 at the middle ring and about 0.21 at the two outermost
                // rings. At full glow and full pulse the middle ring's alpha is 1.4 × 0.4 = 0.56.
                float edgeFade = 1f - 4f * (t - 0.5f) * (t - 0.5f);
                Draw.Circle(center, r, GlowHaloColor * alpha * edgeFade * 0.4f, 16);
            }

            if (glowTexture != null)
            {
                // The texture pulses in scale by up to 8 percent and in brightness between 80 and
                // 100 percent of glowAlpha.
                float texScale = 1f + glowPulse * 0.08f;
                Color texColor = Color.White * (glowAlpha * (0.8f + glowPulse * 0.2f));
                glowTexture.DrawCentered(center, texColor, texScale);
            }
        }

        base.Render();
    }

    /// <summary>
    /// Sets up the glow the first time it is called; later calls only reset the target alpha and,
    /// if an offset is given, the offset. The texture is loaded only if its path exists, so without
    /// it only the rings are drawn. The sine wave runs at 0.4 Hz from a random phase.
    /// </summary>
    public void ActivateGlow(Vector2? offset = null)
    {
        if (offset.HasValue)
        {
            glowOffset = offset.Value;
        }

        if (glowTexture == null && GFX.Game.Has(GlowPath))
        {
            glowTexture = GFX.Game[GlowPath];
        }

        if (glowSine == null)
        {
            Add(glowSine = new SineWave(0.4f, 0f));
            glowSine.Randomize();
            glowPulse = (glowSine.Value + 1f) * 0.5f;
        }

        glowTargetAlpha = 1f;
    }

    /// <summary>
    /// Only lowers the target, so the glow fades out over 0.25 s. The sine wave stays attached.
    /// </summary>
    public void FadeOutGlow()
    {
        glowTargetAlpha = 0f;
    }

    /// <summary>
    /// Checks Switch.Check(Scene) every frame until it returns true, then acts once. The cutscene
    /// parameter hides the field of the same name. Value 3 starts the lights cutscene, once only.
    /// Value 4 raises the lighting alpha by 0.5 and teleports the player to room c-11-in.
    /// </summary>
    private IEnumerator SwitchListener(int cutscene)
    {
        while (!Switch.Check(Scene))
        {
            yield return null;
        }
        switch (cutscene)
        {
            case 3:
                if (!Session.GetFlag("BZFR_factory_lights"))
                {
                    Scene.Add(new CS_FactoryLightsOn());
                    Session.SetFlag("BZFR_factory_lights", true);
                }
                break;

            case 4:
                if (player != null)
                {
                    level.Lighting.Alpha += 0.5f;
                    AbandonedFactoryHelperModule.TeleportLevel("c-11-in", level, player, false);
                }
                break;
        }

    }

    /// <summary>
    /// Waits until the player is within dist pixels horizontally, then sets the flag (if it is
    /// non-empty) and adds the cutscene. The routine then ends, so the cutscene is added only once
    /// per coroutine.
    /// </summary>
    private IEnumerator WatchRoutine(float dist, CutsceneEntity scene, string flag, bool freezePlayer = false, bool considerYBelow = false)
    {
        while (true)
        {
            // Looks the player up every frame instead of using the cached field, so a player
            // created after Awake is still found.
            Player player = Scene.Tracker.GetEntity<Player>();
            if (player != null && Math.Abs(Position.X - player.Position.X) < dist)
            {
                if (freezePlayer)
                    player.Speed.X = 0;
                // With considerYBelow, the trigger also waits until the player is within 20 px
                // vertically and standing on the ground.
                if (!(considerYBelow && (Math.Abs(Position.Y - player.Position.Y) > 20 || !player.OnGround())))
                    break;
                yield return null;
            }
            else
                yield return null;
        }
        // The flag is set before the cutscene is added, so a reload after this point skips the
        // cutscene.
        if (flag.Length > 0)
        {
            Session.SetFlag(flag, true);
        }
        Scene.Add(scene);
    }

   

    /// <summary>
    /// Starts a tween and returns at once; this is not a coroutine. Position eases from its current
    /// value to the target with CubeInOut over duration seconds, leaving a green-yellow trail every
    /// 0.05 s.
    /// </summary>
    public void RushToPos(Vector2 position, float duration)
    {
        Vector2 start = Position;
        Vector2 end = position;
        Tween tween = Tween.Create(Tween.TweenMode.Oneshot, Ease.CubeInOut, duration, start: true);
        tween.OnUpdate = delegate (Tween t)
        {
            if (Scene.OnInterval(0.05f))
            {
                TrailManager.Add(this, Color.GreenYellow);
            }

            Position = Vector2.Lerp(start, end, t.Eased);
        };
        Add(tween);
    }

    /// <summary>
    /// Starts a coroutine that moves the NPC 300 px right and 150 px up, passing true as MoveTo's
    /// fourth argument.
    /// </summary>
    public void oshiroFucksOff()
    {
        Add(new Coroutine(fuckOff()));
    }

    private IEnumerator fuckOff()
    {
        yield return MoveTo(Position + new Vector2(300, -150), false, null, true);
    }

    /// <summary>
    /// Non-blocking wrapper around MoveTo. By default it ends facing 1, which is right.
    /// </summary>
    public void oshiroMovesSomewhere(Vector2 pos, int turnAtEndTo = 1, bool removeSelf = false)
    {
        Add(new Coroutine(movesSomewhere(pos, turnAtEndTo, removeSelf)));
    }

    private IEnumerator movesSomewhere(Vector2 pos, int turnAtEndTo, bool removeSelf)
    {
        yield return MoveTo(pos, false, turnAtEndTo, removeSelf);
    }

    /// <summary>
    /// Edwin's entrance, about 8 s long in total. The spotlight turns on and the scene darkens, and
    /// 2 s later a drum roll plays alongside ten confetti bursts 0.2 s apart. After a 3 s pause the
    /// sprite plays "appear", and 1 s later comes the shake, flash and horn.
    /// </summary>
    public IEnumerator EdwinAppears()
    {
        List<Color> confettiColors = new List<Color>(new[] { Calc.HexToColor("ffff61"), Calc.HexToColor("ffc933"), Calc.HexToColor("ff9430") });
        if (lightsDecal != null) lightsDecal.Visible = true;
        // Darkens the room by 0.6. Later lines then set the lighting to a fixed 0.1, whatever it
        // was before.
        level.Lighting.Alpha -= 0.6f;
        Audio.Play("event:/BZFR/SFX/spotlightOn");
        Audio.Play("event:/BZFR/SFX/spotlightOn");
        // Moves the light from 16 px above the origin down to the origin.
        Light.Position += new Vector2(0, 16);
        Light.Visible = true;
        yield return 2f;
        Audio.Play("event:/BZFR/SFX/drumRoll");
        for (int i = 0; i < 10; i++)
        {
            // The confetti spawns 160 px above the NPC.
            Scene.Add(new CustomConfettiRenderer(Position + new Vector2(0f, -160), confettiColors, true));
            yield return 0.2f;
        }
        yield return 3f;
        Sprite.Visible = true;
        Sprite.Play("appear");
        yield return 1f;
        level.Shake();
        Input.Rumble(RumbleStrength.Medium, RumbleLength.Short);
        level.Flash(Color.White, false);
        level.Lighting.Alpha = 0.1f;
        Scene.Add(new CustomConfettiRenderer(Position, confettiColors, false));
        Audio.Play("event:/galvevo/EC2023/horn");
        level.Lighting.Alpha = 0.1f;
    }

    public void AddTalker(Action<Player> onTalk)
    {
        // Talk zone 40 px wide, centred on the NPC and reaching 16 px below the origin, with the
        // talk indicator 16 px above the origin.
        Add(Talker = new TalkComponent(new Rectangle(-20, 0, 40, 16), new Vector2(0, -16), onTalk));
    }

    public override void Removed(Scene scene)
    {
        // Only scene 7 creates the decal. Removing it here keeps it from staying behind in the
        // level after the NPC is gone.
        if (Scene.Contains(lightsDecal))
        {
            Scene.Remove(lightsDecal);
        }
        base.Removed(scene);
    }
}

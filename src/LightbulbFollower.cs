/*
 * A collectible lightbulb that, once touched, trails the player; while activated, it can be spent
 * with the mod's Explosion binding to launch the player in the held or facing direction. Explode
 * freezes the game briefly, starts the ExplodeLaunch coroutine, pushes dash switches and other
 * platforms within 40 pixels, and writes the player's dashes and stamina back afterwards.
 * ExplodeLaunch then sets an axis-aligned launch speed and moves the player into ExplosionState.
 * LaunchBegin and LaunchUpdate are static, act on whichever Player the current scene tracks, and
 * LaunchUpdate hands back a state number each frame. Activate and Deactivate toggle the light,
 * bloom, animation and whether an explosion is allowed.
 */
using Celeste.Mod.Entities;
using Monocle;
using System;
using System.Collections;
using System.Reflection;
using Microsoft.Xna.Framework;
using MonoMod.Utils;
using Celeste.Mod.AbandonedFactoryHelper.Controller;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/Lightbulb")]
[Tracked]
public class LightbulbFollower : Entity {
    /// <summary>
    /// Sparks emitted every frame while the bulb is active, scattered in all directions.
    /// </summary>
    public static ParticleType P_Active = new ParticleType {
        Source = GFX.Game["particles/rect"],
        Color = Calc.HexToColor("fff454"),
        Color2 = Calc.HexToColor("fffef2"),
        ColorMode = ParticleType.ColorModes.Blink,
        FadeMode = ParticleType.FadeModes.Late,
        Size = .5f,
        SizeRange = .2f,
        RotationMode = ParticleType.RotationModes.SameAsDirection,
        LifeMin = .2f,
        LifeMax = .4f,
        SpeedMin = 10f,
        SpeedMax = 20f,
        DirectionRange = (float)Math.PI * 2f
    };

    /// <summary>
    /// Slower grey particles emitted every 0.1 seconds while the bulb is inactive.
    /// </summary>
    public static ParticleType P_Inactive = new ParticleType {
        Color = Calc.HexToColor("99b9bd"),
        Color2 = Calc.HexToColor("6c7687"),
        ColorMode = ParticleType.ColorModes.Blink,
        FadeMode = ParticleType.FadeModes.Slow,
        Size = 1f,
        DirectionRange = (float)Math.PI * 2f,
        SpeedMin = 20f,
        SpeedMax = 40f,
        SpeedMultiplier = .2f,
        LifeMin = .6f,
        LifeMax = 1f
    };

    /// <summary>
    /// State number that ExplodeLaunch puts the player into and that LaunchUpdate returns to keep
    /// the launch going.
    /// </summary>
    public static int ExplosionState;
    private Sprite sprite;
    private bool following = false;
    private Player player;
    private Vector2 offset;
    private Vector2 targetPos;
    private bool active;
    /// <summary>
    /// Counts down in Update; ExplodeLaunch sets it to 0.08 and waits on it while the player is
    /// dream dashing.
    /// </summary>
    private float explodeBufferTime;
    private VertexLight light;
    private BloomPoint bloom;
    private SineWave sine;
    public bool IsActivated => active;

    public bool IsFollowing => following;

    private bool doNotCollect = false;
    private bool silent;
    private bool removeDupes;

    /// <summary>
    /// While true, the bulb is invisible, uncollidable and emits no particles; Appear clears it.
    /// </summary>
    public bool hidden;

    /// <summary>
    /// Shockwave sprite shown at the bulb on Explode and FakeExplode.
    /// </summary>
    [Pooled]
    private class ElectricBlast : Entity {

        private Sprite sprite;

        /// <summary>
        /// A pooled instance can be added again, so the sprite and its remove-on-last-frame handler
        /// are created only on first use, and the animation is restarted each time.
        /// </summary>
        public override void Added(Scene scene) {
            base.Added(scene);
            Depth = -12000;
            if (sprite == null) {
                Add(sprite = AbandonedFactoryHelperModule.SpriteBank.Create("bulbShockwave"));
                sprite.OnLastFrame = delegate (string anim) {
                    RemoveSelf();
                };
            }
            sprite.Play("shockwave", true);
        }
        public static void Spawn(Vector2 position) {
            ElectricBlast particle = Engine.Pooler.Create<ElectricBlast>();
            particle.Position = position;
            Engine.Scene.Add(particle);
        }
    }

    /// <summary>
    /// increaseHitbox widens the hitbox from 12 to 18 pixels and shifts its left edge so it stays
    /// centred on the position. The bulb starts deactivated, and hidden bulbs are also made
    /// invisible and uncollidable.
    /// </summary>
    public LightbulbFollower(EntityData data, Vector2 offset, EntityID eid) : base(data.Position + offset) {
        bool extendedHitbox = data.Bool("increaseHitbox");
        Collider = new Hitbox(extendedHitbox ? 18 : 12, 16f, extendedHitbox ? -9f : -6f, -8f);
        Depth = 100;
        Add(sprite = AbandonedFactoryHelperModule.SpriteBank.Create("lightbulb"));
        Add(new PlayerCollider(onPlayerTouch));
        following = false;
        this.offset = Vector2.UnitX * -16;
        Add(light = new VertexLight(Color.White, 1f, 24, 36));
        Add(bloom = new BloomPoint(.5f, 8));
        Add(sine = new SineWave(.6f, 0f));
        sine.Randomize();
        Deactivate();
        hidden = data.Bool("hidden");
        silent = data.Bool("silent");
        removeDupes = data.Bool("removeDupes");
        if (hidden) {
            Collidable = false;
            Visible = false;
        }
    }

    /// <summary>
    /// Looks up the player once all entities are added; with removeDupes, other lightbulbs are
    /// cleared so only one remains.
    /// </summary>
    public override void Awake(Scene scene) {
        base.Awake(scene);
        player = Scene.Tracker.GetEntity<Player>();
        if(removeDupes) {
            removeAllOtherLightbulbs();
        }
        setNewPlayerState();
    }

    public void Appear(bool animate = true) {
        Collidable = true;
        Visible = true;
        hidden = false;
        if (animate) {
            sprite.Play("appear");
        }
    }

    /// <summary>
    /// Picks the bulb nearest the player among those not following, then removes every tracked bulb
    /// that is not that one. It reads this.player, so a player must exist when Awake runs.
    /// </summary>
    private void removeAllOtherLightbulbs() {
        LightbulbFollower closestLightbulbFollower = null;
        float closestLightbulbDistance = float.MaxValue;
        foreach (LightbulbFollower item in Scene.Tracker.GetEntities<LightbulbFollower>()) {
            // Don't detect the lightbulb following the player
            if (item.following) { continue; }
            // Check if iteration is closer
            float thisIterationDistance = Vector2.Distance(item.Position, this.player.Position);
            if (thisIterationDistance < closestLightbulbDistance) {
                closestLightbulbDistance = thisIterationDistance;
                closestLightbulbFollower = item;
            }
            Logger.Log(LogLevel.Info, item.ToString(), "Iteration LB");
        }
        Logger.Log(LogLevel.Info, closestLightbulbFollower?.ToString(), "Closest");
        foreach (LightbulbFollower item in Scene.Tracker.GetEntities<LightbulbFollower>()) {
            if (item != closestLightbulbFollower) {
                Logger.Log(LogLevel.Info, item.ToString(), "Removing Not Closest");
                item.RemoveSelf();
            }
        }
    }

    private void setNewPlayerState() {
    }

    /// <summary>
    /// Only the first touch counts: following is set and Collidable cleared so PlayerCollider stops
    /// firing. doNotCollect, set by FakeExplode, blocks collection entirely.
    /// </summary>
    public void onPlayerTouch(Player player) {
        if (doNotCollect) { return; }
        if (!following) {
            if (!silent) {
                Audio.Play("event:/game/general/strawberry_touch", Position);
            }
            following = true;
            Collidable = false;
        }
    }

    public override void Update() {
        base.Update();
        // Drops a yellow trail image ten times a second while active.
        if (active && Scene.OnInterval(.1f)) {
            TrailManager.Add(this, Calc.HexToColor("fff870"));
        }
        // Bobs the sprite up to 2 pixels, using the randomized sine phase.
        sprite.Y = sine.Value * 2f;

        player = Scene.Tracker.GetEntity<Player>(); // Static lightbulbs were lagging behind this update. Change my mind.

        // Closes 10*DeltaTime of the remaining gap each frame, about 1/6 of it at 60 fps.
        if (following && player != null) {
            targetPos = player.Center; 
            if (Position != targetPos) {
                Position = Vector2.Lerp(Position, targetPos, 10f * Engine.DeltaTime);
            }

            Vector2 explodeOffset = getExplosionOffset(new Vector2(Input.MoveX.Value, Input.MoveY.Value));
            // The explosion only fires while active, and consuming the buffer stops one press from
            // triggering twice. Explode deactivates the bulb, so later presses do nothing until
            // Activate is called.
            if (AbandonedFactoryHelperModule.Explosion.Pressed && active) {
                AbandonedFactoryHelperModule.Explosion.ConsumeBuffer();
                Explode(player.Center + explodeOffset);
            }
            // Draws in front, at depth -12000, during a dream dash; otherwise it draws behind, at
            // 100.
            if (player.StateMachine.State == Player.StDreamDash) {
                Depth = -12000;
            }
            else {
                Depth = 100;
            }
        }
        if (explodeBufferTime > 0f) {
            explodeBufferTime -= Engine.DeltaTime;
        }
        // Hidden bulbs still follow and count down the buffer, but emit no particles.
        if (hidden) {
            return;
        }
        if (active) {
            SceneAs<Level>().ParticlesFG.Emit(P_Active, 1, Position + new Vector2(0, -4), new Vector2(2, 2));
        }
        else {
            if (Scene.OnInterval(0.1f)) {
                SceneAs<Level>().ParticlesFG.Emit(P_Inactive, 1, Position + new Vector2(0, -4), new Vector2(2, 2));
            }
        }
        
    }

    /// <summary>
    /// Returns the negated direction, one pixel long; horizontal input wins over vertical, and with
    /// no input the player's facing is used. For example, holding right and up gives (-1,0),
    /// holding only down gives (0,-1), and no input while facing left gives (1,0). The explosion
    /// origin thus sits behind the player, so the launch points where the stick points.
    /// </summary>
    Vector2 getExplosionOffset(Vector2 moveVector) {
        Vector2 explodeDir = Vector2.Zero;
        if (moveVector.X == 0 && moveVector.Y == 0) {
            explodeDir = new Vector2(player.Facing == Facings.Right ? 1f : -1f, 0f);
        }
        if (moveVector.X != 0f) {
            explodeDir.X = moveVector.X;
        }
        else {
            explodeDir.Y = moveVector.Y;
        }
        if (explodeDir != Vector2.Zero) {
            return -1f * explodeDir;
        }
        return Vector2.Zero;
    }

    /// <summary>
    /// Marks the player as launched through a dynamic field named launched.
    /// </summary>
    public static void LaunchBegin() {
        Player player = Engine.Scene.Tracker.GetEntity<Player>();
        if (player != null) {
            DynData<Player> playerData = new DynData<Player>(player);
            playerData.Set("launched", true);
        }
    }

    /// <summary>
    /// Runs one frame of the launch and returns the player's next state. It returns 0 when there is
    /// no player, when speed drops below 220, or when the player jumps from the ground. It returns
    /// a dash state if a dash is available, Player.StPickup when grabbing a Holdable succeeds, and
    /// otherwise ExplosionState.
    /// </summary>
    public static int LaunchUpdate() {
        Player player = Engine.Scene.Tracker.GetEntity<Player>();
        if (player == null) {
            return 0;
        }
        DynData<Player> playerData = new DynData<Player>(player);
        // ExplodeLaunch sets launchApproachX to null, so after that launch this nudge does not run
        // unless it is set again.
        if (playerData.Get<float?>("launchApproachX").HasValue) {
            player.MoveTowardsX(playerData.Get<float?>("launchApproachX").Value, 60f * Engine.DeltaTime);
        }
        if (player.CanDash) {
            return player.StartDash();
        }
        MethodInfo pickMethod = player.GetType().GetMethod("Pickup", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Holdable) }, null);
        // Pickup is found by reflection and called for each Holdable; a pickup counts only if that
        // Holdable's Check also reports the player.
        if (Input.GrabCheck && !playerData.Get<bool>("IsTired") && !player.Ducking) {
            foreach (Holdable item in player.Scene.Tracker.GetComponents<Holdable>()) {
                bool pickedUp = false;
                if (pickMethod != null) {
                    pickedUp = (bool)pickMethod.Invoke(player, new object[] { item });
                }
                if (item.Check(player) && pickedUp) {
                    return Player.StPickup;
                }
            }
        }
        // Gravity pulls toward a fall speed of 160, faster (450/s) while rising and 225/s while
        // falling, while horizontal speed decays by 200/s. A straight-down launch at 280 drops
        // under the 220 exit after about (280-220)/225 ≈ 0.27 seconds.
        if (player.Speed.Y < 0) {
            player.Speed.Y = Calc.Approach(player.Speed.Y, 160f, 450f * Engine.DeltaTime);
        }
        else {
            player.Speed.Y = Calc.Approach(player.Speed.Y, 160f, 225f * Engine.DeltaTime);
        }
        player.Speed.X = Calc.Approach(player.Speed.X, 0f, 200f * Engine.DeltaTime);
        if (player.Speed.Length() < 220f || (player.OnGround() && Input.Jump.Pressed)) {
            return 0;
        }
        return ExplosionState;
    }

    /// <summary>
    /// Lights the bulb and lets Update accept the Explosion press.
    /// </summary>
    public void Activate() {
        active = true;
        light.Visible = true;
        bloom.Visible = true;
        sprite.Play("active");
    }

    /// <summary>
    /// Collidable stays false, so touching the bulb again does not restart following;
    /// ResumeFollowing turns following back on.
    /// </summary>
    public void StopFollowing() {
        following = false;
        Collidable = false;
    }


    public void Deactivate() {
        active = false;
        light.Visible = false;
        bloom.Visible = false;
        sprite.Play("idle");
    }

    /// <summary>
    /// Dashes and stamina are captured before the triggers run and written back afterwards, and the
    /// dash cooldown is zeroed so the player can dash right away. The launch itself runs in the
    /// coroutine, after the 0.1 second freeze. Triggering moves the bulb to origin, from where it
    /// eases back to the player.
    /// </summary>
    public void Explode(Vector2 origin) {
        player = Scene.Tracker.GetEntity<Player>();
        if (player != null) {
            int refillDashes = player.Dashes;
            float refillStamina = player.Stamina;
            Celeste.Freeze(.1f);
            Add(new Coroutine(ExplodeLaunch(player, origin)));
            Deactivate();
            triggerEverything(origin);
            ElectricBlast.Spawn(Position);
            player.Dashes = refillDashes;
            player.Stamina = refillStamina;
            DynData<Player> playerData = new DynData<Player>(player);
            playerData.Set("dashCooldownTimer", 0f);
            Level level = SceneAs<Level>();
            level.Shake(.3f);
            level.Displacement.AddBurst(Position, .4f, 12f, 36f, .1f);
            level.Displacement.AddBurst(Position, .4f, 24f, 48f, .1f); 
            level.Displacement.AddBurst(Position, .4f, 36f, 60f, .1f);
            Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);
        }
    }

    /// <summary>
    /// Passes the launch direction to an ExplosionCodeController if the level has one; otherwise it
    /// does nothing.
    /// </summary>
    void UpdateExplosionCodeIfNeeded(Vector2 dir) {
        Level level = SceneAs<Level>();
        ExplosionCodeController explosionController = level.Tracker.GetEntity<ExplosionCodeController>();
        if (explosionController == null) { 
            return;
        }
        explosionController.UpdateExplosionDirection(dir);
    }

    /// <summary>
    /// Plays the same shockwave, shake, distortion and sound as Explode, but without launching,
    /// deactivating or triggering anything; with oneUse, the bulb can no longer be collected.
    /// </summary>
    public void FakeExplode(bool oneUse = true) {
        ElectricBlast.Spawn(Position);
        Level level = SceneAs<Level>();
        level.Shake(.3f);
        level.Displacement.AddBurst(Position, .4f, 12f, 36f, .1f);
        level.Displacement.AddBurst(Position, .4f, 24f, 48f, .1f);
        level.Displacement.AddBurst(Position, .4f, 36f, 60f, .1f);
        Audio.Play("event:/new_content/game/10_farewell/puffer_splode", Position);
        if (oneUse) {
            doNotCollect = true;
        }
    }

    public void ResumeFollowing() { 
        following = true;
        Collidable = false;
    }

    /// <summary>
    /// Scales the speed of the bulb's animation.
    /// </summary>
    public void SetSpriteRate(float rate) {
        sprite.Rate = rate;
    }
    /// <summary>
    /// Waits up to 0.08 seconds for a dream dash to end, then gives up if the player is gone, still
    /// dream dashing, cassette flying or in the dummy state. The direction is recomputed from input
    /// here, so it is one of the four axes. Holding right gives direction (1,0) and speed (280,0);
    /// Y is then raised to -150 with AutoJump and X boosted to 336. Holding up gives (0,-280), and
    /// holding down keeps (0,280) with no boost.
    /// </summary>
    public IEnumerator ExplodeLaunch(Player player, Vector2 origin, bool snapUp = true, bool sidesOnly = false) {
        explodeBufferTime = .08f;
        while (player != null && player.StateMachine.State == Player.StDreamDash && explodeBufferTime >= 0f) {
            yield return null;
        }
        if (player == null || player.StateMachine.State == Player.StDreamDash || player.StateMachine.State == Player.StCassetteFly || player.StateMachine.State == Player.StDummy) {
            yield break;
        }

        Vector2 prePlayerSpeed = player.Speed;
        player.Speed = Vector2.Zero;
        player.Speed = prePlayerSpeed;
        DynData<Player> playerData = new DynData<Player>(player);
        Input.Rumble(RumbleStrength.Strong, RumbleLength.Short);
        Vector2 launchOrigin = player.Center + getExplosionOffset(new Vector2(Input.MoveX.Value, Input.MoveY.Value));
        playerData.Set<float?>("launchApproachX", null);
        Vector2 direction = Calc.SafeNormalize(player.Center - launchOrigin, -Vector2.UnitY);
        float directionDotDown = Vector2.Dot(direction, Vector2.UnitY);
        // A mostly upward direction becomes straight up unless snapUp is false, and a
        // near-horizontal one becomes pure left or right; sidesOnly flattens any direction that
        // has a horizontal part.
        if (snapUp && directionDotDown <= -0.7f) {
            direction.X = 0f;
            direction.Y = -1f;
        }
        else if (directionDotDown <= 0.65f && directionDotDown >= -0.55f) {
            direction.Y = 0f;
            direction.X = Math.Sign(direction.X);
        }
        if (sidesOnly && direction.X != 0) {
            direction.Y = 0f;
            direction.X = Math.Sign(direction.X);
        }
        UpdateExplosionCodeIfNeeded(direction);
        player.Speed = 280f * direction;
        if (player.Speed.Y <= 50f) {
            player.Speed.Y = Math.Min(-150f, player.Speed.Y);
            player.AutoJump = true;
        }
        if (player.Speed.X != 0f) {
            playerData.Set("explodeLaunchBoostTimer", 0f);
            player.Speed.X *= 1.2f;
        }
        SlashFx.Burst(base.Center, player.Speed.Angle());
        player.StateMachine.State = ExplosionState;
        yield return null;
    }

    /// <summary>
    /// Swaps in a 40-pixel circle around origin to find overlapping entities, then restores a 12 by
    /// 16 hitbox. Dash switches are hit with the unit vector matching their side. Other Platform
    /// subclasses get their public Switch(Vector2) method, called with the direction from the
    /// platform to the bulb; failing that, they get a static mover trigger, and connected move
    /// blocks are reactivated. Each call is wrapped so that one failure is logged and the loop
    /// continues.
    /// </summary>
    void triggerEverything(Vector2 origin) {
        Position = origin;
        Collider = new Circle(40);
        foreach (Entity entity in Scene.Entities) {
            if (!CollideCheck(entity)) { continue; }
            if (entity is DashSwitch) {
                DashSwitch e = ((DashSwitch)entity);
                DynData<DashSwitch> data = new DynData<DashSwitch>(e);
                DashSwitch.Sides side = data.Get<DashSwitch.Sides>("side");
                Vector2 dir = Vector2.Zero;
                switch (side) {
                    case DashSwitch.Sides.Down:
                        dir = Vector2.UnitY;
                        break;
                    case DashSwitch.Sides.Left:
                        dir = -Vector2.UnitX;
                        break;
                    case DashSwitch.Sides.Right:
                        dir = Vector2.UnitX;
                        break;
                    case DashSwitch.Sides.Up:
                        dir = -Vector2.UnitY;
                        break;
                }
                try {
                    e.OnDashCollide(null, dir);
                } catch (Exception ee) {
                    Logger.Log(LogLevel.Error, "SolvovanHelper", ee.ToString());
                }
            }
            else if (entity.GetType().IsSubclassOf(typeof(Platform))) {
                try {
                    MethodInfo method = entity.GetType().GetMethod("Switch", new[] { typeof(Vector2) });
                    if (method != null) {
                        method.Invoke(entity, new object[] { Calc.SafeNormalize(Position - entity.Position) });
                    } else {
                        Platform e = (Platform)entity;
                        e.OnStaticMoverTrigger(null);
                        if (e is ConnectedMoveBlock) {
                            ConnectedMoveBlock cmb = (ConnectedMoveBlock)e;
                            cmb.Deactivated = false;
                        }
                    }
                } catch (Exception ee) {
                    Logger.Log(LogLevel.Error, "SolvovanHelper", ee.ToString());
                }
            }
        }
        Collider = new Hitbox(12f, 16f, -6f, -8f);
    }
}

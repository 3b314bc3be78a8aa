// Stand-in for vanilla Celeste room entities: DashBlock, DreamBlock, HeartGem, Key, TouchSwitch, Decal, DustStaticSpinner, Lookout.
using System;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    // A breakable block: a dash into it breaks it.
    public class DashBlock : Solid {
        private readonly EntityID id;
        private readonly bool permanent, canDash;

        public DashBlock(Vector2 position, float width, float height, bool permanent, bool canDash, EntityID id) : base(position, width, height, true) {
            this.id = id;
            this.permanent = permanent;
            this.canDash = canDash;
            OnDashCollide = OnDashed;
        }

        public DashBlock(EntityData data, Vector2 offset) : this(data, offset, new EntityID(data.Level?.Name, data.ID)) { }

        public DashBlock(EntityData data, Vector2 offset, EntityID id)
            : this(data.Position + offset, data.Width, data.Height, data.Bool("permanent", true), data.Bool("canDash", true), id) { }

        public void Break(Vector2 from, Vector2 direction, bool playSound = true, bool playDebrisSound = true) {
            if (Scene == null)
                return;
            // The from, direction and playDebrisSound arguments are ignored here. Celeste scatters
            // debris pieces and plays their sound when a block breaks, and this stub spawns no
            // debris.
            if (playSound)
                Audio.Play("event:/game/general/wall_break_stone", Center);
            Collidable = false;
            if (permanent && Scene is Level level)
                level.Session.DoNotLoad.Add(id);
            RemoveSelf();
        }

        private DashCollisionResults OnDashed(Player player, Vector2 direction) {
            if (!canDash)
                return DashCollisionResults.NormalCollision;
            Break(player?.Center ?? Center, direction);
            return DashCollisionResults.Rebound;
        }
    }

    // A dashing player passes through it in the dream dash state.
    [Tracked]
    public class DreamBlock : Solid {
        public DreamBlock(Vector2 position, float width, float height, bool fastMoving, bool oneUse, bool below) : base(position, width, height, true) {
            // The fastMoving, oneUse and below flags are ignored here. Celeste's block uses them
            // for its movement speed, for breaking after one use and for its draw depth.
            SurfaceSoundIndex = 11;
        }

        public DreamBlock(EntityData data, Vector2 offset)
            : this(data.Position + offset, data.Width, data.Height, data.Bool("fastMoving"), data.Bool("oneUse"), data.Bool("below")) { }
    }

    // Collected when the player touches it.
    public class HeartGem : Entity {
        public bool Collected;

        public HeartGem(Vector2 position) : base(position) {
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(new PlayerCollider(OnPlayer));
            Add(new VertexLight(Color.Aqua, 1f, 32, 64));
            Add(new BloomPoint(0.75f, 16f));
            Depth = -2000000;
        }

        public HeartGem(EntityData data, Vector2 offset) : this(data.Position + offset) { }

        private void OnPlayer(Player player) {
            if (Collected)
                return;
            // Collecting here only sets the flag and removes the gem. Celeste also records the
            // heart in the session and the save data and plays a collect sequence.
            Collected = true;
            Collidable = false;
            Audio.Play("event:/game/general/crystalheart_blue_get", Position);
            RemoveSelf();
        }
    }

    // Follows the player once touched or given; counted in Session.Keys.
    public class Key : Entity {
        public static ParticleType P_Collect = new ParticleType { Color = Calc.HexToColor("e2d926"), Color2 = Calc.HexToColor("fffeef"), ColorMode = ParticleType.ColorModes.Blink, FadeMode = ParticleType.FadeModes.Late, LifeMin = 0.8f, LifeMax = 1.2f, Size = 1f, SpeedMin = 40f, SpeedMax = 60f, DirectionRange = (float)Math.PI * 2f };

        public EntityID ID;
        private Follower follower;
        public bool StartedUsing;

        public Key(Vector2 position, EntityID id) : base(position) {
            ID = id;
            Collider = new Hitbox(12f, 12f, -6f, -6f);
            Depth = -1000000;
            Add(follower = new Follower(id));
            Add(new PlayerCollider(OnPlayer));
        }

        public Key(EntityData data, Vector2 offset) : this(data.Position + offset, new EntityID(data.Level?.Name, data.ID)) { }

        public Key(EntityData data, Vector2 offset, EntityID id) : this(data.Position + offset, id) { }

        public Key(Player player, EntityID id) : this(player.Position + new Vector2(-12 * (int)player.Facing, -8f), id) {
            player.Leader.GainFollower(follower);
            Collidable = false;
        }

        private void OnPlayer(Player player) {
            if (follower.HasLeader)
                return;
            Audio.Play("event:/game/general/key_get", Position);
            player.Leader.GainFollower(follower);
            Collidable = false;
            if (Scene is Level level) {
                level.Session.DoNotLoad.Add(ID);
                level.Session.Keys.Add(ID);
            }
        }
    }

    // Turns its Switch on when the player touches it.
    public class TouchSwitch : Entity {
        public static ParticleType P_Fire = new ParticleType { Color = Calc.HexToColor("f141df"), Color2 = Color.White, ColorMode = ParticleType.ColorModes.Fade, FadeMode = ParticleType.FadeModes.Late, LifeMin = 0.3f, LifeMax = 0.5f, Size = 1f, SpeedMin = 10f, SpeedMax = 20f, DirectionRange = 0.5f };

        public Switch Switch;

        public TouchSwitch(Vector2 position) : base(position) {
            Depth = 2000;
            Collider = new Hitbox(16f, 16f, -8f, -8f);
            Add(Switch = new Switch(false));
            Add(new PlayerCollider(OnPlayer, new Hitbox(30f, 30f, -15f, -15f)));
        }

        public TouchSwitch(EntityData data, Vector2 offset) : this(data.Position + offset) { }

        public void TurnOn() {
            if (Switch.Activated)
                return;
            Audio.Play("event:/game/general/touchswitch_any", Position);
            Switch.Activate();
        }

        private void OnPlayer(Player player) => TurnOn();
    }

    // A picture placed in the room; the fade triggers find decals by Name (the texture path without extension).
    public class Decal : Entity {
        public string Name;
        public Color Color = Color.White;

        public Decal(string texture, Vector2 position, Vector2 scale, int depth) : base(position) {
            // The scale argument is ignored, and no image is drawn here, unlike Celeste's decal.
            Name = NameOf(texture);
            Depth = depth;
        }

        public Decal(EntityData data, Vector2 offset)
            : this(data.Attr("texture"), data.Position + offset, new Vector2(data.Float("scaleX", 1f), data.Float("scaleY", 1f)), data.Int("depth", 9000)) { }

        private static string NameOf(string texture) {
            string name = (texture ?? "").Replace('\\', '/');
            if (name.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                name = name.Substring(0, name.Length - 4);
            if (name.StartsWith("decals/"))
                name = name.Substring(7);
            return name;
        }
    }

    // A dust bunny: touching it kills the player.
    public class DustStaticSpinner : Entity {
        public static ParticleType P_Move = new ParticleType { Color = Color.Black, Color2 = Color.Black, ColorMode = ParticleType.ColorModes.Static, Size = 1f, LifeMin = 0.4f, LifeMax = 0.6f, SpeedMin = 4f, SpeedMax = 8f, DirectionRange = (float)Math.PI * 2f };

        public DustGraphic Sprite;

        public DustStaticSpinner(Vector2 position, bool attachToSolid, bool ignoreSolids = false) : base(position) {
            Add(Sprite = new DustGraphic());
            Collider = new ColliderList(new Circle(6f), new Hitbox(16f, 4f, -8f, -3f));
            Add(new PlayerCollider(OnPlayer));
            if (attachToSolid)
                Add(new StaticMover { OnShake = v => Position += v, SolidChecker = s => s.CollideCheck(this) });
            Depth = -50;
        }

        public DustStaticSpinner(EntityData data, Vector2 offset) : this(data.Position + offset, data.Bool("attachToSolid")) { }

        public void ForceInstantiate() { }

        private void OnPlayer(Player player) {
            Vector2 dir = player.Position - Position;
            player.Die(dir == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(dir));
        }
    }

    // The dust bunny's look: values only.
    public class DustGraphic : Component {
        public float Scale = 1f;

        public DustGraphic(bool ignoreSolids = false, bool autoControlEyes = false, bool autoExpandDust = false) : base(true, true) { }
    }

    // A tower viewer: talking to it holds the player until a button is pressed.
    [Tracked]
    public class Lookout : Entity {
        private bool interacting;
        private float useTime;
        private Player user;
        private TalkComponent talk;

        public Lookout(EntityData data, Vector2 offset) : base(data.Position + offset) {
            Depth = -8500;
            Collider = new Hitbox(4f, 4f, -2f, -4f);
            Add(talk = new TalkComponent(new Rectangle(-24, -8, 48, 8), new Vector2(-0.5f, -20f), Interact));
        }

        private void Interact(Player player) {
            interacting = true;
            useTime = 0f;
            user = player;
            talk.Enabled = false;
            player.StateMachine.State = Player.StDummy;
            Audio.Play("event:/game/general/lookout_use", Position);
        }

        public override void Update() {
            base.Update();
            if (!interacting)
                return;
            // Celeste's lookout also lets the player pan the camera with the movement keys and
            // brings the camera back afterward. Here the player only waits in the dummy state
            // until a button is pressed.
            useTime += Engine.DeltaTime;
            if (user == null || user.Scene == null || useTime > 0.1f && (Input.MenuCancel.Pressed || Input.Dash.Pressed || Input.Jump.Pressed || Input.Talk.Pressed)) {
                Input.Talk.ConsumeBuffer();
                Input.Jump.ConsumeBuffer();
                interacting = false;
                talk.Enabled = true;
                if (user != null && user.Scene != null)
                    user.StateMachine.State = Player.StNormal;
                user = null;
            }
        }
    }
}

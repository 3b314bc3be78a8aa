// Stand-in for Celeste's DashSwitch: a solid button pressed by a dash in its press direction.
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    public class DashSwitch : Solid {
        public enum Sides { Up, Down, Left, Right }

        private Sides side;
        private bool pressed;
        private Vector2 pressDirection;
        private Vector2 pressedTarget;
        private bool persistent;
        private EntityID id;
        private Image sprite;

        /// <summary>
        /// The allGates and spriteName arguments are ignored in this stub, and pressing opens no
        /// gate; in Celeste, allGates decides which temple gates a press opens, and spriteName
        /// picks the button's look.
        /// </summary>
        public DashSwitch(Vector2 position, Sides side, bool persistent, bool allGates, EntityID id, string spriteName)
            : base(position, 0f, 0f, true) {
            this.side = side;
            this.persistent = persistent;
            this.id = id;
            bool floor = side == Sides.Up || side == Sides.Down;
            Collider = floor ? new Hitbox(16f, 8f) : new Hitbox(8f, 16f);
            switch (side) {
                case Sides.Down: pressDirection = Vector2.UnitY; break;
                case Sides.Up: pressDirection = -Vector2.UnitY; break;
                case Sides.Left: pressDirection = -Vector2.UnitX; break;
                default: pressDirection = Vector2.UnitX; break;
            }
            pressedTarget = Position + pressDirection * 8f;
            Add(sprite = new Image(GFX.Game["objects/temple/dashButton00"]));
            OnDashCollide = OnDashed;
        }

        public DashSwitch(EntityData data, Vector2 offset) : this(data, offset, new EntityID(data.Level?.Name, data.ID)) { }

        public DashSwitch(EntityData data, Vector2 offset, EntityID id)
            : this(PlaceOf(data, offset), SideOf(data), data.Bool("persistent"), data.Bool("allGates"), id, data.Attr("sprite", "default")) { }

        private static Sides SideOf(EntityData data) {
            if (data.Name == "dashSwitchH")
                return data.Bool("leftSide") ? Sides.Left : Sides.Right;
            return data.Bool("ceiling") ? Sides.Up : Sides.Down;
        }

        private static Vector2 PlaceOf(EntityData data, Vector2 offset) {
            Vector2 at = data.Position + offset;
            switch (SideOf(data)) {
                case Sides.Right: return at + new Vector2(8f, 0f);
                case Sides.Down: return at + new Vector2(0f, 8f);
                default: return at;
            }
        }

        public string FlagName => "dashSwitch_" + id;
        public bool Pressed => pressed;

        public override void Awake(Scene scene) {
            base.Awake(scene);
            if (persistent && scene is Level level && level.Session.GetFlag(FlagName)) {
                pressed = true;
                MoveToNaive(pressedTarget);
            }
        }

        public override void Update() {
            base.Update();
            if (pressed && Position != pressedTarget) {
                MoveTowardsX(pressedTarget.X, 120f * Engine.DeltaTime);
                MoveTowardsY(pressedTarget.Y, 120f * Engine.DeltaTime);
            }
        }

        // The player is null when something other than a dash presses it (a lightbulb blast).
        public DashCollisionResults OnDashed(Player player, Vector2 direction) => On.Celeste.DashSwitch.Chain(OnDashedBody)(this, player, direction);

        private static DashCollisionResults OnDashedBody(DashSwitch self, Player player, Vector2 direction) => self.Press(direction);

        private DashCollisionResults Press(Vector2 direction) {
            if (pressed || direction != pressDirection)
                return DashCollisionResults.NormalCollision;
            pressed = true;
            Audio.Play("event:/game/05_mirror_temple/button_activate", Position);
            if (persistent && Scene is Level level)
                level.Session.SetFlag(FlagName, true);
            return DashCollisionResults.Rebound;
        }
    }
}

using System;
using Microsoft.Xna.Framework;
using Monocle;
using MonoMod.Utils;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    /// <summary>
    /// Dash switch as long as it is placed along its face; pressing it turns its Switch on.
    /// </summary>
    [CustomEntity("SolvovanHelper/ResizableDashSwitch")]
    [Tracked(false)]
    public class ResizableDashSwitch : DashSwitch
    {
        public static ParticleType P_Press;

        private readonly Switch switchComponent;
        private readonly VertexLight light;

        public ResizableDashSwitch(EntityData data, Vector2 offset, EntityID id)
            : base(data.Position + offset, ParseSide(data.Attr("side", "Down")), false, false, id, "default")
        {
            // Width sizes a floor or ceiling switch, height a wall one; the other side and the
            // offset stay as the base switch has them.
            Sides side    = ParseSide(data.Attr("side", "Down"));
            bool  floor   = side == Sides.Up || side == Sides.Down;
            float width   = floor && data.Width > 0 ? data.Width : Width;
            float height  = !floor && data.Height > 0 ? data.Height : Height;
            Vector2 corner = TopLeft - Position;
            Collider = new Hitbox(width, height, corner.X, corner.Y);

            Add(switchComponent = new Switch(false));
            Add(light = new VertexLight(Center - Position, Color.White, 1f, 16, 48));
        }

        public static void LoadParticles()
        {
            P_Press = new ParticleType
            {
                Color           = Calc.HexToColor("99e550"),
                Color2          = Calc.HexToColor("d9ffb5"),
                ColorMode       = ParticleType.ColorModes.Blink,
                FadeMode        = ParticleType.FadeModes.Late,
                Size            = 1f,
                LifeMin         = 0.4f,
                LifeMax         = 0.8f,
                SpeedMin        = 20f,
                SpeedMax        = 60f,
                SpeedMultiplier = 0.25f,
                DirectionRange  = (float)(Math.PI / 3),
            };
        }

        public static void Load()
        {
            On.Celeste.DashSwitch.OnDashed += OnDashed;
        }

        public static void Unload()
        {
            On.Celeste.DashSwitch.OnDashed -= OnDashed;
        }

        public void LightOff()
        {
            light.Visible = false;
        }

        private static Sides ParseSide(string side)
        {
            Sides result;
            return Enum.TryParse(side, true, out result) ? result : Sides.Down;
        }

        /// <summary>
        /// Turns the Switch on when this dash (from the player or a lightbulb blast, whose player is
        /// null) is the one that presses the switch.
        /// </summary>
        private static DashCollisionResults OnDashed(On.Celeste.DashSwitch.orig_OnDashed orig, DashSwitch self, Player player, Vector2 direction)
        {
            if (!(self is ResizableDashSwitch sw))
                return orig(self, player, direction);

            DynData<DashSwitch> data = new DynData<DashSwitch>(self);
            bool wasPressed = data.Get<bool>("pressed");
            DashCollisionResults result = orig(self, player, direction);
            if (!wasPressed && data.Get<bool>("pressed"))
                sw.Press(data.Get<Vector2>("pressDirection"));
            return result;
        }

        private void Press(Vector2 pressDirection)
        {
            switchComponent.Activate();
            // Sprays along the face, back toward where the hit came from.
            Vector2 range = new Vector2(Math.Abs(pressDirection.Y) * Width / 2f, Math.Abs(pressDirection.X) * Height / 2f);
            if (Scene is Level level)
                level.ParticlesFG.Emit(P_Press, 10, Center, range, Calc.Angle(-pressDirection));
        }
    }
}

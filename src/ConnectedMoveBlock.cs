using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    /// <summary>
    /// Move block that waits for a rider or a static mover trigger, moves in its direction until a
    /// solid, an InvisibleMoveBlockBarrier or the room's edge stops it, breaks, and comes back at
    /// its start.
    /// </summary>
    [CustomEntity("SolvovanHelper/ConnectedMoveBlock")]
    [Tracked(false)]
    public class ConnectedMoveBlock : Solid
    {
        public enum MovementState
        {
            Idling,
            Moving,
            Breaking
        }

        private const string BaseTexture = "objects/moveBlock/base";
        private const float Acceleration = 300f;
        private const float BreakShakeTime = 0.2f;
        private const float RespawnTime = 2f;

        private static MTexture baseTexture;

        public MovementState State { get; private set; }

        /// <summary>
        /// A deactivated block ignores riders; a static mover trigger still starts it.
        /// </summary>
        public bool Deactivated;

        private readonly Vector2 startPosition;
        private readonly Vector2 direction;
        private readonly float targetSpeed;
        private readonly List<Image> tiles = new List<Image>();
        private bool triggered;
        private float speed;

        public ConnectedMoveBlock(EntityData data, Vector2 offset)
            : base(data.Position + offset, data.Width, data.Height, false)
        {
            startPosition = Position;
            targetSpeed   = data.Float("speed", 60f);
            Deactivated   = data.Bool("deactivated", false);

            switch (data.Attr("direction", "Right").ToLowerInvariant())
            {
                case "left": direction = -Vector2.UnitX; break;
                case "up":   direction = -Vector2.UnitY; break;
                case "down": direction =  Vector2.UnitY; break;
                default:     direction =  Vector2.UnitX; break;
            }

            // Nine-slice of 8x8 tiles: corners, edges and middle from the 24x24 base texture.
            int columns = (int)(Width / 8f);
            int rows    = (int)(Height / 8f);
            for (int tx = 0; tx < columns; tx++)
                for (int ty = 0; ty < rows; ty++)
                {
                    int sx = tx == 0 ? 0 : (tx == columns - 1 ? 16 : 8);
                    int sy = ty == 0 ? 0 : (ty == rows - 1 ? 16 : 8);
                    Image tile = new Image(baseTexture.GetSubtexture(sx, sy, 8, 8));
                    tile.Position = new Vector2(tx * 8, ty * 8);
                    Add(tile);
                    tiles.Add(tile);
                }

            Add(new Coroutine(Sequence()));
        }

        public static void InitializeTextures()
        {
            baseTexture = GFX.Game[BaseTexture];
        }

        public static void Load() { }

        public static void Unload() { }

        /// <summary>
        /// Only counts while idling, so a trigger during a move or a break is dropped.
        /// </summary>
        public override void OnStaticMoverTrigger(StaticMover sm)
        {
            if (State == MovementState.Idling)
                triggered = true;
        }

        public override void OnShake(Vector2 amount)
        {
            base.OnShake(amount);
            foreach (Image tile in tiles)
                tile.Position += amount;
        }

        private IEnumerator Sequence()
        {
            while (true)
            {
                State     = MovementState.Idling;
                triggered = false;
                while (!triggered && (Deactivated || !HasPlayerRider()))
                    yield return null;

                State = MovementState.Moving;
                Audio.Play("event:/game/04_cliffside/arrowblock_activate", Center);
                speed = 0f;
                while (true)
                {
                    speed = Calc.Approach(speed, targetSpeed, Acceleration * Engine.DeltaTime);
                    Vector2 step = direction * speed * Engine.DeltaTime;
                    if (Blocked(Position + step))
                    {
                        // Closes the last gap a pixel at a time, so it breaks flush against what
                        // stopped it.
                        for (int i = 0; i < (int)Math.Ceiling(step.Length()) && !Blocked(Position + direction); i++)
                            Move(direction);
                        break;
                    }
                    Move(step);
                    yield return null;
                }

                State = MovementState.Breaking;
                Audio.Play("event:/game/04_cliffside/arrowblock_break", Center);
                StartShaking();
                yield return BreakShakeTime;
                StopShaking();
                Collidable = false;
                Visible    = false;
                yield return RespawnTime;

                // Reappears at its start once the player is out of the way.
                MoveToNaive(startPosition);
                while (CollideCheck<Player>())
                    yield return null;
                Collidable = true;
                Visible    = true;
                Audio.Play("event:/game/04_cliffside/arrowblock_reappear", Center);
            }
        }

        private void Move(Vector2 amount)
        {
            MoveH(amount.X);
            MoveV(amount.Y);
        }

        private bool Blocked(Vector2 at)
        {
            if (Scene is Level level)
            {
                Rectangle bounds = level.Bounds;
                if (at.X < bounds.Left || at.Y < bounds.Top || at.X + Width > bounds.Right || at.Y + Height > bounds.Bottom)
                    return true;
            }
            return CollideCheck<Solid>(at) || CollideCheck<InvisibleMoveBlockBarrier>(at);
        }
    }
}

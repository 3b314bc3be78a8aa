// Stand-in for Monocle's colliders (Collider, Hitbox, Circle, ColliderList, Grid) and the Collide helpers.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    public abstract class Collider {
        public Entity Entity { get; private set; }
        public Vector2 Position;

        internal virtual void Added(Entity entity) => Entity = entity;
        internal virtual void Removed() => Entity = null;

        public abstract float Width { get; set; }
        public abstract float Height { get; set; }
        public abstract float Left { get; set; }
        public abstract float Top { get; set; }
        public abstract float Right { get; set; }
        public abstract float Bottom { get; set; }
        public abstract bool Collide(Rectangle rect);
        public abstract bool Collide(Hitbox hitbox);
        public abstract bool Collide(Grid grid);
        public abstract bool Collide(Circle circle);
        public abstract bool Collide(ColliderList list);

        public bool Collide(Collider collider) {
            switch (collider) {
                case Hitbox h: return Collide(h);
                case Grid g: return Collide(g);
                case Circle c: return Collide(c);
                case ColliderList l: return Collide(l);
                case null: return false;
                default: throw new Exception("Collisions against the collider type are not implemented!");
            }
        }

        public float CenterX { get => Left + Width / 2f; set => Left = value - Width / 2f; }
        public float CenterY { get => Top + Height / 2f; set => Top = value - Height / 2f; }

        public Vector2 AbsolutePosition => Entity != null ? Entity.Position + Position : Position;
        public float AbsoluteLeft => Entity != null ? Entity.Position.X + Left : Left;
        public float AbsoluteTop => Entity != null ? Entity.Position.Y + Top : Top;
        public float AbsoluteRight => Entity != null ? Entity.Position.X + Right : Right;
        public float AbsoluteBottom => Entity != null ? Entity.Position.Y + Bottom : Bottom;
    }

    public class Hitbox : Collider {
        private float width, height;

        public Hitbox(float width, float height, float x = 0f, float y = 0f) {
            this.width = width;
            this.height = height;
            Position = new Vector2(x, y);
        }

        public override float Width { get => width; set => width = value; }
        public override float Height { get => height; set => height = value; }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }
        public override float Right { get => Position.X + width; set => Position.X = value - width; }
        public override float Bottom { get => Position.Y + height; set => Position.Y = value - height; }

        public bool Intersects(Hitbox hitbox) =>
            AbsoluteLeft < hitbox.AbsoluteRight && AbsoluteRight > hitbox.AbsoluteLeft &&
            AbsoluteBottom > hitbox.AbsoluteTop && AbsoluteTop < hitbox.AbsoluteBottom;
        public override bool Collide(Rectangle rect) =>
            AbsoluteRight > rect.Left && AbsoluteBottom > rect.Top && AbsoluteLeft < rect.Right && AbsoluteTop < rect.Bottom;
        public override bool Collide(Hitbox hitbox) => Intersects(hitbox);
        public override bool Collide(Grid grid) => grid.Collide(this);
        public override bool Collide(Circle circle) => Monocle.Collide.RectToCircle(AbsoluteLeft, AbsoluteTop, width, height, circle.AbsolutePosition, circle.Radius);
        public override bool Collide(ColliderList list) => list.Collide(this);
    }

    public class Circle : Collider {
        public float Radius;

        public Circle(float radius, float x = 0f, float y = 0f) {
            Radius = radius;
            Position = new Vector2(x, y);
        }

        public override float Width { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Height { get => Radius * 2f; set => Radius = value / 2f; }
        public override float Left { get => Position.X - Radius; set => Position.X = value + Radius; }
        public override float Top { get => Position.Y - Radius; set => Position.Y = value + Radius; }
        public override float Right { get => Position.X + Radius; set => Position.X = value - Radius; }
        public override float Bottom { get => Position.Y + Radius; set => Position.Y = value - Radius; }
        public override bool Collide(Rectangle rect) => Monocle.Collide.RectToCircle(rect, AbsolutePosition, Radius);
        public override bool Collide(Hitbox hitbox) => hitbox.Collide(this);
        public override bool Collide(Grid grid) => grid.Collide(this);
        public override bool Collide(Circle circle) =>
            Vector2.DistanceSquared(AbsolutePosition, circle.AbsolutePosition) < (Radius + circle.Radius) * (Radius + circle.Radius);
        public override bool Collide(ColliderList list) => list.Collide(this);
    }

    /// <summary>
    /// Unlike Monocle's ColliderList, whose bounds come from the colliders it holds and whose bound
    /// setters move them, every bound here throws. The collide checks ask each held collider in
    /// array order and give true at the first hit.
    /// </summary>
    public class ColliderList : Collider {
        public Collider[] colliders;

        public ColliderList(params Collider[] colliders) {
            this.colliders = colliders;
        }

        internal override void Added(Entity entity) {
            base.Added(entity);
            foreach (Collider c in colliders)
                c.Added(entity);
        }

        internal override void Removed() {
            base.Removed();
            foreach (Collider c in colliders)
                c.Removed();
        }

        // Nothing reads or moves the bounds of a list; only its collide checks run.
        public override float Width { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override float Height { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override float Left { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override float Top { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override float Right { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override float Bottom { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public override bool Collide(Rectangle rect) { foreach (Collider c in colliders) if (c.Collide(rect)) return true; return false; }
        public override bool Collide(Hitbox hitbox) { foreach (Collider c in colliders) if (c.Collide(hitbox)) return true; return false; }
        public override bool Collide(Grid grid) { foreach (Collider c in colliders) if (c.Collide(grid)) return true; return false; }
        public override bool Collide(Circle circle) { foreach (Collider c in colliders) if (c.Collide(circle)) return true; return false; }
        public override bool Collide(ColliderList list) { foreach (Collider c in colliders) if (c.Collide(list)) return true; return false; }
    }

    // A grid of solid cells; its position is the top-left corner of cell (0,0).
    public class Grid : Collider {
        public bool[,] Data;
        public float CellWidth { get; private set; }
        public float CellHeight { get; private set; }

        public Grid(int cellsX, int cellsY, float cellWidth, float cellHeight) {
            Data = new bool[cellsX, cellsY];
            CellWidth = cellWidth;
            CellHeight = cellHeight;
        }

        public int CellsX => Data.GetLength(0);
        public int CellsY => Data.GetLength(1);

        /// <summary>
        /// This stub has only a setter. Monocle's Grid also has a getter, which gives false for a
        /// cell outside the grid instead of throwing.
        /// </summary>
        public bool this[int x, int y] {
            set => Data[x, y] = value;
        }

        public override float Width { get => CellWidth * CellsX; set => throw new NotImplementedException(); }
        public override float Height { get => CellHeight * CellsY; set => throw new NotImplementedException(); }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }
        public override float Right { get => Position.X + Width; set => Position.X = value - Width; }
        public override float Bottom { get => Position.Y + Height; set => Position.Y = value - Height; }

        public bool CheckRect(int x, int y, int width, int height) {
            int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
            int x1 = Math.Min(x + width, CellsX), y1 = Math.Min(y + height, CellsY);
            for (int i = x0; i < x1; i++)
                for (int j = y0; j < y1; j++)
                    if (Data[i, j])
                        return true;
            return false;
        }

        public override bool Collide(Rectangle rect) => CollideArea(rect.Left, rect.Top, rect.Right, rect.Bottom);

        // Any solid cell overlapping the open area (left, top)-(right, bottom) in world space.
        public bool CollideArea(float left, float top, float right, float bottom) {
            if (right <= AbsoluteLeft || bottom <= AbsoluteTop || left >= AbsoluteRight || top >= AbsoluteBottom)
                return false;
            int x = (int)Math.Floor((left - AbsoluteLeft) / CellWidth);
            int y = (int)Math.Floor((top - AbsoluteTop) / CellHeight);
            int w = (int)Math.Ceiling((right - AbsoluteLeft) / CellWidth) - x;
            int h = (int)Math.Ceiling((bottom - AbsoluteTop) / CellHeight) - y;
            return CheckRect(x, y, w, h);
        }

        public override bool Collide(Hitbox hitbox) => CollideArea(hitbox.AbsoluteLeft, hitbox.AbsoluteTop, hitbox.AbsoluteRight, hitbox.AbsoluteBottom);

        // Grids never meet other grids here (only the room's solid tiles are one).
        public override bool Collide(Grid grid) => throw new NotImplementedException();

        public override bool Collide(Circle circle) {
            Vector2 c = circle.AbsolutePosition;
            int x0 = (int)Math.Floor((c.X - circle.Radius - AbsoluteLeft) / CellWidth);
            int y0 = (int)Math.Floor((c.Y - circle.Radius - AbsoluteTop) / CellHeight);
            int x1 = (int)Math.Ceiling((c.X + circle.Radius - AbsoluteLeft) / CellWidth);
            int y1 = (int)Math.Ceiling((c.Y + circle.Radius - AbsoluteTop) / CellHeight);
            for (int x = Math.Max(0, x0); x < Math.Min(CellsX, x1); x++)
                for (int y = Math.Max(0, y0); y < Math.Min(CellsY, y1); y++)
                    if (Data[x, y] && Monocle.Collide.RectToCircle(AbsoluteLeft + x * CellWidth, AbsoluteTop + y * CellHeight, CellWidth, CellHeight, c, circle.Radius))
                        return true;
            return false;
        }

        public override bool Collide(ColliderList list) => list.Collide(this);
    }

    public static class Collide {
        public static bool Check(Entity a, Entity b) {
            if (a.Collider == null || b.Collider == null)
                return false;
            return a != b && b.Collidable && a.Collider.Collide(b.Collider);
        }

        public static bool Check(Entity a, Entity b, Vector2 at) {
            Vector2 was = a.Position;
            a.Position = at;
            bool result = Check(a, b);
            a.Position = was;
            return result;
        }

        public static bool Check(Entity a, IEnumerable<Entity> b) {
            foreach (Entity e in b)
                if (Check(a, e))
                    return true;
            return false;
        }

        public static bool Check(Entity a, IEnumerable<Entity> b, Vector2 at) {
            Vector2 was = a.Position;
            a.Position = at;
            bool result = Check(a, b);
            a.Position = was;
            return result;
        }

        public static Entity First(Entity a, IEnumerable<Entity> b) {
            foreach (Entity e in b)
                if (Check(a, e))
                    return e;
            return null;
        }

        public static Entity First(Entity a, IEnumerable<Entity> b, Vector2 at) {
            Vector2 was = a.Position;
            a.Position = at;
            Entity result = First(a, b);
            a.Position = was;
            return result;
        }

        public static List<Entity> All(Entity a, IEnumerable<Entity> b) {
            List<Entity> list = new List<Entity>();
            foreach (Entity e in b)
                if (Check(a, e))
                    list.Add(e);
            return list;
        }

        public static bool RectToCircle(float rX, float rY, float rW, float rH, Vector2 cPosition, float cRadius) {
            float nx = MathHelper.Clamp(cPosition.X, rX, rX + rW);
            float ny = MathHelper.Clamp(cPosition.Y, rY, rY + rH);
            return Vector2.DistanceSquared(cPosition, new Vector2(nx, ny)) < cRadius * cRadius;
        }

        public static bool RectToCircle(Rectangle rect, Vector2 cPosition, float cRadius) =>
            RectToCircle(rect.X, rect.Y, rect.Width, rect.Height, cPosition, cRadius);
    }
}

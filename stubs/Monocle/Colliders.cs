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
        public abstract Collider Clone();

        public abstract bool Collide(Vector2 point);
        public abstract bool Collide(Rectangle rect);
        public abstract bool Collide(Vector2 from, Vector2 to);
        public abstract bool Collide(Hitbox hitbox);
        public abstract bool Collide(Grid grid);
        public abstract bool Collide(Circle circle);
        public abstract bool Collide(ColliderList list);

        public bool Collide(Entity entity) => Collide(entity.Collider);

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

        public virtual void Render(Camera camera, Color color) { }

        public float CenterX { get => Left + Width / 2f; set => Left = value - Width / 2f; }
        public float CenterY { get => Top + Height / 2f; set => Top = value - Height / 2f; }
        public Vector2 Center { get => new Vector2(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }
        public Vector2 TopLeft { get => new Vector2(Left, Top); set { Left = value.X; Top = value.Y; } }
        public Vector2 TopRight { get => new Vector2(Right, Top); set { Right = value.X; Top = value.Y; } }
        public Vector2 BottomLeft { get => new Vector2(Left, Bottom); set { Left = value.X; Bottom = value.Y; } }
        public Vector2 BottomRight { get => new Vector2(Right, Bottom); set { Right = value.X; Bottom = value.Y; } }
        public Vector2 TopCenter => new Vector2(CenterX, Top);
        public Vector2 BottomCenter => new Vector2(CenterX, Bottom);
        public Vector2 CenterLeft => new Vector2(Left, CenterY);
        public Vector2 CenterRight => new Vector2(Right, CenterY);
        public Vector2 Size => new Vector2(Width, Height);
        public Vector2 HalfSize => Size * 0.5f;

        public Vector2 AbsolutePosition => Entity != null ? Entity.Position + Position : Position;
        public float AbsoluteX => Entity != null ? Entity.Position.X + Position.X : Position.X;
        public float AbsoluteY => Entity != null ? Entity.Position.Y + Position.Y : Position.Y;
        public float AbsoluteLeft => Entity != null ? Entity.Position.X + Left : Left;
        public float AbsoluteTop => Entity != null ? Entity.Position.Y + Top : Top;
        public float AbsoluteRight => Entity != null ? Entity.Position.X + Right : Right;
        public float AbsoluteBottom => Entity != null ? Entity.Position.Y + Bottom : Bottom;

        public Rectangle Bounds => new Rectangle((int)AbsoluteLeft, (int)AbsoluteTop, (int)Width, (int)Height);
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
        public override Collider Clone() => new Hitbox(width, height, Position.X, Position.Y);

        public void SetFromRectangle(Rectangle rect) {
            Position = new Vector2(rect.X, rect.Y);
            width = rect.Width;
            height = rect.Height;
        }

        public void Set(float x, float y, float w, float h) {
            Position = new Vector2(x, y);
            width = w;
            height = h;
        }

        public bool Intersects(Hitbox hitbox) =>
            AbsoluteLeft < hitbox.AbsoluteRight && AbsoluteRight > hitbox.AbsoluteLeft &&
            AbsoluteBottom > hitbox.AbsoluteTop && AbsoluteTop < hitbox.AbsoluteBottom;

        public bool Intersects(float x, float y, float w, float h) =>
            AbsoluteRight > x && AbsoluteBottom > y && AbsoluteLeft < x + w && AbsoluteTop < y + h;

        public override bool Collide(Vector2 point) => Monocle.Collide.RectToPoint(AbsoluteLeft, AbsoluteTop, width, height, point);
        public override bool Collide(Rectangle rect) =>
            AbsoluteRight > rect.Left && AbsoluteBottom > rect.Top && AbsoluteLeft < rect.Right && AbsoluteTop < rect.Bottom;
        public override bool Collide(Vector2 from, Vector2 to) => Monocle.Collide.RectToLine(AbsoluteLeft, AbsoluteTop, width, height, from, to);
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
        public override Collider Clone() => new Circle(Radius, Position.X, Position.Y);

        public override bool Collide(Vector2 point) => Monocle.Collide.CircleToPoint(AbsolutePosition, Radius, point);
        public override bool Collide(Rectangle rect) => Monocle.Collide.RectToCircle(rect, AbsolutePosition, Radius);
        public override bool Collide(Vector2 from, Vector2 to) => Monocle.Collide.CircleToLine(AbsolutePosition, Radius, from, to);
        public override bool Collide(Hitbox hitbox) => hitbox.Collide(this);
        public override bool Collide(Grid grid) => grid.Collide(this);
        public override bool Collide(Circle circle) =>
            Vector2.DistanceSquared(AbsolutePosition, circle.AbsolutePosition) < (Radius + circle.Radius) * (Radius + circle.Radius);
        public override bool Collide(ColliderList list) => list.Collide(this);
    }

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

        public void Add(params Collider[] toAdd) {
            List<Collider> list = new List<Collider>(colliders);
            foreach (Collider c in toAdd) {
                list.Add(c);
                if (Entity != null)
                    c.Added(Entity);
            }
            colliders = list.ToArray();
        }

        public void Remove(params Collider[] toRemove) {
            List<Collider> list = new List<Collider>(colliders);
            foreach (Collider c in toRemove)
                if (list.Remove(c))
                    c.Removed();
            colliders = list.ToArray();
        }

        public override float Width { get => Right - Left; set => throw new NotImplementedException(); }
        public override float Height { get => Bottom - Top; set => throw new NotImplementedException(); }

        public override float Left {
            get {
                float v = colliders.Length == 0 ? 0f : colliders[0].Left;
                foreach (Collider c in colliders) v = Math.Min(v, c.Left);
                return v;
            }
            set { float d = value - Left; foreach (Collider c in colliders) c.Position.X += d; }
        }

        public override float Right {
            get {
                float v = colliders.Length == 0 ? 0f : colliders[0].Right;
                foreach (Collider c in colliders) v = Math.Max(v, c.Right);
                return v;
            }
            set { float d = value - Right; foreach (Collider c in colliders) c.Position.X += d; }
        }

        public override float Top {
            get {
                float v = colliders.Length == 0 ? 0f : colliders[0].Top;
                foreach (Collider c in colliders) v = Math.Min(v, c.Top);
                return v;
            }
            set { float d = value - Top; foreach (Collider c in colliders) c.Position.Y += d; }
        }

        public override float Bottom {
            get {
                float v = colliders.Length == 0 ? 0f : colliders[0].Bottom;
                foreach (Collider c in colliders) v = Math.Max(v, c.Bottom);
                return v;
            }
            set { float d = value - Bottom; foreach (Collider c in colliders) c.Position.Y += d; }
        }

        public override Collider Clone() {
            Collider[] copy = new Collider[colliders.Length];
            for (int i = 0; i < colliders.Length; i++)
                copy[i] = colliders[i].Clone();
            return new ColliderList(copy);
        }

        public override bool Collide(Vector2 point) { foreach (Collider c in colliders) if (c.Collide(point)) return true; return false; }
        public override bool Collide(Rectangle rect) { foreach (Collider c in colliders) if (c.Collide(rect)) return true; return false; }
        public override bool Collide(Vector2 from, Vector2 to) { foreach (Collider c in colliders) if (c.Collide(from, to)) return true; return false; }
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

        public Grid(float cellWidth, float cellHeight, bool[,] data) {
            Data = data;
            CellWidth = cellWidth;
            CellHeight = cellHeight;
        }

        public int CellsX => Data.GetLength(0);
        public int CellsY => Data.GetLength(1);

        public bool this[int x, int y] {
            get => x >= 0 && y >= 0 && x < CellsX && y < CellsY && Data[x, y];
            set => Data[x, y] = value;
        }

        public void Clear(bool value = false) {
            for (int x = 0; x < CellsX; x++)
                for (int y = 0; y < CellsY; y++)
                    Data[x, y] = value;
        }

        public void SetRect(int x, int y, int width, int height, bool value = true) {
            for (int i = Math.Max(0, x); i < Math.Min(CellsX, x + width); i++)
                for (int j = Math.Max(0, y); j < Math.Min(CellsY, y + height); j++)
                    Data[i, j] = value;
        }

        public override float Width { get => CellWidth * CellsX; set => throw new NotImplementedException(); }
        public override float Height { get => CellHeight * CellsY; set => throw new NotImplementedException(); }
        public override float Left { get => Position.X; set => Position.X = value; }
        public override float Top { get => Position.Y; set => Position.Y = value; }
        public override float Right { get => Position.X + Width; set => Position.X = value - Width; }
        public override float Bottom { get => Position.Y + Height; set => Position.Y = value - Height; }
        public override Collider Clone() => new Grid(CellWidth, CellHeight, (bool[,])Data.Clone()) { Position = Position };

        public bool CheckRect(int x, int y, int width, int height) {
            int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
            int x1 = Math.Min(x + width, CellsX), y1 = Math.Min(y + height, CellsY);
            for (int i = x0; i < x1; i++)
                for (int j = y0; j < y1; j++)
                    if (Data[i, j])
                        return true;
            return false;
        }

        public override bool Collide(Vector2 point) {
            if (point.X < AbsoluteLeft || point.Y < AbsoluteTop || point.X >= AbsoluteRight || point.Y >= AbsoluteBottom)
                return false;
            return this[(int)((point.X - AbsoluteLeft) / CellWidth), (int)((point.Y - AbsoluteTop) / CellHeight)];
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

        public override bool Collide(Vector2 from, Vector2 to) {
            float length = Vector2.Distance(from, to);
            int steps = Math.Max(1, (int)Math.Ceiling(length / (Math.Min(CellWidth, CellHeight) / 2f)));
            for (int i = 0; i <= steps; i++)
                if (Collide(Vector2.Lerp(from, to, i / (float)steps)))
                    return true;
            return false;
        }

        public override bool Collide(Hitbox hitbox) => CollideArea(hitbox.AbsoluteLeft, hitbox.AbsoluteTop, hitbox.AbsoluteRight, hitbox.AbsoluteBottom);

        public override bool Collide(Grid grid) {
            for (int x = 0; x < CellsX; x++)
                for (int y = 0; y < CellsY; y++)
                    if (Data[x, y] && grid.CollideArea(AbsoluteLeft + x * CellWidth, AbsoluteTop + y * CellHeight, AbsoluteLeft + (x + 1) * CellWidth, AbsoluteTop + (y + 1) * CellHeight))
                        return true;
            return false;
        }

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

        public static bool CheckPoint(Entity a, Vector2 point) => a.Collider != null && a.Collider.Collide(point);
        public static bool CheckRect(Entity a, Rectangle rect) => a.Collider != null && a.Collider.Collide(rect);
        public static bool CheckLine(Entity a, Vector2 from, Vector2 to) => a.Collider != null && a.Collider.Collide(from, to);

        public static bool RectToPoint(float rX, float rY, float rW, float rH, Vector2 point) =>
            point.X >= rX && point.Y >= rY && point.X < rX + rW && point.Y < rY + rH;

        public static bool RectToPoint(Rectangle rect, Vector2 point) => RectToPoint(rect.X, rect.Y, rect.Width, rect.Height, point);

        public static bool CircleToPoint(Vector2 cPosition, float cRadius, Vector2 point) =>
            Vector2.DistanceSquared(cPosition, point) < cRadius * cRadius;

        public static bool RectToCircle(float rX, float rY, float rW, float rH, Vector2 cPosition, float cRadius) {
            float nx = MathHelper.Clamp(cPosition.X, rX, rX + rW);
            float ny = MathHelper.Clamp(cPosition.Y, rY, rY + rH);
            return Vector2.DistanceSquared(cPosition, new Vector2(nx, ny)) < cRadius * cRadius;
        }

        public static bool RectToCircle(Rectangle rect, Vector2 cPosition, float cRadius) =>
            RectToCircle(rect.X, rect.Y, rect.Width, rect.Height, cPosition, cRadius);

        public static bool CircleToRect(Vector2 cPosition, float cRadius, Rectangle rect) => RectToCircle(rect, cPosition, cRadius);

        public static Vector2 ClosestPointOnLine(Vector2 lineA, Vector2 lineB, Vector2 closestTo) {
            Vector2 v = lineB - lineA;
            float lengthSq = v.LengthSquared();
            if (lengthSq == 0f)
                return lineA;
            float t = MathHelper.Clamp(Vector2.Dot(closestTo - lineA, v) / lengthSq, 0f, 1f);
            return lineA + v * t;
        }

        public static bool CircleToLine(Vector2 cPosition, float cRadius, Vector2 lineFrom, Vector2 lineTo) =>
            Vector2.DistanceSquared(cPosition, ClosestPointOnLine(lineFrom, lineTo, cPosition)) < cRadius * cRadius;

        public static bool LineCheck(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2) {
            Vector2 b = a2 - a1, d = b2 - b1;
            float cross = b.X * d.Y - b.Y * d.X;
            if (cross == 0f)
                return false;
            Vector2 c = b1 - a1;
            float t = (c.X * d.Y - c.Y * d.X) / cross;
            float u = (c.X * b.Y - c.Y * b.X) / cross;
            return t >= 0f && t <= 1f && u >= 0f && u <= 1f;
        }

        public static bool RectToLine(float rX, float rY, float rW, float rH, Vector2 from, Vector2 to) {
            if (RectToPoint(rX, rY, rW, rH, from) || RectToPoint(rX, rY, rW, rH, to))
                return true;
            Vector2 tl = new Vector2(rX, rY), tr = new Vector2(rX + rW, rY);
            Vector2 bl = new Vector2(rX, rY + rH), br = new Vector2(rX + rW, rY + rH);
            return LineCheck(from, to, tl, tr) || LineCheck(from, to, tr, br) || LineCheck(from, to, br, bl) || LineCheck(from, to, bl, tl);
        }

        public static bool RectToLine(Rectangle rect, Vector2 from, Vector2 to) => RectToLine(rect.X, rect.Y, rect.Width, rect.Height, from, to);
    }
}

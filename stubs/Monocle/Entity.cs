// Stand-in for Monocle's Entity: position, collider, components, tags, depth, scene membership and collide checks.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    public class Entity {
        public Vector2 Position;
        public bool Active = true;
        public bool Visible = true;
        public bool Collidable = true;
        public Scene Scene { get; private set; }
        public ComponentList Components { get; private set; }
        internal long order;
        private int depth;
        private int tag;
        private Collider collider;

        public Entity(Vector2 position) {
            Position = position;
            Components = new ComponentList(this);
        }

        public Entity() : this(Vector2.Zero) { }

        public virtual void SceneBegin(Scene scene) { }

        public virtual void SceneEnd(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.SceneEnd(scene);
        }

        public virtual void Awake(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.EntityAwake();
        }

        public virtual void Added(Scene scene) {
            Scene = scene;
            foreach (Component component in Components.ToArray())
                component.EntityAdded(scene);
            scene.SetActualDepth(this);
        }

        public virtual void Removed(Scene scene) {
            foreach (Component component in Components.ToArray())
                component.EntityRemoved(scene);
            Scene = null;
        }

        public virtual void Update() => Components.Update();
        public virtual void Render() => Components.Render();

        public void RemoveSelf() => Scene?.Entities.Remove(this);

        public T SceneAs<T>() where T : Scene => Scene as T;

        public int Depth {
            get => depth;
            set {
                if (depth != value) {
                    depth = value;
                    Scene?.SetActualDepth(this);
                }
            }
        }

        // Tags

        public int Tag {
            get => tag;
            // The setter only stores the bits here; in Monocle, setting Tag on an entity that is
            // in a scene also moves it between the scene's per-tag lists, which this stub's Scene
            // does not have.
            set => tag = value;
        }
        public void AddTag(int tag) => Tag = this.tag | tag;
        public void RemoveTag(int tag) => Tag = this.tag & ~tag;

        // Components

        public void Add(Component component) => Components.Add(component);
        public void Remove(Component component) => Components.Remove(component);
        public T Get<T>() where T : Component => Components.Get<T>();

        // Collider and position helpers

        public Collider Collider {
            get => collider;
            set {
                if (value == collider)
                    return;
                collider?.Removed();
                collider = value;
                collider?.Added(this);
            }
        }

        public float X { get => Position.X; set => Position.X = value; }
        public float Y { get => Position.Y; set => Position.Y = value; }
        public float Width => collider?.Width ?? 0f;
        public float Height => collider?.Height ?? 0f;

        public float Left {
            get => collider == null ? X : Position.X + collider.Left;
            set => X = collider == null ? value : value - collider.Left;
        }

        public float Right {
            get => collider == null ? X : Position.X + collider.Right;
            set => X = collider == null ? value : value - collider.Right;
        }

        public float Top {
            get => collider == null ? Y : Position.Y + collider.Top;
            set => Y = collider == null ? value : value - collider.Top;
        }

        public float Bottom {
            get => collider == null ? Y : Position.Y + collider.Bottom;
            set => Y = collider == null ? value : value - collider.Bottom;
        }

        public float CenterX {
            get => collider == null ? X : Position.X + collider.CenterX;
            set => X = collider == null ? value : value - collider.CenterX;
        }

        public float CenterY {
            get => collider == null ? Y : Position.Y + collider.CenterY;
            set => Y = collider == null ? value : value - collider.CenterY;
        }

        public Vector2 Center { get => new Vector2(CenterX, CenterY); set { CenterX = value.X; CenterY = value.Y; } }
        public Vector2 TopLeft { get => new Vector2(Left, Top); set { Left = value.X; Top = value.Y; } }
        public Vector2 BottomLeft { get => new Vector2(Left, Bottom); set { Left = value.X; Bottom = value.Y; } }
        public Vector2 BottomRight { get => new Vector2(Right, Bottom); set { Right = value.X; Bottom = value.Y; } }
        public Vector2 BottomCenter { get => new Vector2(CenterX, Bottom); set { CenterX = value.X; Bottom = value.Y; } }
        public Vector2 CenterLeft { get => new Vector2(Left, CenterY); set { Left = value.X; CenterY = value.Y; } }
        public Vector2 CenterRight { get => new Vector2(Right, CenterY); set { Right = value.X; CenterY = value.Y; } }

        // Collide checks: this entity's collider against others (the other must be Collidable).

        private List<Entity> Tracked<T>() where T : Entity => Scene.Tracker.GetEntities<T>();

        public bool CollideCheck(Entity other) => Collide.Check(this, other);

        public bool CollideCheck(Entity other, Vector2 at) => Collide.Check(this, other, at);

        public bool CollideCheck<T>() where T : Entity => Collide.Check(this, Tracked<T>());

        public bool CollideCheck<T>(Vector2 at) where T : Entity => Collide.Check(this, Tracked<T>(), at);

        public T CollideFirst<T>() where T : Entity => Collide.First(this, Tracked<T>()) as T;

        public T CollideFirst<T>(Vector2 at) where T : Entity => Collide.First(this, Tracked<T>(), at) as T;

        public List<Entity> CollideAll<T>() where T : Entity => Collide.All(this, Tracked<T>());

        public List<Entity> CollideAll<T>(Vector2 at) where T : Entity {
            Vector2 was = Position;
            Position = at;
            List<Entity> list = CollideAll<T>();
            Position = was;
            return list;
        }
        public bool CollideRect(Rectangle rect) => collider != null && collider.Collide(rect);
    }
}

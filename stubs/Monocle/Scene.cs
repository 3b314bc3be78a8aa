// Stand-in for Monocle's Scene, EntityList, RendererList, Renderer and BitTag: entities and renderers join and leave at frame boundaries.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Monocle {
    public class Scene : IEnumerable<Entity> {
        public bool Paused;
        public float TimeActive;
        public EntityList Entities { get; private set; }
        public Tracker Tracker { get; private set; }
        public RendererList RendererList { get; private set; }
        public event Action OnEndOfFrame;

        public Scene() {
            Tracker = new Tracker();
            Entities = new EntityList(this);
            RendererList = new RendererList(this);
        }

        public virtual void Begin() {
            foreach (Entity entity in Entities.ToArray())
                entity.SceneBegin(this);
        }

        public virtual void End() {
            foreach (Entity entity in Entities.ToArray())
                entity.SceneEnd(this);
        }

        public virtual void BeforeUpdate() {
            if (!Paused)
                TimeActive += Engine.DeltaTime;
            // Monocle also updates the scene's tag lists here; this stub has none, and keeps no
            // RawTimeActive.
            Entities.UpdateLists();
            RendererList.UpdateLists();
        }

        public virtual void Update() {
            if (!Paused) {
                Entities.Update();
                RendererList.Update();
            }
        }

        public virtual void AfterUpdate() {
            if (OnEndOfFrame != null) {
                // The event is cleared before the call, so handlers subscribed during it run next
                // frame; Monocle clears it after the call, which drops them.
                Action action = OnEndOfFrame;
                OnEndOfFrame = null;
                action();
            }
        }
        public virtual void Render() => RendererList.Render();

        public bool OnInterval(float interval) {
            return (int)((TimeActive - Engine.DeltaTime) / interval) < (int)(TimeActive / interval);
        }

        public void Add(Entity entity) => Entities.Add(entity);
        public void Remove(Entity entity) => Entities.Remove(entity);
        public void Add(Renderer renderer) => RendererList.Add(renderer);
        public void Remove(Renderer renderer) => RendererList.Remove(renderer);

        /// <summary>
        /// Only marks the list for re-sorting; Monocle also assigns an actual depth that orders
        /// entities of equal depth, whereas here ties keep the order entities were added.
        /// </summary>
        internal void SetActualDepth(Entity entity) => Entities.MarkUnsorted();

        public IEnumerator<Entity> GetEnumerator() => Entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class EntityList : IEnumerable<Entity> {
        public Scene Scene { get; private set; }
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Entity> toAdd = new List<Entity>();
        private readonly List<Entity> toAwake = new List<Entity>();
        private readonly List<Entity> toRemove = new List<Entity>();
        private readonly HashSet<Entity> current = new HashSet<Entity>();
        private readonly HashSet<Entity> adding = new HashSet<Entity>();
        private readonly HashSet<Entity> removing = new HashSet<Entity>();
        private bool unsorted;
        private long nextOrder;

        internal EntityList(Scene scene) {
            Scene = scene;
        }

        internal void MarkUnsorted() => unsorted = true;

        public void Add(Entity entity) {
            if (entity != null && !adding.Contains(entity) && !current.Contains(entity)) {
                adding.Add(entity);
                toAdd.Add(entity);
            }
        }

        public void Remove(Entity entity) {
            if (entity != null && !removing.Contains(entity) && current.Contains(entity)) {
                removing.Add(entity);
                toRemove.Add(entity);
            }
        }

        public void UpdateLists() {
            if (toAdd.Count > 0) {
                for (int i = 0; i < toAdd.Count; i++) {
                    Entity entity = toAdd[i];
                    if (current.Contains(entity))
                        continue;
                    current.Add(entity);
                    entities.Add(entity);
                    entity.order = nextOrder++;
                    // Logging through Celeste.Trace is extra to Monocle: each entity whose type is
                    // not from this stub's assembly is logged with its rounded position when
                    // added, and by name when removed.
                    if (entity.GetType().Assembly != typeof(Entity).Assembly)
                        global::Celeste.Trace.Log("+ " + entity.GetType().Name + " (" + Num(entity.X) + "," + Num(entity.Y) + ")");
                    Scene.Tracker.EntityAdded(entity);
                    entity.Added(Scene);
                }
                unsorted = true;
            }

            if (toRemove.Count > 0) {
                for (int i = 0; i < toRemove.Count; i++) {
                    Entity entity = toRemove[i];
                    if (!current.Contains(entity))
                        continue;
                    current.Remove(entity);
                    entities.Remove(entity);
                    if (entity.GetType().Assembly != typeof(Entity).Assembly)
                        global::Celeste.Trace.Log("- " + entity.GetType().Name);
                    entity.Removed(Scene);
                    Scene.Tracker.EntityRemoved(entity);
                    Engine.Pooler.EntityRemoved(entity);
                }
                toRemove.Clear();
                removing.Clear();
            }

            if (unsorted) {
                unsorted = false;
                entities.Sort(CompareDepth);
            }

            if (toAdd.Count > 0) {
                toAwake.AddRange(toAdd);
                toAdd.Clear();
                adding.Clear();
                Entity[] awake = toAwake.ToArray();
                toAwake.Clear();
                foreach (Entity entity in awake)
                    if (entity.Scene == Scene)
                        entity.Awake(Scene);
            }
        }

        private static string Num(float value) => ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);

        private static int CompareDepth(Entity a, Entity b) {
            if (a.Depth != b.Depth)
                return b.Depth.CompareTo(a.Depth);
            return a.order.CompareTo(b.order);
        }

        public void Update() {
            foreach (Entity entity in entities.ToArray())
                if (entity.Active && entity.Scene == Scene)
                    entity.Update();
        }

        public T FindFirst<T>() where T : Entity {
            foreach (Entity entity in entities)
                if (entity is T t)
                    return t;
            return null;
        }

        public List<T> FindAll<T>() where T : Entity {
            List<T> list = new List<T>();
            foreach (Entity entity in entities)
                if (entity is T t)
                    list.Add(t);
            return list;
        }
        public Entity[] ToArray() => entities.ToArray();
        public IEnumerator<Entity> GetEnumerator() => entities.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Renderer {
        public bool Visible = true;
        public virtual void Update(Scene scene) { }
        public virtual void Render(Scene scene) { }
    }

    public class RendererList {
        public List<Renderer> Renderers = new List<Renderer>();
        private readonly List<Renderer> adding = new List<Renderer>();
        private readonly List<Renderer> removing = new List<Renderer>();
        private readonly Scene scene;

        internal RendererList(Scene scene) {
            this.scene = scene;
        }

        public void Add(Renderer renderer) => adding.Add(renderer);
        public void Remove(Renderer renderer) => removing.Add(renderer);

        public void UpdateLists() {
            if (adding.Count > 0) {
                foreach (Renderer renderer in adding.ToArray())
                    if (!Renderers.Contains(renderer))
                        Renderers.Add(renderer);
                adding.Clear();
            }
            if (removing.Count > 0) {
                foreach (Renderer renderer in removing.ToArray())
                    Renderers.Remove(renderer);
                removing.Clear();
            }
        }

        public void Update() {
            foreach (Renderer renderer in Renderers.ToArray())
                renderer.Update(scene);
        }

        public void Render() {
            foreach (Renderer renderer in Renderers.ToArray())
                if (renderer.Visible)
                    renderer.Render(scene);
        }
    }

    public class BitTag {
        internal static int TotalTags;
        private static readonly Dictionary<string, BitTag> byName = new Dictionary<string, BitTag>(StringComparer.OrdinalIgnoreCase);

        public int ID;
        public int Value;

        public BitTag(string name) {
            // Monocle's BitTag also keeps its name and can be looked up by it; here the name
            // serves only to reject duplicates.
            if (TotalTags >= 32)
                throw new Exception("Maximum tag limit of 32 exceeded!");
            if (byName.ContainsKey(name))
                throw new Exception("Two tags defined with the same name: '" + name + "'!");
            ID = TotalTags++;
            Value = 1 << ID;
            byName[name] = this;
        }

        public static implicit operator int(BitTag tag) => tag.Value;
    }
}

// Stand-in for Monocle's Component and ComponentList: parts of an entity, added and removed at once or after the entity's update.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Monocle {
    public class Component {
        public Entity Entity { get; private set; }
        public bool Active;
        public bool Visible;

        public Component(bool active, bool visible) {
            Active = active;
            Visible = visible;
        }

        public Scene Scene => Entity?.Scene;

        public virtual void Added(Entity entity) {
            Entity = entity;
            Scene?.Tracker.ComponentAdded(this);
        }

        public virtual void Removed(Entity entity) {
            Scene?.Tracker.ComponentRemoved(this);
            Entity = null;
        }

        public virtual void EntityAdded(Scene scene) => scene.Tracker.ComponentAdded(this);
        public virtual void EntityRemoved(Scene scene) => scene.Tracker.ComponentRemoved(this);
        public virtual void SceneEnd(Scene scene) { }
        public virtual void EntityAwake() { }
        public virtual void Update() { }
        public virtual void Render() { }

        public void RemoveSelf() => Entity?.Remove(this);
    }

    public class ComponentList : IEnumerable<Component> {
        public enum LockModes { Open, Locked, Error }

        public Entity Entity { get; private set; }
        private readonly List<Component> components = new List<Component>();
        private readonly List<Component> toAdd = new List<Component>();
        private readonly List<Component> toRemove = new List<Component>();
        private LockModes lockMode;

        internal ComponentList(Entity entity) {
            Entity = entity;
        }

        public LockModes LockMode {
            get => lockMode;
            set {
                lockMode = value;
                if (value == LockModes.Open) {
                    while (toAdd.Count > 0 || toRemove.Count > 0) {
                        Component[] adds = toAdd.ToArray();
                        toAdd.Clear();
                        foreach (Component c in adds)
                            if (!components.Contains(c)) {
                                components.Add(c);
                                c.Added(Entity);
                            }
                        Component[] removes = toRemove.ToArray();
                        toRemove.Clear();
                        foreach (Component c in removes)
                            if (components.Remove(c))
                                c.Removed(Entity);
                    }
                }
            }
        }

        public void Add(Component component) {
            switch (lockMode) {
                case LockModes.Open:
                    if (!components.Contains(component)) {
                        components.Add(component);
                        component.Added(Entity);
                    }
                    break;
                case LockModes.Locked:
                    if (!components.Contains(component) && !toAdd.Contains(component))
                        toAdd.Add(component);
                    break;
                default:
                    throw new Exception("Cannot add or remove Entities at this time!");
            }
        }

        public void Remove(Component component) {
            switch (lockMode) {
                case LockModes.Open:
                    if (components.Remove(component))
                        component.Removed(Entity);
                    break;
                case LockModes.Locked:
                    if (components.Contains(component) && !toRemove.Contains(component))
                        toRemove.Add(component);
                    break;
                default:
                    throw new Exception("Cannot add or remove Entities at this time!");
            }
        }

        public void Update() {
            LockMode = LockModes.Locked;
            foreach (Component c in components.ToArray())
                if (c.Active && c.Entity == Entity)
                    c.Update();
            LockMode = LockModes.Open;
        }

        public void Render() {
            LockMode = LockModes.Error;
            foreach (Component c in components.ToArray())
                if (c.Visible)
                    c.Render();
            LockMode = LockModes.Open;
        }
        public Component[] ToArray() => components.ToArray();

        public T Get<T>() where T : Component {
            foreach (Component c in components)
                if (c is T t)
                    return t;
            return null;
        }

        // Goes through the live list, as the engine does: removing what it finds while going through it throws.
        public IEnumerable<T> GetAll<T>() where T : Component {
            foreach (Component c in components)
                if (c is T t)
                    yield return t;
        }

        public IEnumerator<Component> GetEnumerator() => components.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

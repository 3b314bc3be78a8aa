// Stand-in for Monocle's Tracker and [Tracked]: per-scene lists of entities and components of tracked types.
using System;
using System.Collections.Generic;

namespace Monocle {
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class Tracked : Attribute {
        public bool Inherited;

        public Tracked(bool inherited = false) {
            Inherited = inherited;
        }
    }

    // A type is a key when it carries [Tracked] itself; an object is listed under its own type (if a key)
    // and under each base type marked [Tracked(true)].
    public class Tracker {
        public Dictionary<Type, List<Entity>> Entities { get; } = new Dictionary<Type, List<Entity>>();
        public Dictionary<Type, List<Component>> Components { get; } = new Dictionary<Type, List<Component>>();
        private static readonly Dictionary<Type, Type[]> keysOf = new Dictionary<Type, Type[]>();

        public static bool IsTracked(Type type) => type.GetCustomAttributes(typeof(Tracked), false).Length > 0;

        private static Type[] KeysOf(Type type) {
            lock (keysOf) {
                if (keysOf.TryGetValue(type, out Type[] keys))
                    return keys;
                List<Type> list = new List<Type>();
                if (!type.IsAbstract && IsTracked(type))
                    list.Add(type);
                for (Type b = type.BaseType; b != null; b = b.BaseType) {
                    object[] attrs = b.GetCustomAttributes(typeof(Tracked), false);
                    if (attrs.Length > 0 && ((Tracked)attrs[0]).Inherited)
                        list.Add(b);
                }
                return keysOf[type] = list.ToArray();
            }
        }

        private static void Check(Type type, string kind) {
            if (!IsTracked(type))
                throw new Exception("Provided " + kind + " type is not marked with the Tracked attribute: " + type.Name);
        }

        public List<Entity> GetEntities(Type type) {
            Check(type, "Entity");
            // Lists here are made on first request, while Monocle's own Tracker already holds a
            // list for every tracked type once it is built.
            if (!Entities.TryGetValue(type, out List<Entity> list))
                Entities[type] = list = new List<Entity>();
            return list;
        }

        public List<Component> GetComponents(Type type) {
            Check(type, "Component");
            if (!Components.TryGetValue(type, out List<Component> list))
                Components[type] = list = new List<Component>();
            return list;
        }

        public List<Entity> GetEntities<T>() where T : Entity => GetEntities(typeof(T));
        public List<Component> GetComponents<T>() where T : Component => GetComponents(typeof(T));

        public T GetEntity<T>() where T : Entity {
            List<Entity> list = GetEntities<T>();
            return list.Count == 0 ? null : (T)list[0];
        }

        internal void EntityAdded(Entity entity) {
            foreach (Type key in KeysOf(entity.GetType())) {
                if (!Entities.TryGetValue(key, out List<Entity> list))
                    Entities[key] = list = new List<Entity>();
                if (!list.Contains(entity))
                    list.Add(entity);
            }
        }

        internal void EntityRemoved(Entity entity) {
            foreach (Type key in KeysOf(entity.GetType()))
                if (Entities.TryGetValue(key, out List<Entity> list))
                    list.Remove(entity);
        }

        internal void ComponentAdded(Component component) {
            foreach (Type key in KeysOf(component.GetType())) {
                if (!Components.TryGetValue(key, out List<Component> list))
                    Components[key] = list = new List<Component>();
                if (!list.Contains(component))
                    list.Add(component);
            }
        }

        internal void ComponentRemoved(Component component) {
            foreach (Type key in KeysOf(component.GetType()))
                if (Components.TryGetValue(key, out List<Component> list))
                    list.Remove(component);
        }
    }
}

// Stand-in for Monocle's Engine: the current scene, frame timing, freeze frames and one call that steps one frame; also the entity Pooler.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    public class Engine {
        public static int Width = 320, Height = 180;
        public static Matrix ScreenMatrix = Matrix.Identity;
        public static Pooler Pooler = new Pooler();
        public static float RawDeltaTime { get; private set; } = 1f / 60f;
        public static float TimeRate = 1f;
        public static float FreezeTimer;
        public static ulong FrameCounter;
        public static float DeltaTime => RawDeltaTime * TimeRate;

        private static Scene scene, nextScene;

        public static Scene Scene {
            get => scene;
            set => nextScene = value;
        }

        public static event Action<Scene, Scene> OnSceneTransition;

        // One frame: input, then the scene's update (unless frozen), then a pending scene switch.
        public static void Step() {
            FrameCounter++;
            MInput.Update();
            if (FreezeTimer > 0f)
                FreezeTimer = Math.Max(FreezeTimer - RawDeltaTime, 0f);
            else if (scene != null) {
                scene.BeforeUpdate();
                scene.Update();
                scene.AfterUpdate();
            }
            if (scene != nextScene) {
                Scene last = scene;
                scene?.End();
                scene = nextScene;
                OnSceneTransition?.Invoke(last, scene);
                scene?.Begin();
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class Pooled : Attribute { }

    // Entities of a [Pooled] type are kept when removed from a scene and handed out again by Create.
    public class Pooler {
        private readonly Dictionary<Type, Queue<Entity>> pools = new Dictionary<Type, Queue<Entity>>();

        private static bool IsPooled(Type type) => type.GetCustomAttributes(typeof(Pooled), false).Length > 0;

        public T Create<T>() where T : Entity, new() {
            if (pools.TryGetValue(typeof(T), out Queue<Entity> queue) && queue.Count > 0)
                return (T)queue.Dequeue();
            return new T();
        }

        public void EntityRemoved(Entity entity) {
            Type type = entity.GetType();
            if (!IsPooled(type))
                return;
            if (!pools.TryGetValue(type, out Queue<Entity> queue))
                pools[type] = queue = new Queue<Entity>();
            queue.Enqueue(entity);
        }
    }
}

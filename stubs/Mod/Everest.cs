// Stand-in for Everest (Celeste.Mod): the mod loader (everest.yaml, DLL, EverestModule), the [CustomEntity] registry and Logger.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod {
    /// <summary>
    /// Three levels only; Everest's LogLevel also has Verbose and Debug below Info.
    /// </summary>
    public enum LogLevel { Info, Warn, Error }

    // Warnings and errors are printed (unless the trace is silenced); nothing keeps or reads the lower levels.
    public static class Logger {
        public static void Log(LogLevel level, string tag, string message) {
            if (level >= LogLevel.Warn && Trace.Echo)
                Console.WriteLine("[" + level + "] [" + tag + "] " + message);
        }
    }

    public class EverestModuleMetadata {
        public string Name, Version, DLL;
    }

    public class EverestModuleSettings { }
    public class EverestModuleSession { }

    public abstract class EverestModule {
        public virtual Type SettingsType => null;
        public virtual Type SessionType => null;
        public EverestModuleSession _Session;

        public abstract void Load();
        public abstract void Unload();
        public virtual void Initialize() { }
        public virtual void LoadContent(bool firstLoad) { }
        public virtual void OnInputInitialize() { }
    }

    public static class Everest {
        public delegate Entity EntityLoader(Level level, LevelData levelData, Vector2 offset, EntityData entityData, EntityID id);

        public static string ModRoot;
        public static readonly List<EverestModule> Modules = new List<EverestModule>();
        public static readonly Dictionary<string, EntityLoader> EntityLoaders = new Dictionary<string, EntityLoader>();

        // Loads the mod in modRoot as Everest does: everest.yaml -> its DLL -> the EverestModule subclass.
        public static EverestModule LoadMod(string modRoot) {
            ModRoot = Path.GetFullPath(modRoot);
            EverestModuleMetadata meta = ReadYaml(Path.Combine(ModRoot, "everest.yaml"));
            Celeste.Initialize();
            GFX.Load();
            Assembly asm = LoadAssembly(meta);
            Type[] types;
            try {
                types = asm.GetTypes();
            } catch (ReflectionTypeLoadException e) {
                types = e.Types.Where(t => t != null).ToArray();
            }
            Type moduleType = types.FirstOrDefault(t => typeof(EverestModule).IsAssignableFrom(t) && !t.IsAbstract)
                ?? throw new Exception("Everest: no EverestModule in " + asm.GetName().Name);
            EverestModule module = (EverestModule)Activator.CreateInstance(moduleType);
            NewSession(module);
            foreach (Type t in types)
                RegisterCustomEntities(t);
            Modules.Add(module);
            module.Load();
            module.Initialize();
            module.LoadContent(true);
            module.OnInputInitialize();
            return module;
        }

        public static void UnloadMods() {
            foreach (EverestModule m in Modules)
                m.Unload();
            Modules.Clear();
            EntityLoaders.Clear();
        }

        public static void NewSession(EverestModule module) {
            if (module.SessionType != null)
                module._Session = (EverestModuleSession)Activator.CreateInstance(module.SessionType);
        }

        public static EverestModuleMetadata ReadYaml(string path) {
            EverestModuleMetadata meta = new EverestModuleMetadata();
            // Only flat "Key: Value" lines are read, not full YAML as Everest parses it with a
            // YAML library. A leading list dash is dropped and surrounding quotes are trimmed.
            foreach (string raw in File.ReadAllLines(path)) {
                string line = raw.Trim();
                if (line.StartsWith("- "))
                    line = line.Substring(2).Trim();
                int colon = line.IndexOf(':');
                if (line.StartsWith("#") || colon < 0)
                    continue;
                string key = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim().Trim('"', '\'');
                // The first Name is the mod's; later ones belong to its dependencies.
                if (key == "Name" && meta.Name == null)
                    meta.Name = value;
                else if (key == "Version" && meta.Version == null)
                    meta.Version = value;
                else if (key == "DLL" && meta.DLL == null)
                    meta.DLL = value;
            }
            if (meta.DLL == null)
                throw new Exception("Everest: " + path + " names no DLL");
            return meta;
        }

        // The mod's assembly: the one already loaded or referenced by the host program under the DLL's name,
        // otherwise the DLL file itself, relative to the mod root.
        private static Assembly LoadAssembly(EverestModuleMetadata meta) {
            string name = Path.GetFileNameWithoutExtension(meta.DLL);
            Assembly asm = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (asm != null)
                return asm;
            try {
                return Assembly.Load(new AssemblyName(name));
            } catch (FileNotFoundException) {
                return Assembly.LoadFrom(Path.Combine(ModRoot, meta.DLL));
            }
        }

        private static void RegisterCustomEntities(Type type) {
            // Each ID is registered whole. Everest also accepts "ID = MethodName" to build the
            // entity with a static method; this loader does not split on the '='.
            foreach (CustomEntityAttribute attr in type.GetCustomAttributes<CustomEntityAttribute>(false)) {
                EntityLoader loader = CtorLoader(type);
                if (loader != null)
                    foreach (string id in attr.IDs)
                        EntityLoaders[id] = loader;
            }
        }

        private static EntityLoader CtorLoader(Type type) {
            ConstructorInfo c3 = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
            if (c3 != null)
                return (level, levelData, offset, data, id) => (Entity)Invoke(() => c3.Invoke(new object[] { data, offset, id }));
            ConstructorInfo c2 = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
            if (c2 != null)
                return (level, levelData, offset, data, id) => (Entity)Invoke(() => c2.Invoke(new object[] { data, offset }));
            ConstructorInfo c0 = type.GetConstructor(Type.EmptyTypes);
            if (c0 != null)
                return (level, levelData, offset, data, id) => {
                    Entity e = (Entity)Invoke(() => c0.Invoke(null));
                    e.Position = data.Position + offset;
                    return e;
                };
            return null;
        }

        private static object Invoke(Func<object> call) {
            try {
                return call();
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                return null;
            }
        }

        // Builds a mod entity from its [CustomEntity] id; null when no mod registered the name.
        public static Entity CreateEntity(Level level, LevelData levelData, Vector2 offset, EntityData data, EntityID id) {
            return EntityLoaders.TryGetValue(data.Name, out EntityLoader loader) ? loader(level, levelData, offset, data, id) : null;
        }
    }
}

namespace Celeste.Mod.Entities {
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class CustomEntityAttribute : Attribute {
        public string[] IDs;

        public CustomEntityAttribute(params string[] ids) {
            IDs = ids;
        }
    }
}

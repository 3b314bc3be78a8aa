// Stand-in for the vanilla part of Celeste's Level.LoadLevel entity switch: Celeste map names -> stand-in entities.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// Turns a map entity name into a type of this assembly by reflection (spinners split by their
    /// dust flag, a few renamed) and builds it through a static Create or a constructor, giving
    /// null when none fits.
    /// </summary>
    public static class EntityFactory {
        // Map names whose type name is not the map name with an upper-case first letter.
        private static readonly Dictionary<string, string> names = new Dictionary<string, string> {
            { "dashSwitchH", "DashSwitch" }, { "dashSwitchV", "DashSwitch" },
            { "towerviewer", "Lookout" }, { "blackGem", "HeartGem" },
        };

        public static Entity Create(EntityData data, Vector2 offset, EntityID id) {
            string name = data.Name;
            if (string.IsNullOrEmpty(name) || name.Contains("/"))
                return null;
            if (name == "spinner")
                name = data.Bool("dust") ? "DustStaticSpinner" : "CrystalStaticSpinner";
            else if (!names.TryGetValue(name, out name))
                name = char.ToUpperInvariant(data.Name[0]) + data.Name.Substring(1);
            Type type = typeof(EntityFactory).Assembly.GetType("Celeste." + name);
            if (type == null || !typeof(Entity).IsAssignableFrom(type))
                return null;
            try {
                MethodInfo create = type.GetMethod("Create", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) }, null);
                if (create != null && typeof(Entity).IsAssignableFrom(create.ReturnType))
                    return (Entity)create.Invoke(null, new object[] { data, offset, id });
                ConstructorInfo ctor = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2), typeof(EntityID) });
                if (ctor != null)
                    return (Entity)ctor.Invoke(new object[] { data, offset, id });
                ctor = type.GetConstructor(new[] { typeof(EntityData), typeof(Vector2) });
                if (ctor != null)
                    return (Entity)ctor.Invoke(new object[] { data, offset });
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return null;
        }
    }
}

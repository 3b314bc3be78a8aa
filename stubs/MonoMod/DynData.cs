// Stand-in for MonoMod.Utils.DynData<T>: reads and writes fields and properties (public or private, base classes too) by name;
// names the type does not have are kept as extra data per object, like MonoMod does.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MonoMod.Utils {
    public class DynData<TTarget> where TTarget : class {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> extra = new ConditionalWeakTable<object, Dictionary<string, object>>();

        public readonly TTarget Target;
        private readonly Dictionary<string, object> data;

        public DynData(TTarget obj) {
            Target = obj;
            data = extra.GetValue(obj, _ => new Dictionary<string, object>());
        }

        public T Get<T>(string name) {
            object v = Get(name);
            return v == null ? default : (T)v;
        }

        public object Get(string name) {
            MemberInfo m = Find(name);
            if (m is FieldInfo f)
                return f.GetValue(Target);
            if (m is PropertyInfo p)
                return p.GetValue(Target);
            return data.TryGetValue(name, out object v) ? v : null;
        }

        public void Set<T>(string name, T value) {
            MemberInfo m = Find(name);
            if (m is FieldInfo f)
                f.SetValue(Target, value);
            else if (m is PropertyInfo p && p.SetMethod != null)
                p.SetValue(Target, value);
            else if (m is PropertyInfo)
                FindField("<" + name + ">k__BackingField").SetValue(Target, value);
            else
                data[name] = value;
        }

        private MemberInfo Find(string name) {
            for (Type t = Target.GetType(); t != null; t = t.BaseType) {
                FieldInfo f = t.GetField(name, Flags);
                if (f != null)
                    return f;
                PropertyInfo p = t.GetProperty(name, Flags);
                if (p != null && p.GetIndexParameters().Length == 0)
                    return p;
            }
            return null;
        }

        private FieldInfo FindField(string name) {
            for (Type t = Target.GetType(); t != null; t = t.BaseType) {
                FieldInfo f = t.GetField(name, Flags);
                if (f != null)
                    return f;
            }
            throw new MissingFieldException(Target.GetType().Name, name);
        }
    }
}

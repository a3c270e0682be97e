// Stand-in for Il2CppInterop (the IL2CPP <-> .NET bridge BepInEx 6 uses) and the Il2CppSystem types the plug-in names.
// Objects are plain .NET objects; Pointer is a stable unique handle per object, the "class" of a handle is its .NET type.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static long _next = 0x10000;
        internal static readonly Dictionary<IntPtr, WeakReference<Il2CppObjectBase>> Live = new();
        IntPtr _ptr;

        public Il2CppObjectBase() { }
        /// <summary>
        /// The pointer argument is ignored. In Il2CppInterop this constructor binds the wrapper to
        /// that native object, and Pointer returns it. Here, Pointer is handed out fresh on first
        /// use.
        /// </summary>
        public Il2CppObjectBase(IntPtr pointer) { }

        /// <summary>Stable, unique per object (handed out on first use).</summary>
        public IntPtr Pointer
        {
            get
            {
                if (_ptr == IntPtr.Zero)
                    lock (Live) { _ptr = new IntPtr(System.Threading.Interlocked.Add(ref _next, 16)); Live[_ptr] = new WeakReference<Il2CppObjectBase>(this); }
                return _ptr;
            }
        }

        internal void ResetPointer() => _ptr = IntPtr.Zero;
        /// <summary>
        /// This is a plain .NET cast that gives null when the type does not match. Il2CppInterop
        /// instead checks the native object's IL2CPP class and returns a new wrapper of T.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;
        public Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] => Items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => Items.GetEnumerator();
    }
    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => Il2CppSystem.Type.From(typeof(T));
    }

    public static class DelegateSupport
    {
        /// <summary>Managed delegates need no conversion here: re-binds the same target and method to the wanted type.</summary>
        public static TIl2Cpp ConvertDelegate<TIl2Cpp>(Delegate d) where TIl2Cpp : Delegate
            => d == null ? null : (TIl2Cpp)Delegate.CreateDelegate(typeof(TIl2Cpp), d.Target, d.Method);
    }

    /// <summary>The IL2CPP runtime's C API: an object's class is its .NET type, a class's name is its type name.</summary>
    public static class IL2CPP
    {
        static readonly Dictionary<Type, IntPtr> ClassOf = new();
        static readonly Dictionary<IntPtr, IntPtr> NameOf = new();

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            lock (Il2CppObjectBase.Live)
            {
                if (!Il2CppObjectBase.Live.TryGetValue(obj, out var w) || !w.TryGetTarget(out var o)) return IntPtr.Zero;
                var t = o.GetType();
                if (!ClassOf.TryGetValue(t, out var cls))
                {
                    cls = Marshal.AllocHGlobal(8);
                    ClassOf[t] = cls;
                    NameOf[cls] = Marshal.StringToHGlobalAnsi(t.Name);
                }
                return cls;
            }
        }

        public static IntPtr il2cpp_class_get_name(IntPtr cls)
        {
            lock (Il2CppObjectBase.Live) return NameOf.TryGetValue(cls, out var n) ? n : IntPtr.Zero;
        }
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>Plain .NET types need no registering here.</summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public Object() { }
        public Object(IntPtr pointer) : base(pointer) { }
        public Type GetIl2CppType() => Type.From(GetType());
    }

    public class Type : Object
    {
        static readonly Dictionary<System.Type, Type> Cache = new();
        public readonly System.Type Managed;
        Type(System.Type t) { Managed = t; }
        public static Type From(System.Type t) { lock (Cache) return Cache.TryGetValue(t, out var r) ? r : Cache[t] = new Type(t); }
        public string Name => Managed.Name;
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new();
        public List() { }
        public int Count => _items.Count;
        public T this[int i] => _items[i];
        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public void Clear() => _items.Clear();
        public T[] ToArray() => _items.ToArray();
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

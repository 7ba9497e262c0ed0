/*
 * Stand-in for Il2CppInterop and the IL2CPP runtime's own types (Il2CppSystem), which can't be had
 * here. Each object gets a block of native memory: a 16-byte header, then 8 bytes per field that its
 * class registers. A class pointer is a block holding those offsets, one int per field, and a field
 * handle points at its offset there, so raw reads at il2cpp_field_get_offset see exactly what the
 * properties hold. An unknown class or field gives zero.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        private const int HeaderBytes = 16;
        private const int FieldBytes = 8;

        private static readonly ConcurrentDictionary<Type, IntPtr> Classes = new();
        private static readonly ConcurrentDictionary<IntPtr, string[]> FieldsOf = new();

        public static IntPtr GetIl2CppField(IntPtr clazz, string fieldName)
        {
            int index = FieldsOf.TryGetValue(clazz, out string[] fields) ? Array.IndexOf(fields, fieldName) : -1;
            return index < 0 ? IntPtr.Zero : clazz + index * sizeof(int);
        }

        public static uint il2cpp_field_get_offset(IntPtr field) => *(uint*)field;

        /// <summary>Lays out a class's fields in the given order; each class calls it once.</summary>
        internal static void RegisterClass(Type type, params string[] fields)
        {
            IntPtr clazz = Marshal.AllocHGlobal(Math.Max(1, fields.Length) * sizeof(int));
            for (int index = 0; index < fields.Length; index++)
                ((int*)clazz)[index] = HeaderBytes + index * FieldBytes;
            FieldsOf[clazz] = fields;
            Classes[type] = clazz;
        }

        /// <summary>The class's pointer, once its static constructor has registered it.</summary>
        internal static IntPtr ClassOf(Type type)
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            return Classes.TryGetValue(type, out IntPtr clazz) ? clazz : IntPtr.Zero;
        }

        /// <summary>A zeroed block for one object: the header, whose first word is the class, and its fields.</summary>
        internal static IntPtr NewObject(Type type)
        {
            IntPtr clazz = ClassOf(type);
            int size = HeaderBytes + (clazz == IntPtr.Zero ? 0 : FieldsOf[clazz].Length * FieldBytes);
            IntPtr pointer = Marshal.AllocHGlobal(size);
            new Span<byte>((void*)pointer, size).Clear();
            *(IntPtr*)pointer = clazz;
            return pointer;
        }
    }

    public static class Il2CppClassPointerStore<T>
    {
        public static readonly IntPtr NativeClassPtr = IL2CPP.ClassOf(typeof(T));
    }

    public static class Il2CppType
    {
        /// <summary>The same object for the same type.</summary>
        public static Il2CppSystem.Type Of<T>() => TypeOf<T>.Value;

        private static class TypeOf<T>
        {
            internal static readonly Il2CppSystem.Type Value = new();
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        protected Il2CppObjectBase() => Pointer = IL2CPP.NewObject(GetType());

        public IntPtr Pointer { get; }

        /// <summary>A field in the object's native block, by the name its class registered.</summary>
        internal unsafe ref T Field<T>(string name) where T : unmanaged =>
            ref *(T*)(Pointer + (int)IL2CPP.il2cpp_field_get_offset(IL2CPP.GetIl2CppField(IL2CPP.ClassOf(GetType()), name)));
    }
}

namespace Il2CppSystem
{
    public sealed class Type
    {
        internal Type()
        {
        }
    }

    /// <summary>The IL2CPP delegate, made from a managed one.</summary>
    public sealed class Action<T>
    {
        private readonly System.Action<T> _action;

        private Action(System.Action<T> action) => _action = action;

        public static implicit operator Action<T>(System.Action<T> action) => new(action);

        public void Invoke(T obj) => _action(obj);
    }
}

namespace Il2CppSystem.Collections.Generic
{
    using Il2CppInterop.Runtime;
    using Il2CppInterop.Runtime.InteropTypes;

    /// <summary>Its count and version live in its native block as <c>_size</c> and <c>_version</c>.</summary>
    public sealed class List<T> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        static List() => IL2CPP.RegisterClass(typeof(List<T>), "_size", "_version");

        public int Count => Field<int>("_size");

        public T this[int index] => _items[index];

        public void Add(T item)
        {
            _items.Add(item);
            Moved();
        }

        public void RemoveAt(int index)
        {
            _items.RemoveAt(index);
            Moved();
        }

        public void Clear()
        {
            _items.Clear();
            Moved();
        }

        private void Moved()
        {
            Field<int>("_size") = _items.Count;
            Field<int>("_version")++;
        }
    }

    public sealed class Dictionary<TKey, TValue> : Il2CppObjectBase
    {
        private readonly System.Collections.Generic.Dictionary<TKey, TValue> _items = new();

        public int Count => _items.Count;

        public void Add(TKey key, TValue value) => _items.Add(key, value);

        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
    }
}

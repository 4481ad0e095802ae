// Stand-in for Il2CppInterop's array wrappers: each wraps a managed array, with implicit conversions both ways.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items ?? Array.Empty<T>(); }

        // Finds the wrapped array behind a pointer again (any enumerable wrapper is read flat).
        protected Il2CppArrayBase(IntPtr pointer)
        {
            Items = FromPointer(pointer) switch
            {
                Il2CppArrayBase<T> a => a.Items,
                IEnumerable e => e.Cast<T>().ToArray(),
                _ => throw new ArgumentException("No array behind pointer 0x" + pointer.ToString("x"))
            };
        }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();

        /// <summary>
        /// This returns the wrapped array itself, so later writes show through both sides;
        /// Il2CppInterop copies into a new array.
        /// </summary>
        public static implicit operator T[](Il2CppArrayBase<T> a) => a?.Items;
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppStructArray(T[] items) : base(items) { }

        public Il2CppStructArray(IntPtr pointer) : base(pointer) { }

        public static implicit operator Il2CppStructArray<T>(T[] a) => a == null ? null : new Il2CppStructArray<T>(a);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T>
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public Il2CppReferenceArray(IntPtr pointer) : base(pointer) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] a) => a == null ? null : new Il2CppReferenceArray<T>(a);
    }

    public class Il2CppStringArray : Il2CppArrayBase<string>
    {
        public Il2CppStringArray(string[] items) : base(items) { }

        public Il2CppStringArray(IntPtr pointer) : base(pointer) { }

        public static implicit operator Il2CppStringArray(string[] a) => a == null ? null : new Il2CppStringArray(a);
    }
}

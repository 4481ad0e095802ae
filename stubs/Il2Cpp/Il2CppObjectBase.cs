// Stand-in for Il2CppInterop's Il2CppObjectBase: every wrapped object has a pointer (a unique
// handle here, looked up again by FromPointer), Cast and TryCast are plain casts.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static readonly Dictionary<IntPtr, WeakReference<object>> Handles = new();
        private static long _next = 0x1000;
        private IntPtr _pointer;

        public IntPtr Pointer
        {
            get
            {
                if (_pointer == IntPtr.Zero)
                {
                    lock (Handles)
                    {
                        _pointer = new IntPtr(_next += 8);
                        Handles[_pointer] = new WeakReference<object>(this);
                    }
                }
                return _pointer;
            }
        }

        public static object FromPointer(IntPtr pointer)
        {
            lock (Handles)
                return Handles.TryGetValue(pointer, out var w) && w.TryGetTarget(out var o) ? o : null;
        }

        public T Cast<T>() where T : class
        {
            if (this is T t) return t;
            throw new InvalidCastException("Can't cast " + GetType().Name + " to " + typeof(T).Name);
        }

        public T TryCast<T>() where T : class => this as T;
    }
}

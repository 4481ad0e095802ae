// Stand-in for Il2CppInterop.Runtime (Il2CppType, ClassInjector) and the Il2CppSystem types the mod uses.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        /// <summary>
        /// This does nothing in this stub. Il2CppInterop's version registers the managed type with
        /// the IL2CPP runtime so that the game can create and use it.
        /// </summary>
        public static void RegisterTypeInIl2Cpp<T>() where T : class { }
    }
}

namespace Il2CppSystem
{
    public class Type : Il2CppObjectBase
    {
        public Type(System.Type type) { SystemType = type; }

        public System.Type SystemType { get; }
        public string Name => SystemType.Name;
        public string FullName => SystemType.FullName;

        public override bool Equals(object o) => o is Type t && t.SystemType == SystemType;
        public override int GetHashCode() => SystemType.GetHashCode();
        public override string ToString() => FullName;
    }

    public class Action<T> : Il2CppObjectBase
    {
        private readonly System.Action<T> _action;

        public Action(System.Action<T> action) { _action = action; }

        public void Invoke(T arg) => _action?.Invoke(arg);

        public static implicit operator Action<T>(System.Action<T> a) => a == null ? null : new Action<T>(a);
    }
}

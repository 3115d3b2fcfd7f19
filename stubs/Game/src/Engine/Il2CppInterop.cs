// Stand-in for Il2CppInterop and Il2CppSystem, the IL2CPP game's view of managed objects, arrays
// and lists: plain .NET objects here, compiled into the IL2CPP game only.
#if IL2CPP
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>The object as T, else null.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public abstract class Il2CppArrayBase<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) => Items = items;

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public T[] ToArray() => (T[])Items.Clone();
    }

    public sealed class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base((T[])items.Clone()) { }

        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
        public static implicit operator T[](Il2CppReferenceArray<T> array) => array?.ToArray();
    }

    public sealed class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }

        public static implicit operator T[](Il2CppStructArray<T> array) => array?.ToArray();
    }
}

namespace Il2CppSystem.Collections.Generic
{
    /// <summary>The IL2CPP game's list: a .NET list under the game's own name.</summary>
    public class List<T> : System.Collections.Generic.List<T> { }
}
#endif

// Stand-in for Il2CppInterop, which wraps the objects of an IL2CPP game for managed code. Here
// there is no native side: an object is only its managed part.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // The pointer names the native object; there is none here, so it is not kept.
        public Il2CppObjectBase(IntPtr pointer) { }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T> where T : Il2CppObjectBase
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) => this.items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        // Types made known to the runtime. Unity creates these through their pointer constructor.
        internal static readonly HashSet<Type> Registered = new HashSet<Type>();

        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

// Stand-in for Il2CppInterop, which no registry serves. Here the engine's objects are plain .NET
// objects, so a type is its own .NET type and a cast is a plain type test.
using System;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Type Of<T>() { return typeof(T); }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Returns this object as T, or null when it isn't one.
        /// </summary>
        public T TryCast<T>() where T : Il2CppObjectBase { return this as T; }
    }
}

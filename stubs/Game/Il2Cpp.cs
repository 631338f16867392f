// Stand-in for Il2CppInterop (the runtime calls and the base of the wrapped objects) and for the
// Il2CppSystem types the plugin uses. An object's "pointer" is a weak handle to the managed object,
// so an object nobody keeps alive is collected, as in the game.
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    /// <summary>A native method as the stand-in runs it: the object and the argument pointers in, a Key's handle out.</summary>
    internal unsafe delegate ulong NativeMethod(Il2CppObjectBase obj, void** args);

    public static unsafe class IL2CPP
    {
        // The returned box: one native slot, overwritten by the next call (callers unbox at once).
        private static readonly nint Box = Marshal.AllocHGlobal(sizeof(ulong));

        /// <summary>Gives a method its pointer (for the NativeMethodInfoPtr_ fields).</summary>
        internal static nint RegisterMethod(NativeMethod method) => GCHandle.ToIntPtr(GCHandle.Alloc(method));

        public static void* Il2CppObjectBaseToPtrNotNull(Il2CppObjectBase obj)
            => (void*)(obj ?? throw new NullReferenceException("object is null")).Pointer;

        public static nint il2cpp_runtime_invoke(nint method, void* obj, void** args, ref nint exc)
        {
            try
            {
                var m = (NativeMethod)GCHandle.FromIntPtr(method).Target;
                *(ulong*)Box = m(Il2CppObjectBase.FromPointer(obj), args);
                return Box;
            }
            catch (Exception e)
            {
                exc = GCHandle.ToIntPtr(GCHandle.Alloc(e));
                return 0;
            }
        }

        // The stand-in's box holds the value's bytes directly.
        public static nint il2cpp_object_unbox(nint obj) => obj;
    }

    public class Il2CppException : Exception
    {
        private Il2CppException(Exception inner) : base(inner.Message, inner) { }

        public static void RaiseExceptionIfNecessary(nint exc)
        {
            if (exc == 0) return;
            var handle = GCHandle.FromIntPtr(exc);
            var e = (Exception)handle.Target;
            handle.Free();
            throw new Il2CppException(e);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private nint _pointer;

        internal nint Pointer => _pointer != 0 ? _pointer : _pointer = GCHandle.ToIntPtr(GCHandle.Alloc(this, GCHandleType.Weak));

        ~Il2CppObjectBase()
        {
            if (_pointer != 0) GCHandle.FromIntPtr(_pointer).Free();
        }

        internal static unsafe Il2CppObjectBase FromPointer(void* p)
            => p == null ? null : (Il2CppObjectBase)GCHandle.FromIntPtr((nint)p).Target ?? throw new NullReferenceException("object was collected");

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public Type GetIl2CppType() => GetType();
    }
}

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase { }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;

        public T this[int index] { get => _items[index]; set => _items[index] = value; }

        public void Add(T item) => _items.Add(item);
    }
}

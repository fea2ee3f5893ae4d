// Stand-in for Il2CppInterop.Runtime.IL2CPP: the IL2CPP runtime exports that an IL2CPP game offers,
// here served over the managed world (the UnityEngine, Input System and game stand-ins) by reflection.
// Classes and methods are opaque handles; objects are unmanaged blocks laid out as IL2CPP lays them
// out, one stable pointer per managed object (see Il2CppObjectPool).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppInterop.Runtime
{
    public static unsafe class IL2CPP
    {
        private static readonly Dictionary<object, nint> Handles = new();
        private static readonly Dictionary<(nint, string, int), nint> Methods = new();

        public static nint GetIl2CppClass(string assemblyName, string namespaze, string className)
        {
            string simpleName = assemblyName.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                ? assemblyName[..^4] : assemblyName;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == simpleName);
            try { assembly ??= Assembly.Load(new AssemblyName(simpleName)); }
            catch (Exception) { return 0; }
            Type type = assembly.GetType(namespaze + "." + className, false);
            return type == null ? 0 : Handle(type);
        }

        // Searches the class and its parents.
        public static nint il2cpp_class_get_method_from_name(nint klass, string name, int argc)
        {
            lock (Methods)
            {
                if (Methods.TryGetValue((klass, name, argc), out nint found)) return found;
                const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
                    BindingFlags.Instance | BindingFlags.DeclaredOnly;
                for (Type type = (Type)FromHandle(klass); type != null && found == 0; type = type.BaseType)
                {
                    MethodInfo method = type.GetMethods(all).FirstOrDefault(m => m.Name == name &&
                        !m.ContainsGenericParameters && m.GetParameters().Length == argc);
                    if (method != null) found = Handle(method);
                }
                return Methods[(klass, name, argc)] = found;
            }
        }

        // params holds object pointers for reference arguments and value pointers for value-type
        // arguments; the result is an object pointer, boxed for a value type, 0 for void. A managed
        // exception comes back in exc.
        public static nint il2cpp_runtime_invoke(nint method, nint obj, void** param, ref nint exc)
        {
            exc = 0;
            try
            {
                var info = (MethodInfo)FromHandle(method);
                ParameterInfo[] parameters = info.GetParameters();
                var args = new object[parameters.Length];
                for (int i = 0; i < args.Length; i++)
                {
                    Type type = parameters[i].ParameterType;
                    args[i] = type.IsValueType
                        ? Il2CppObjectPool.ReadValue(type, (nint)param[i])
                        : Il2CppObjectPool.Get((nint)param[i]);
                }
                object result = info.Invoke(info.IsStatic ? null : Il2CppObjectPool.Get(obj), args);
                return info.ReturnType == typeof(void) ? 0 : Il2CppObjectPool.Pointer(result);
            }
            catch (Exception error)
            {
                exc = Il2CppObjectPool.Pointer((error as TargetInvocationException)?.InnerException ?? error);
                return 0;
            }
        }

        public static nint il2cpp_object_get_class(nint obj) => Marshal.ReadIntPtr(obj);

        public static nint il2cpp_object_unbox(nint obj) => obj + 2 * IntPtr.Size;

        public static uint il2cpp_array_length(nint array) => (uint)Marshal.ReadIntPtr(array, 3 * IntPtr.Size);

        // The class handle also serves as its Il2CppType.
        public static nint il2cpp_class_get_type(nint klass) => klass;

        public static nint il2cpp_type_get_object(nint type) => Il2CppObjectPool.Pointer(FromHandle(type));

        public static string Il2CppStringToManaged(nint str)
        {
            if (str == 0) return null;
            int length = Marshal.ReadInt32(str, 2 * IntPtr.Size);
            return new string((char*)(str + 2 * IntPtr.Size + 4), 0, length);
        }

        public static nint ManagedStringToIl2Cpp(string str) => Il2CppObjectPool.Pointer(str);

        // Stable handle of a class (Type) or method (MethodInfo).
        internal static nint Handle(object target)
        {
            lock (Handles)
            {
                if (!Handles.TryGetValue(target, out nint handle))
                    Handles[target] = handle = GCHandle.ToIntPtr(GCHandle.Alloc(target));
                return handle;
            }
        }

        private static object FromHandle(nint handle) =>
            handle == 0 ? throw new ArgumentNullException(nameof(handle)) : GCHandle.FromIntPtr(handle).Target;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    // The stand-in's object memory. Every block starts with IL2CPP's object header (class pointer,
    // monitor); a string holds its length and UTF-16 chars after it, an array its bounds and length and
    // then the element pointers at 4 pointer sizes, a boxed value type its value (when it holds no
    // managed references).
    public static unsafe class Il2CppObjectPool
    {
        private static readonly Dictionary<object, nint> Pointers = new(ReferenceEqualityComparer.Instance);
        private static readonly Dictionary<nint, object> Objects = new();
        private static readonly int Header = 2 * IntPtr.Size;

        public static nint Pointer(object value)
        {
            if (value == null) return 0;
            lock (Objects)
            {
                if (Pointers.TryGetValue(value, out nint block)) return block;
                Type type = value.GetType();
                int size = value switch
                {
                    string s => Header + 4 + 2 * (s.Length + 1),
                    Array a => 4 * IntPtr.Size + a.Length * IntPtr.Size,
                    _ => type.IsValueType ? Header + Math.Max(SizeOf(type), 8) : Header,
                };
                block = (nint)NativeMemory.AllocZeroed((nuint)size);
                Pointers[value] = block;
                Objects[block] = value;
                Marshal.WriteIntPtr(block, IL2CPP.Handle(type));
                if (value is string text)
                {
                    Marshal.WriteInt32(block, Header, text.Length);
                    text.AsSpan().CopyTo(new Span<char>((void*)(block + Header + 4), text.Length));
                }
                else if (value is Array array)
                {
                    if (type.GetElementType().IsValueType) throw new NotSupportedException("value-type array");
                    Marshal.WriteIntPtr(block, 3 * IntPtr.Size, array.Length);
                    for (int i = 0; i < array.Length; i++)
                        Marshal.WriteIntPtr(block, 4 * IntPtr.Size + i * IntPtr.Size, Pointer(array.GetValue(i)));
                }
                else if (type.IsValueType && !HoldsReferences(type))
                {
                    Copy(value, block + Header, toBox: false);
                }
                return block;
            }
        }

        public static object Get(nint block)
        {
            if (block == 0) return null;
            lock (Objects)
                return Objects.TryGetValue(block, out object value)
                    ? value : throw new AccessViolationException("not an object pointer: " + block);
        }

        // A value-type argument passed by pointer.
        public static object ReadValue(Type type, nint source)
        {
            object boxed = Activator.CreateInstance(type);
            Copy(boxed, source, toBox: true);
            return boxed;
        }

        private static void Copy(object boxed, nint memory, bool toBox)
        {
            int size = SizeOf(boxed.GetType());
            GCHandle pin = GCHandle.Alloc(boxed, GCHandleType.Pinned);
            try
            {
                void* data = (void*)pin.AddrOfPinnedObject();
                if (toBox) Buffer.MemoryCopy((void*)memory, data, size, size);
                else Buffer.MemoryCopy(data, (void*)memory, size, size);
            }
            finally { pin.Free(); }
        }

        private static int SizeOf(Type type) =>
            (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(type).Invoke(null, null);

        private static bool HoldsReferences(Type type) =>
            (bool)typeof(RuntimeHelpers).GetMethod(nameof(RuntimeHelpers.IsReferenceOrContainsReferences))
                .MakeGenericMethod(type).Invoke(null, null);
    }
}

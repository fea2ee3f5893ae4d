using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;

namespace SybeTo
{
    /// <summary>
    /// il2cpp_runtime_invoke helpers shared by the IL2CPP oracles (this project and, as a linked file,
    /// the keybind oracle). An unresolved method reads as nothing; an IL2CPP exception is thrown as
    /// InvalidOperationException.
    /// </summary>
    internal static unsafe class Il2CppInvoke
    {
        private static nint Invoke(nint method, nint instance, void** args)
        {
            if (method == IntPtr.Zero) return IntPtr.Zero;
            nint exc = IntPtr.Zero;
            nint result = IL2CPP.il2cpp_runtime_invoke(method, instance, args, ref exc);
            if (exc != IntPtr.Zero) throw new InvalidOperationException("IL2CPP method raised an exception");
            return result;
        }

        public static nint InvokeRef(nint method, nint instance) => Invoke(method, instance, null);

        public static nint InvokeOneArg(nint method, nint instance, nint arg)
        {
            void** args = stackalloc void*[1];
            args[0] = (void*)arg;
            return Invoke(method, instance, args);
        }

        public static nint InvokeIndexed(nint method, nint instance, int index)
        {
            void** args = stackalloc void*[1];
            args[0] = &index;
            return Invoke(method, instance, args);
        }

        // A bool result reads as non-zero: IL2CPP boxes it in a zeroed, word-aligned block.
        public static int InvokeInt(nint method, nint instance)
        {
            nint boxed = InvokeRef(method, instance);
            return boxed == IntPtr.Zero ? 0 : Marshal.ReadInt32(IL2CPP.il2cpp_object_unbox(boxed));
        }

        public static bool InvokeBoolStr(nint method, nint instance, string arg)
        {
            nint boxed = InvokeOneArg(method, instance, IL2CPP.ManagedStringToIl2Cpp(arg));
            return boxed != IntPtr.Zero && Marshal.ReadByte(IL2CPP.il2cpp_object_unbox(boxed)) != 0;
        }

        // The boxed result's first count floats, in memory order; null when nothing came back.
        public static float[] InvokeFloats(nint method, nint instance, int count)
        {
            nint boxed = InvokeRef(method, instance);
            if (boxed == IntPtr.Zero) return null;
            var values = new float[count];
            Marshal.Copy(IL2CPP.il2cpp_object_unbox(boxed), values, 0, count);
            return values;
        }
    }
}

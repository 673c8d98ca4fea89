/*
 * Declares the native entry points, loaded from a DLL by relative path. Create returns an object
 * handle, Calculate runs n samples on it and writes the eight results through ref, and Dispose
 * releases it, in that order.
 */
using System;
using System.Runtime.InteropServices;

namespace Montecarlo
{
    class TorusMontecarloPInvoke
    {
        [DllImport(@"..\..\..\Release\ComponentWin32.dll")]
        public static extern IntPtr CreateTorusMontecarlo();

        [DllImport(@"..\..\..\Release\ComponentWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void DisposeTorusMontecarlo(IntPtr pObject);

        [DllImport(@"..\..\..\Release\ComponentWin32.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Calculate(IntPtr pObject, int n, ref double W, ref double dW, ref double X, ref double dX, ref double Y, ref double dY, ref double Z, ref double dZ);
    }
}

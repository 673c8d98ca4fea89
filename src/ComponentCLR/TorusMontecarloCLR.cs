using System;
using Montecarlo;

namespace ComponentCLR
{
    /// <summary>
    /// Managed wrapper around one native TorusMontecarlo object. On Windows this was a C++/CLI
    /// assembly; Mono cannot load mixed-mode assemblies, so here it calls the native library
    /// through TorusMontecarloPInvoke.
    /// </summary>
    public class TorusMontecarloCLR : IDisposable
    {
        private IntPtr pObject;

        public TorusMontecarloCLR()
        {
            pObject = TorusMontecarloPInvoke.CreateTorusMontecarlo();
        }

        public ResultsCLR Calculate(int n)
        {
            ResultsCLR r = new ResultsCLR();
            double W = 0.0, dW = 0.0, X = 0.0, dX = 0.0, Y = 0.0, dY = 0.0, Z = 0.0, dZ = 0.0;
            TorusMontecarloPInvoke.Calculate(pObject, n, ref W, ref dW, ref X, ref dX, ref Y, ref dY, ref Z, ref dZ);
            r.W = W; r.dW = dW; r.X = X; r.dX = dX; r.Y = Y; r.dY = dY; r.Z = Z; r.dZ = dZ;
            return r;
        }

        public void Dispose()
        {
            TorusMontecarloPInvoke.DisposeTorusMontecarlo(pObject);
            pObject = IntPtr.Zero;
        }
    }
}

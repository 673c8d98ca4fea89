/*
 * Holds one run's estimates W, X, Y and Z with their errors dW to dZ, plus Iterations, which
 * callers set to the requested samples and workers may overwrite with the number done. The class
 * is shared by reference between a worker and its caller, and pool workers signal its
 * ManualResetEvent when finished. The struct is the by-value copy that Task workers return.
 */
using System.Threading;

namespace Montecarlo
{
    public class ResultsdotNet
    {
        public double W { get; set; }
        public double dW { get; set; }
        public double X { get; set; }
        public double dX { get; set; }
        public double Y { get; set; }
        public double dY { get; set; }
        public double Z { get; set; }
        public double dZ { get; set; }
        public long Iterations { get; set; }
        public int Tasks { get; set; }
        public ManualResetEvent ManualResetEvent { get; set; }
    }

    public struct ResultsdotNetValue
    {
        public double W { get; set; }
        public double dW { get; set; }
        public double X { get; set; }
        public double dX { get; set; }
        public double Y { get; set; }
        public double dY { get; set; }
        public double Z { get; set; }
        public double dZ { get; set; }
        public long Iterations { get; set; }
        public int Tasks { get; set; }
        public ManualResetEvent ManualResetEvent { get; set; }
    }
}

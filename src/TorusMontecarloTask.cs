/*
 * Divides Iterations evenly over a number of tasks and blocks until all finish. Each task samples
 * either in managed code with its own Random or through its own native object. GetResults then
 * folds the per-task ResultsdotNetValue copies into the caller's ResultsdotNet, averaging the
 * estimates and combining the errors in quadrature. The caller's object is both input, through
 * Iterations, and output.
 */
using System;
using System.Threading.Tasks;

namespace Montecarlo
{
    public class TorusMontecarloTask
    {

        /// <summary>
        /// Each task samples results.Iterations / partitions points, for example 10,000,000 over 4
        /// gives 2,500,000; a partitions value of zero throws on that division.
        /// </summary>
        public void Run(ResultsdotNet results, int partitions)
        {
            //spawn one task per partition
            long iterationsPerTask = results.Iterations / partitions;
            Task<ResultsdotNetValue>[] tasks = new Task<ResultsdotNetValue>[partitions];
            for (int i = 1; i <= partitions; i++)
            {
                // Each task gets its own random seed, so tasks started within the same tick still
                // draw different samples.
                tasks[i - 1] = Task.Factory.StartNew(() => Calculate(iterationsPerTask, new Random(Guid.NewGuid().GetHashCode())));
            }
            // GetResults reads each task's Result, so every task must complete first; WaitAll
            // rethrows any task failure here as an AggregateException.
            Task.WaitAll(tasks);

            //Aggregate results
            GetResults(tasks, ref results, partitions);
        }

        public void RunPInvoke(ResultsdotNet results, int partitions)
        {
            long iterationsPerTask = results.Iterations / partitions;
            Task<ResultsdotNetValue>[] tasks = new Task<ResultsdotNetValue>[partitions];
            for (int i = 1; i <= partitions; i++)
            {
                // Each task creates and disposes its own native object inside Calculate(long), so
                // no handle crosses tasks.
                tasks[i - 1] = Task.Factory.StartNew(() => Calculate(iterationsPerTask));
            }
            Task.WaitAll(tasks);
            //Aggregate results
            GetResults(tasks, ref results, partitions);
            //the native calculation does not report its iterations
            //Set them here, before displaying on the front end
            results.Iterations = iterationsPerTask * partitions;
        }

        /// <summary>
        /// Sums into the existing W through dZ values without resetting them (only Iterations is
        /// cleared), so it relies on the caller passing a fresh object whose results are still
        /// zero.
        /// </summary>
        private void GetResults(Task<ResultsdotNetValue>[] tasks, ref ResultsdotNet results, int partitions)
        {
            results.Iterations = 0;
            for (int i = 1; i <= partitions; i++)
            {
                results.W += tasks[i - 1].Result.W;
                results.X += tasks[i - 1].Result.X;
                results.Y += tasks[i - 1].Result.Y;
                results.Z += tasks[i - 1].Result.Z;

                // Errors are squared before summing. For example, four tasks each with dW=0.2 sum
                // to 0.16, which after the root and division below gives sqrt(0.16)/4 = 0.1.
                results.dW += tasks[i - 1].Result.dW * tasks[i - 1].Result.dW;
                results.dX += tasks[i - 1].Result.dX * tasks[i - 1].Result.dX;
                results.dY += tasks[i - 1].Result.dY * tasks[i - 1].Result.dY;
                results.dZ += tasks[i - 1].Result.dZ * tasks[i - 1].Result.dZ;

                results.Iterations += tasks[i - 1].Result.Iterations;
            }
            // The tasks' samples are independent, so the error of their average is the root of the
            // summed squared errors over the number of tasks.
            results.W = results.W / partitions;
            results.X = results.X / partitions;
            results.Y = results.Y / partitions;
            results.Z = results.Z / partitions;

            results.dW = Math.Sqrt(results.dW) / partitions;
            results.dX = Math.Sqrt(results.dX) / partitions;
            results.dY = Math.Sqrt(results.dY) / partitions;
            results.dZ = Math.Sqrt(results.dZ) / partitions;
        }

        /// <summary>
        /// The native Calculate takes an int, so n is narrowed. The returned value leaves
        /// Iterations at zero, which RunPInvoke overwrites afterwards.
        /// </summary>
        private ResultsdotNetValue Calculate(long n)
        {
            double W = 0.0;
            double dW = 0.0;
            double X = 0.0;
            double dX = 0.0;
            double Y = 0.0;
            double dY = 0.0;
            double Z = 0.0;
            double dZ = 0.0;
            IntPtr pointerToV = TorusMontecarloPInvoke.CreateTorusMontecarlo();
            TorusMontecarloPInvoke.Calculate(pointerToV, (int)n, ref W, ref dW, ref X, ref dX, ref Y, ref dY, ref Z, ref dZ);
            TorusMontecarloPInvoke.DisposeTorusMontecarlo(pointerToV);
            return new ResultsdotNetValue { dW = dW, dX = dX, dY = dY, dZ = dZ, W = W, X = X, Y = Y, Z = Z };
        }

        /// <summary>
        /// Draws n uniform points in a box, accumulates the hit count and the coordinate sums for
        /// points inside the torus, and scales the results by the box volume. The Random belongs to
        /// the calling task, so no locking is needed.
        /// </summary>
        private ResultsdotNetValue Calculate(long n, Random r)
        {
            double W, X, Y, Z;
            double Sw, Sx, Sy, Sz;
            double Sqw, Sqx, Sqy, Sqz;

            //zero out the totals for accumulating the sums and sums of squares
            W = X = Y = Z = 0.0;
            Sw = Sx = Sy = Sz = 0.0;
            Sqw = Sqx = Sqy = Sqz = 0.0;

            // height is the width of the y range, 0.2 × (148.41 − 0.0067) ≈ 29.68. volume is 3
            // (the r span) × 7 (the x span) × height ≈ 623.3.
            double height = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            double volume = 21 * height;
            long done = 0;
            double r_, x_, y_, z_;
            r_ = x_ = y_ = z_ = 0.0;
            for (long i = 1; i <= n; ++i)
            {
                r_ = 1 + 3 * r.NextDouble();
                x_ = -3 + 7 * r.NextDouble();
                // y is drawn uniformly and mapped through z = 0.2 ln(5y). The bottom value 0.00135
                // gives 0.2 ln(0.00675) ≈ −1.0 and the top gives 0.2 ln(148.4) ≈ 1.0, so z spans
                // about −1 to 1.
                y_ = 0.00135 + height * r.NextDouble();
                z_ = 0.2 * Math.Log(5 * y_); 

                // rF is the distance from the circle of radius 3 in the r–x plane, so F < 1 means
                // the point lies within distance 1 of that circle, that is, inside the torus.
                double rF = Math.Sqrt(r_ * r_ + x_ * x_) - 3;
                double F = z_ * z_ + rF * rF;
                // W counts hits, X, Y and Z sum the hit coordinates, and the Sq sums hold their
                // squares for the error terms.
                if (F < 1)
                {
                    ++W;
                    X += r_;
                    Y += x_;
                    Z += z_;
                    ++Sw;
                    Sqx += r_ * r_;
                    Sqy += x_ * x_;
                    Sqz += z_ * z_;
                }
                ++done;
            }

            //finish the calculation, multiply by the volumn
            //calculate the square of the error which is sqrt((<F2>-<F>^2)/N)     
            
            return new ResultsdotNetValue { W = volume * W / n, X = volume * X / n, Y = volume * Y / n, Z = volume * Z / n, dW = volume * Math.Sqrt(((Sw / n) - Math.Pow((W / n), 2)) / n), dX = volume * Math.Sqrt(((Sqx / n) - Math.Pow((X / n), 2)) / n), dY = volume * Math.Sqrt(((Sqy / n) - Math.Pow((Y / n), 2)) / n), dZ = volume * Math.Sqrt(((Sqz / n) - Math.Pow((Z / n), 2)) / n), Iterations=done};
        }
    }
}

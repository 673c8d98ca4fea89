using System;
using System.Collections.Generic;
using System.Threading;

namespace Montecarlo
{
    /// <summary>
    /// Splits the work across thread-pool work items, one per processor, each waited on through its
    /// own event.
    /// </summary>
    class TorusMontecarloThreadpool
    {
        public ResultsdotNet CalculateThreadpool(ResultsdotNet total)
        {
            //set the calculation type
            WaitCallback callback = new WaitCallback(CalculateCallback);
            return ExecuteOnThreadpool(total, callback);
        }

        public ResultsdotNet CalculateThreadpoolPinvoke(ResultsdotNet total)
        {
            //set the calculation type
            WaitCallback callback = new WaitCallback(CalculateCallbackPinvoke);
            return ExecuteOnThreadpool(total, callback);
        }

        public ResultsdotNet ExecuteOnThreadpool(ResultsdotNet total, WaitCallback callback)
        {
            //Create Events
            ManualResetEvent[] ManualResetEvents = new ManualResetEvent[Environment.ProcessorCount];
            List<ResultsdotNet> tResults = new List<ResultsdotNet>();

            for (int i = 1; i <= Environment.ProcessorCount; i++)
            {
                //Create results instance
                ResultsdotNet result = new ResultsdotNet { Iterations=total.Iterations/Environment.ProcessorCount, ManualResetEvent = new ManualResetEvent(false) };
                //add the result to the list so can do calculations on it later
                tResults.Add(result);
                //add the evnt to the event list so it can be waited upon
                ManualResetEvents[i - 1] = result.ManualResetEvent;
                // Queue Task
                ThreadPool.QueueUserWorkItem(callback, result);
            }

            // Wait for all threads in the pool to calculate.
            WaitHandle.WaitAll(ManualResetEvents);
            foreach (ManualResetEvent manualResetEvent in ManualResetEvents)
                manualResetEvent.Dispose();

            //clear the iterations to get them back from the axillary threads
            total.Iterations = 0;
            //create the averages
            foreach (ResultsdotNet r in tResults)
            {
                total.dW += r.dW * r.dW;
                total.dX += r.dX * r.dX;
                total.dY += r.dY * r.dY;
                total.dZ += r.dZ * r.dZ;
                total.W += r.W;
                total.X += r.X;
                total.Y += r.Y;
                total.Z += r.Z;
                total.Iterations += r.Iterations;
            }
            // Dividing by the number of workers is a plain average, which holds because every
            // worker got the same share; the error of that average is the root of the summed
            // squared errors over the number of workers.
            total.dW = Math.Sqrt(total.dW) / tResults.Count;
            total.dX = Math.Sqrt(total.dX) / tResults.Count;
            total.dY = Math.Sqrt(total.dY) / tResults.Count;
            total.dZ = Math.Sqrt(total.dZ) / tResults.Count;
            total.W = total.W / tResults.Count;
            total.X = total.X / tResults.Count;
            total.Y = total.Y / tResults.Count;
            total.Z = total.Z / tResults.Count;
            return total;
        }

        private void CalculateCallback(Object state)
        {
            ResultsdotNet result = (ResultsdotNet)state;
            Calculate(result, new Random(Guid.NewGuid().GetHashCode()));
            // Setting the event is what releases WaitAll; if Calculate throws, the event is never
            // set and the wait does not return.
            result.ManualResetEvent.Set();
        }

        private void Calculate(ResultsdotNet results, Random r)
        {
            double W, X, Y, Z;
            double Sw, Sx, Sy, Sz;
            double Sqw, Sqx, Sqy, Sqz;

            //zero out the totals for accumulating the sums and sums of squares
            W = X = Y = Z = 0.0;
            Sw = Sx = Sy = Sz = 0.0;
            Sqw = Sqx = Sqy = Sqz = 0.0;
            
            double height = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            double volume = 21 * height;
            long done = 0;
            long toDo = results.Iterations;
            double r_, x_, y_, z_;
            r_ = x_ = y_ = z_ = 0.0;
            for (long i = 1; i <= toDo; ++i)
            {
                r_ = 1 + 3 * r.NextDouble();
                x_ = -3 + 7 * r.NextDouble();
                y_ = 0.00135 + height * r.NextDouble();
                z_ = 0.2 * Math.Log(5 * y_);
                double rF = Math.Sqrt(r_ * r_ + x_ * x_) - 3;
                double F = z_ * z_ + rF * rF;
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
            results.W = volume * W / toDo;
            results.X = volume * X / toDo;
            results.Y = volume * Y / toDo;
            results.Z = volume * Z / toDo;

            //calculate the square of the error which is sqrt((<F2>-<F>^2)/N)
            results.dW = volume * Math.Sqrt(((Sw / toDo) - Math.Pow((W / toDo), 2)) / toDo);
            results.dX = volume * Math.Sqrt(((Sqx / toDo) - Math.Pow((X / toDo), 2)) / toDo);
            results.dY = volume * Math.Sqrt(((Sqy / toDo) - Math.Pow((Y / toDo), 2)) / toDo);
            results.dZ = volume * Math.Sqrt(((Sqz / toDo) - Math.Pow((Z / toDo), 2)) / toDo);
            // This replaces the requested count with the count actually performed, which the
            // caller then sums up.
            results.Iterations = done;
        }

        private void CalculateCallbackPinvoke(Object state)
        {
            ResultsdotNet result = (ResultsdotNet)state;
            double W = 0.0;
            double dW = 0.0;
            double X = 0.0;
            double dX = 0.0;
            double Y = 0.0;
            double dY = 0.0;
            double Z = 0.0;
            double dZ = 0.0;

            IntPtr pointerToV = TorusMontecarloPInvoke.CreateTorusMontecarlo();
            TorusMontecarloPInvoke.Calculate(pointerToV, (int)result.Iterations, ref W, ref dW, ref X, ref dX, ref Y, ref dY, ref Z, ref dZ);
            TorusMontecarloPInvoke.DisposeTorusMontecarlo(pointerToV);
            result.dW = dW;
            result.dX = dX;
            result.dY = dY;
            result.dZ = dZ;
            result.W = W;
            result.X = X;
            result.Y = Y;
            result.Z = Z;
            
            //signal the event to show that the calculation has finished
            if (result.ManualResetEvent != null)
                result.ManualResetEvent.Set();
        }
    }
}

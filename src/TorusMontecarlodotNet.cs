/*
 * Runs the whole sample count on one thread with the instance's Random, using the same sampling
 * box as the task and pool workers. It writes the volume-scaled hit estimate W, the coordinate
 * sums X, Y and Z, and their errors back into the passed ResultsdotNet, and signals that object's
 * event if one is attached.
 */
using System;

namespace Montecarlo
{
    class TorusMontecarlodotNet
    {
        public void Calculate(ResultsdotNet results)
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

            //signal the event to show that the calculation has finished
            if (results.ManualResetEvent != null)
                results.ManualResetEvent.Set();
        }

        [ThreadStatic]
        Random r = new Random(Environment.TickCount);
    }
}

/*
 * Estimates, by Monte Carlo sampling, the weighted volume W and the weighted first moments X, Y
 * and Z of the solid torus (sqrt(x²+y²) − 3)² + z² < 1, with standard errors dW..dZ, and writes
 * them into the ResultsdotNet passed in. Four public methods draw the same samples in the box 1 <
 * x < 4, −3 < y < 4, roughly −1 < z < 1. They differ in how parallel workers combine their sums:
 * compare-and-swap updates of shared doubles through Add, per-iteration rows in a shared array
 * reduced by SumIntermediate, or range partitions. Each reads results.Iterations as the sample
 * count N.
 */
namespace Montecarlo
{
    using System;
    using System.Collections.Concurrent;
    using System.Threading;
    using System.Threading.Tasks;

    class TorusMontecarloTpl
    {
        [ThreadStatic]
        private Random r = new Random(Environment.TickCount);

        /// <summary>
        /// Iterations share eight accumulators, which are changed only through the compare-and-swap
        /// loop in Add, costing eight atomic updates per hit.
        /// </summary>
        public void CalculateParallelFor1(ResultsdotNet results)
        {
            double sw = 0, swx = 0, swy = 0, swz = 0;

            double varw, varx, vary, varz;
            varw = varx = vary = varz = 0;
            // ss is the width of the s interval. s = e^(5z)/5 maps z = −1 to about 0.00135 and z =
            // 1 to about 29.68, so drawing s uniformly and taking z = 0.2·ln(5s) samples z on
            // roughly (−1, 1) with density proportional to e^(5z). Every hit therefore carries
            // that weight without an explicit multiply.
            var ss = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            // scale is the sampling volume in (x, y, s): 3 · 7 · ss ≈ 623.3, so W = scale · hits /
            // N.
            var scale = 21 * ss;

            var count = 0L;

            var iterations = results.Iterations;
            Parallel.For(0, iterations, i =>
            {
                var x = 1 + 3.0 * ThreadSafeRandom.Instance.NextDouble(); // 1 < x < 4
                var y = -3 + 7.0 * ThreadSafeRandom.Instance.NextDouble(); // -3 < y < 4
                var s = 0.00135 + (ss) * ThreadSafeRandom.Instance.NextDouble();

                var z = 0.2 * Math.Log(5 * s);
                // u is the distance from the z axis minus the major radius 3, and v < 1 means the
                // point lies within 1 of the circle of radius 3. For example, x = 2, y = 2, s =
                // 0.2 gives z = 0, u ≈ −0.17 and v ≈ 0.03, which is a hit.
                var u = Math.Sqrt(x * x + y * y) - 3;

                var v = z * z + u * u;
                if (v < 1)
                {
                    // found a hit
                    Add(ref sw, 1);

                    Add(ref swx, x);
                    Add(ref swy, y);
                    Add(ref swz, z);
                    // varw gets 1 like sw because the hit indicator squared is itself, so E[f²]
                    // equals E[f] for the weight.
                    Add(ref varw, 1);
                    Add(ref varx, x * x);
                    Add(ref vary, y * y);
                    Add(ref varz, z * z);
                }

                Interlocked.Increment(ref count);
            });

            // Example: N = 1,000,000 with 100,000 hits gives W ≈ 623.3 · 0.1 ≈ 62.3 and dW ≈ 623.3
            // · sqrt((0.1 − 0.01) / 1e6) ≈ 0.19.
            results.W = ((scale * sw) / iterations);
            results.X = ((scale * swx) / iterations);
            results.Y = ((scale * swy) / iterations);
            results.Z = ((scale * swz) / iterations);

            // This is the standard error of the mean, sqrt((E[f^2] - E[f]^2) / N), scaled by the
            // box volume.
            results.dW = scale * Math.Sqrt(((varw / iterations) - ((sw / iterations) * (sw / iterations))) / iterations);
            results.dX = scale * Math.Sqrt(((varx / iterations) - ((swx / iterations) * (swx / iterations))) / iterations);
            results.dY = scale * Math.Sqrt(((vary / iterations) - ((swy / iterations) * (swy / iterations))) / iterations);
            results.dZ = scale * Math.Sqrt(((varz / iterations) - ((swz / iterations) * (swz / iterations))) / iterations);
        }

        /// <summary>
        /// Computes the same estimate, but each iteration writes its own terms into row i of an N×8
        /// array instead of touching shared sums. The rows are reduced by SumIntermediate inside
        /// the localFinally delegate under a lock.
        /// </summary>
        public void CalculateParallelFor2(ResultsdotNet results)
        {
            var ss = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            var scale = 21 * ss;
            var iterations = results.Iterations;

            ResultsdotNet aggResults = new ResultsdotNet();

            // One row of eight doubles per iteration, so memory grows with N: 1,000,000 iterations
            // need about 64 MB. Columns are weight, x, y, z, then their squares.
            double[,] intermediateResults = new double[iterations, 8];

            object locker = new object();

            // The localInit delegate hands every task the same array, so rows are kept apart by
            // index i rather than by thread.
            Parallel.For(0, iterations, new ParallelOptions(), () => // Localization
            {
                return intermediateResults;
            },
            (i, loop, localState) => // Thread local aggregation
            {
                // Each body starts its per-sample sums at zero, so a row holds only that sample's
                // contribution, and a miss leaves a row of zeros.
                double wIN = 0;
                double xIN, yIN, sIN, zIN;

                double swxIN, swyIN, swzIN;
                swxIN = swyIN = swzIN = wIN;
                double varwIN, varxIN, varyIN, varzIN;
                varzIN = varyIN = varxIN = varwIN = wIN;

                xIN = 1 + 3.0 * ThreadSafeRandom.Instance.NextDouble(); // 1 < x < 4
                yIN = -3 + 7.0 * ThreadSafeRandom.Instance.NextDouble(); // -3 < y < 4
                sIN = 0.00135 + (ss) * ThreadSafeRandom.Instance.NextDouble();

                zIN = 0.2 * Math.Log(5 * sIN);
                var u = Math.Sqrt(xIN * xIN + yIN * yIN) - 3;

                var v = zIN * zIN + u * u;
                if (v < 1)
                {
                    // found a hit
                    wIN++;

                    swxIN += xIN;
                    swyIN += yIN;
                    swzIN += zIN;
                    varwIN = 1;
                    varxIN += xIN * xIN;
                    varyIN += yIN * yIN;
                    varzIN += zIN * zIN;
                }
                // Each iteration writes only row i, so no two iterations write the same cell.
                localState[i, 0] = wIN;
                localState[i, 1] = swxIN;
                localState[i, 2] = swyIN;
                localState[i, 3] = swzIN;
                localState[i, 4] = varwIN;
                localState[i, 5] = varxIN;
                localState[i, 6] = varyIN;
                localState[i, 7] = varzIN;

                return localState;
            },
            localState => // Aggregate thread locals
            {
                // The lock serializes the finally delegates. Each one sums the whole array rather
                // than only its own task's rows and overwrites aggResults, calling SumIntermediate
                // again for every field, so the array is scanned eight times per finally. Tasks
                // counts how many finally delegates ran.
                lock (locker)
                {
                    aggResults.W = this.SumIntermediate(localState).W;
                    aggResults.X = this.SumIntermediate(localState).X;
                    aggResults.Y = this.SumIntermediate(localState).Y;
                    aggResults.Z = this.SumIntermediate(localState).Z;

                    aggResults.dW = this.SumIntermediate(localState).dW;
                    aggResults.dX = this.SumIntermediate(localState).dX;
                    aggResults.dY = this.SumIntermediate(localState).dY;
                    aggResults.dZ = this.SumIntermediate(localState).dZ;

                    aggResults.Tasks++;
                }
            });

            // Here aggResults.dW..dZ hold sums of squares from columns 4–7, not errors, which is
            // why the lines below use them as E[f²] times N.
            results.W = (scale * aggResults.W) / iterations;
            results.X = (scale * aggResults.X) / iterations;
            results.Y = (scale * aggResults.Y) / iterations;
            results.Z = (scale * aggResults.Z) / iterations;

            results.dW = scale * Math.Sqrt(((aggResults.dW / iterations) - ((aggResults.W / iterations) * (aggResults.W / iterations))) / iterations);
            results.dX = scale * Math.Sqrt(((aggResults.dX / iterations) - ((aggResults.X / iterations) * (aggResults.X / iterations))) / iterations);
            results.dY = scale * Math.Sqrt(((aggResults.dY / iterations) - ((aggResults.Y / iterations) * (aggResults.Y / iterations))) / iterations);
            results.dZ = scale * Math.Sqrt(((aggResults.dZ / iterations) - ((aggResults.Z / iterations) * (aggResults.Z / iterations))) / iterations);
        }

        /// <summary>
        /// Sums each of the eight columns over all rows; Length / 8 is the row count because Length
        /// counts every element of the rectangular array. Columns 0–3 land in W, X, Y and Z and
        /// columns 4–7 in dW..dZ, so the dW..dZ fields of the returned object carry sums of
        /// squares.
        /// </summary>
        private ResultsdotNet SumIntermediate(double[,] intermediate)
        {
            ResultsdotNet results = new ResultsdotNet();

            for (int i = 0; i < intermediate.Length / 8; i++)
            {
                results.W += intermediate[i, 0];
                results.X += intermediate[i, 1];
                results.Y += intermediate[i, 2];
                results.Z += intermediate[i, 3];

                results.dW += intermediate[i, 4];
                results.dX += intermediate[i, 5];
                results.dY += intermediate[i, 6];
                results.dZ += intermediate[i, 7];
            }

            return results;
        }

        /// <summary>
        /// Computes the same estimate as CalculateParallelFor1, but splits the index range into
        /// ranges of N / 100, about 100 work items. Each worker runs a plain loop over its range,
        /// which avoids a delegate call per sample, while the shared sums are still updated through
        /// Add.
        /// </summary>
        public void CalculateChunked(ResultsdotNet results)
        {
            double sw = 0, swx = 0, swy = 0, swz = 0;

            double varw, varx, vary, varz;
            varw = varx = vary = varz = 0;
            var ss = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            var scale = 21 * ss;

            var iterations = results.Iterations;

            // Partitioner.Create throws when the range size is not positive, so with fewer than
            // 100 iterations N / 100 is zero and this call fails.
            var chunks = Partitioner.Create(0, iterations, iterations / 100);

            var count = 0L;
            Parallel.ForEach(chunks, chunkRange =>
            {
                // Item1 is inclusive and Item2 exclusive, and the ranges together cover 0 to N − 1
                // once.
                for (long i = chunkRange.Item1; i < chunkRange.Item2; i++)
                {
                    var x = 1 + 3.0 * ThreadSafeRandom.Instance.NextDouble(); // 1 < x < 4
                    var y = -3 + 7.0 * ThreadSafeRandom.Instance.NextDouble(); // -3 < y < 4
                    var s = 0.00135 + (ss) * ThreadSafeRandom.Instance.NextDouble();

                    var z = 0.2 * Math.Log(5 * s);
                    var u = Math.Sqrt(x * x + y * y) - 3;

                    var v = z * z + u * u;
                    if (v < 1)
                    {
                        // found a hit
                        Add(ref sw, 1);

                        Add(ref swx, x);
                        Add(ref swy, y);
                        Add(ref swz, z);
                        Add(ref varw, 1);
                        Add(ref varx, x * x);
                        Add(ref vary, y * y);
                        Add(ref varz, z * z);
                    }

                    Interlocked.Increment(ref count);
                }
            });

            results.W = ((scale * sw) / iterations);
            results.X = ((scale * swx) / iterations);
            results.Y = ((scale * swy) / iterations);
            results.Z = ((scale * swz) / iterations);

            results.dW = scale * Math.Sqrt(((varw / iterations) - ((sw / iterations) * (sw / iterations))) / iterations);
            results.dX = scale * Math.Sqrt(((varx / iterations) - ((swx / iterations) * (swx / iterations))) / iterations);
            results.dY = scale * Math.Sqrt(((vary / iterations) - ((swy / iterations) * (swy / iterations))) / iterations);
            results.dZ = scale * Math.Sqrt(((varz / iterations) - ((swz / iterations) * (swz / iterations))) / iterations);
        }

        /// <summary>
        /// Differs from CalculateChunked only in counting hits: sw is a long raised with
        /// Interlocked.Increment, an exact integer count, while the other sums still go through
        /// Add.
        /// </summary>
        public void CalculateInterlocked(ResultsdotNet results)
        {
            var sw = 0L;
            double swx, swy, swz, varw, varx, vary, varz;
            varw = varx = vary = varz = swx = swy = swz = 0;
            var ss = 0.2 * (Math.Exp(5) - Math.Exp(-5));
            var scale = 21 * ss;

            var iterations = results.Iterations;

            var chunks = Partitioner.Create(0, iterations, iterations / 100);

            var count = 0L;
            Parallel.ForEach(chunks, chunkRange =>
            {
                for (long i = chunkRange.Item1; i < chunkRange.Item2; i++)
                {
                    var x = 1 + 3.0 * ThreadSafeRandom.Instance.NextDouble(); // 1 < x < 4
                    var y = -3 + 7.0 * ThreadSafeRandom.Instance.NextDouble(); // -3 < y < 4
                    var s = 0.00135 + (ss) * ThreadSafeRandom.Instance.NextDouble();

                    var z = 0.2 * Math.Log(5 * s);
                    var u = Math.Sqrt(x * x + y * y) - 3;

                    var v = z * z + u * u;
                    if (v < 1)
                    {
                        // found a hit
                        Interlocked.Increment(ref sw);

                        Add(ref varw, 1);
                        Add(ref swx, x);
                        Add(ref swy, y);
                        Add(ref swz, z);
                        Add(ref varx, x * x);
                        Add(ref vary, y * y);
                        Add(ref varz, z * z);
                    }

                    Interlocked.Increment(ref count);
                }
            });

            results.W = ((scale * sw) / iterations);
            results.X = ((scale * swx) / iterations);
            results.Y = ((scale * swy) / iterations);
            results.Z = ((scale * swz) / iterations);

            // The casts to double keep sw / iterations from being integer division when iterations
            // is an integer type, which would truncate the hit fraction to 0.
            results.dW = scale * Math.Sqrt(((varw / iterations) - (((double)sw / iterations) * ((double)sw / iterations))) / iterations);
            results.dX = scale * Math.Sqrt(((varx / iterations) - ((swx / iterations) * (swx / iterations))) / iterations);
            results.dY = scale * Math.Sqrt(((vary / iterations) - ((swy / iterations) * (swy / iterations))) / iterations);
            results.dZ = scale * Math.Sqrt(((varz / iterations) - ((swz / iterations) * (swz / iterations))) / iterations);
        }

        /// <summary>
        /// Atomically adds value to a double, which Interlocked.Add does not support. It guesses
        /// the current value, tries to swap in guess + value, and on failure uses the value
        /// CompareExchange returned as the next guess. The first guess is 0, so a nonzero location
        /// costs one extra round, and under contention the loop repeats until no other thread wrote
        /// between read and swap. Returns the sum it stored.
        /// </summary>
        public static double Add(ref double location1, double value)
        {
            double newCurrentValue = 0;
            while (true)
            {
                double currentValue = newCurrentValue;
                double newValue = currentValue + value;
                newCurrentValue = Interlocked.CompareExchange(ref location1, newValue, currentValue);
                // CompareExchange returns the value it found at location1, so equality with the
                // guess means the swap took place.
                if (newCurrentValue == currentValue)
                    return newValue;
            }
        }
    }
}

/*
 * Runs each Monte Carlo integration path (plain C#, the native library through the wrapper or
 * P/Invoke, the thread pool, tasks and Parallel loops) and checks W, X, Y and Z against fixed
 * quadrature values, within five of each run's own reported errors. A ResultsdotNet carries the
 * requested Iterations in and is then checked against the count actually performed. Further tests
 * check that separate objects and runs draw different samples, and that parallel versions lose no
 * additions to shared sums.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ComponentCLR;
using Xunit;

namespace Montecarlo.Tests
{
    public class TorusMontecarloTests
    {
        /// <summary>
        /// Where this is split across ProcessorCount workers, the expected count drops the
        /// remainder. With 6 processors, 100000 becomes 16666 × 6 = 99996.
        /// </summary>
        const int Iterations = 100000;

        // The integral by quadrature; a Monte Carlo figure must lie within a few of its own errors.
        static void AssertNearIntegral(double W, double dW, double X, double dX, double Y, double dY, double Z, double dZ)
        {
            AssertNear(218.90, W, dW);
            AssertNear(517.88, X, dX);
            AssertNear(22.18, Y, dY);
            AssertNear(158.19, Z, dZ);
        }

        static void AssertNear(double expected, double actual, double error)
        {
            // A zero error would require exact equality and an infinite one would accept anything.
            // A NaN error fails both comparisons, so it is rejected too.
            Assert.True(error > 0 && error < double.PositiveInfinity, "error " + error);
            // For example, with W = 225.0 and dW = 2.0 the accepted range is 208.90 to 228.90, so
            // the value passes.
            Assert.InRange(actual, expected - 5 * error, expected + 5 * error);
        }

        static void AssertNearIntegral(ResultsdotNet r, long performed)
        {
            AssertNearIntegral(r.W, r.dW, r.X, r.dX, r.Y, r.dY, r.Z, r.dZ);
            Assert.Equal(performed, r.Iterations);
        }

        // Every hit adds 1 to both the weight sum and its sum of squares, so dW follows from W
        // alone; an addition that one thread loses to another breaks that.
        static void AssertNearIntegralWithNoAdditionLost(Action<ResultsdotNet> run)
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            run(r);
            AssertNearIntegral(r, Iterations);
            // The box volume is 21 × 0.2 × (e^5 − e^-5) ≈ 623.3, and hitRate is the fraction of
            // samples that landed inside.
            double volume = 21 * 0.2 * (Math.Exp(5) - Math.Exp(-5)), hitRate = r.W / volume;
            // This is the binomial error volume·sqrt(p(1−p)/N), compared to 9 decimal places. With
            // W = 218.90, p ≈ 0.351 and dW ≈ 0.94. A lost addition changes W and dW unequally and
            // breaks the match.
            Assert.Equal(volume * Math.Sqrt((hitRate - hitRate * hitRate) / Iterations), r.dW, 9);
        }

        [Fact]
        public void PureCSharp()
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            new TorusMontecarlodotNet().Calculate(r);
            AssertNearIntegral(r, Iterations);
        }

        [Fact]
        public void NativeThroughClrWrapper()
        {
            ResultsCLR r;
            using (TorusMontecarloCLR c = new TorusMontecarloCLR())
                r = c.Calculate(Iterations);
            AssertNearIntegral(r.W, r.dW, r.X, r.dX, r.Y, r.dY, r.Z, r.dZ);
        }

        [Fact]
        public void NativeObjectsCreatedTogetherDrawDifferentSamples()
        {
            // Both objects are created back to back. If their seeds were equal, the two X values
            // would be identical.
            using (TorusMontecarloCLR a = new TorusMontecarloCLR())
            using (TorusMontecarloCLR b = new TorusMontecarloCLR())
                Assert.NotEqual(a.Calculate(1000).X, b.Calculate(1000).X);
        }

        [Fact]
        public void CSharpOnThreadpool()
        {
            TorusMontecarloThreadpool t = new TorusMontecarloThreadpool();
            ResultsdotNet r = t.CalculateThreadpool(new ResultsdotNet { Iterations = Iterations });
            AssertNearIntegral(r, Iterations / Environment.ProcessorCount * Environment.ProcessorCount);
            // Short runs in a row start their workers within the same clock tick, yet each draws
            // its own samples.
            double[] xs = new double[10];
            for (int i = 0; i < xs.Length; i++)
                xs[i] = t.CalculateThreadpool(new ResultsdotNet { Iterations = 100 }).X;
            // The test passes only if all ten X values differ.
            Assert.Equal(xs.Length, xs.Distinct().Count());
        }

        [Fact]
        public void NativeOnThreadpool()
        {
            ResultsdotNet r = new TorusMontecarloThreadpool().CalculateThreadpoolPinvoke(new ResultsdotNet { Iterations = Iterations });
            AssertNearIntegral(r, Iterations / Environment.ProcessorCount * Environment.ProcessorCount);
        }

        [Fact]
        public void CSharpTasks()
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            new TorusMontecarloTask().Run(r, 4);
            AssertNearIntegral(r, Iterations);
            // A hundred tasks of one sample each: had they drawn the same sample, W would be 0 or
            // the whole box volume, 623.3.
            r = new ResultsdotNet { Iterations = 100 };
            new TorusMontecarloTask().Run(r, 100);
            // This range excludes both 0 and 623.3, the outcomes if every task drew the same
            // sample.
            Assert.InRange(r.W, 50, 400);
        }

        [Fact]
        public void NativeTasks()
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            new TorusMontecarloTask().RunPInvoke(r, Environment.ProcessorCount);
            AssertNearIntegral(r, Iterations / Environment.ProcessorCount * Environment.ProcessorCount);
        }

        [Fact]
        public void ParallelFor1()
        {
            AssertNearIntegralWithNoAdditionLost(new TorusMontecarloTpl().CalculateParallelFor1);
        }

        [Fact]
        public void ParallelFor2()
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            new TorusMontecarloTpl().CalculateParallelFor2(r);
            AssertNearIntegral(r, Iterations);
        }

        [Fact]
        public void ParallelForEachChunked()
        {
            AssertNearIntegralWithNoAdditionLost(new TorusMontecarloTpl().CalculateChunked);
        }

        [Fact]
        public void ParallelForEachInterlocked()
        {
            AssertNearIntegralWithNoAdditionLost(new TorusMontecarloTpl().CalculateInterlocked);
        }

        [Fact]
        public void AddLosesNoConcurrentAddition()
        {
            double total = 0;
            // Each of the 100000 concurrent calls adds 1 to one shared double. Integers this small
            // are exact in a double, so any lost update shows as a total below 100000.
            Parallel.For(0, 100000, i => TorusMontecarloTpl.Add(ref total, 1));
            Assert.Equal(100000, total);
        }
    }
}

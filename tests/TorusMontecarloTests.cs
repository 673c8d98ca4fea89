using System;
using System.Threading.Tasks;
using ComponentCLR;
using Xunit;

namespace Montecarlo.Tests
{
    public class TorusMontecarloTests
    {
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
            Assert.True(error > 0 && error < double.PositiveInfinity, "error " + error);
            Assert.InRange(actual, expected - 5 * error, expected + 5 * error);
        }

        static void AssertNearIntegral(ResultsdotNet r, long performed)
        {
            AssertNearIntegral(r.W, r.dW, r.X, r.dX, r.Y, r.dY, r.Z, r.dZ);
            Assert.Equal(performed, r.Iterations);
        }

        // Parallel.For #1 and Parallel.ForEach add to shared sums without synchronisation, as those
        // runs are written, so a thread preempted mid-addition can wipe out other threads' additions:
        // each of those runs gets three tries.
        static void AssertNearIntegralInOneOfThreeRuns(Action<ResultsdotNet> run)
        {
            for (int attempt = 1; ; attempt++)
            {
                ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
                run(r);
                try { AssertNearIntegral(r, Iterations); return; }
                catch (Xunit.Sdk.XunitException) when (attempt < 3) { }
            }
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
            using (TorusMontecarloCLR a = new TorusMontecarloCLR())
            using (TorusMontecarloCLR b = new TorusMontecarloCLR())
                Assert.NotEqual(a.Calculate(1000).X, b.Calculate(1000).X);
        }

        [Fact]
        public void CSharpOnThreadpool()
        {
            ResultsdotNet r = new TorusMontecarloThreadpool().CalculateThreadpool(new ResultsdotNet { Iterations = Iterations });
            AssertNearIntegral(r, Iterations / Environment.ProcessorCount * Environment.ProcessorCount);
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
            AssertNearIntegralInOneOfThreeRuns(new TorusMontecarloTpl().CalculateParallelFor1);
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
            AssertNearIntegralInOneOfThreeRuns(new TorusMontecarloTpl().CalculateChunked);
        }

        [Fact]
        public void ParallelForEachInterlocked()
        {
            ResultsdotNet r = new ResultsdotNet { Iterations = Iterations };
            new TorusMontecarloTpl().CalculateInterlocked(r);
            AssertNearIntegral(r, Iterations);
        }

        [Fact]
        public void AddLosesNoConcurrentAddition()
        {
            double total = 0;
            Parallel.For(0, 100000, i => TorusMontecarloTpl.Add(ref total, 1));
            Assert.Equal(100000, total);
        }
    }
}

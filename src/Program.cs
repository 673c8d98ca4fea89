/*
 * Runs the same torus Monte Carlo calculation through each implementation in turn and prints the
 * time and results of each: a managed single-threaded loop, the C++ wrapper from ComponentCLR, a
 * native object reached by P/Invoke, then thread pool, Task, Parallel.For and P/Invoke-on-worker
 * variants. One Stopwatch and one iteration count serve every run. Each section creates a fresh
 * results object whose Iterations field is the request going in and, for most runs, the count
 * performed coming out. Sections run strictly one after another, so each timing covers only its
 * own calculation.
 */
using ComponentCLR;
using System;
using System.Diagnostics;

namespace Montecarlo
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("Benchmarking different options for implementing Montecarlo routines on Windows");
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Single Threaded Techniques");
            Console.WriteLine();
           

            //C# benchmark
            //Load the threadsafe random class wih a run before commencing the timing
            ThreadSafeRandom.Instance.NextDouble();
            // Ten million samples for every run. The split runs divide this by their worker count
            // with integer division, so any remainder is not sampled; for example, 10,000,000 over
            // 3 workers gives 3,333,333 each and Performed=9,999,999.
            int iterations = 10000000;
            // Shared by all sections. Stop only pauses it, so each section must Reset before the
            // next Start, or the next time would include the earlier ones.
            Stopwatch sw = new Stopwatch();
            Console.WriteLine("\nTesting pure C# montecarlo:");
            TorusMontecarlodotNet t = new TorusMontecarlodotNet();
            // Calculate reads Iterations as the sample count and writes W through dZ back into
            // this same object. It does not change Iterations, so Performed echoes the request.
            ResultsdotNet results = new ResultsdotNet { Iterations = iterations};
            sw.Start();
            t.Calculate(results);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", results.W, results.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", results.X, results.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", results.Y, results.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", results.Z, results.dZ));
            Console.WriteLine(string.Format("Performed={0}", results.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C++ benchmark with CLR wrapper
            Console.WriteLine("\nTesting C++ with CLR wrapper montecarlo:");
            // Declared outside the using block so it is still in scope for printing after the
            // wrapper is disposed.
            ResultsCLR r;
            // Construction and disposal sit outside the Start/Stop pair, so only the Calculate
            // call is timed.
            using (TorusMontecarloCLR c = new TorusMontecarloCLR())
            {
                sw.Start();
                r = c.Calculate(iterations);
                sw.Stop();
            }
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r.W, r.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r.X, r.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r.Y, r.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r.Z, r.dZ));
            //reset the stopwatch
            sw.Reset();

            //C++ benchmark with native PInvoke
            Console.WriteLine("\nTesting OO PInvoke montecarlo:");
            // Returns a handle to a native object that must be passed to Calculate and then
            // released by DisposeTorusMontecarlo. Here the release happens after Stop, so it is
            // not timed.
            IntPtr pointerToV = TorusMontecarloPInvoke.CreateTorusMontecarlo();
            // The eight outputs start at zero because ref arguments must be definitely assigned;
            // the native call writes the estimates and their errors into them. No Performed line
            // follows, since this call reports no count.
            double W = 0.0;
            double dW = 0.0;
            double X = 0.0;
            double dX = 0.0;
            double Y = 0.0;
            double dY = 0.0;
            double Z = 0.0;
            double dZ = 0.0;
            sw.Start();
            TorusMontecarloPInvoke.Calculate(pointerToV, iterations, ref W, ref dW, ref X, ref dX, ref Y, ref dY, ref Z, ref dZ);
            sw.Stop();
            TorusMontecarloPInvoke.DisposeTorusMontecarlo(pointerToV);
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", W, dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", X, dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", Y, dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", Z, dZ));

            //reset the stopwatch
            sw.Reset();
            Console.WriteLine();
            Console.WriteLine();
            Console.WriteLine("Multi Threaded Techniques");
            Console.WriteLine();

            //C# ThreadPool benchmark
            Console.WriteLine("\nTesting pure C# Threadpool montecarlo:");
            // CalculateThreadpool splits Iterations evenly over Environment.ProcessorCount pool
            // work items. It returns this same object, overwritten with the averaged results and
            // the summed count the workers performed.
            ResultsdotNet r3 = new ResultsdotNet { Iterations = iterations };
            TorusMontecarloThreadpool t3 = new TorusMontecarloThreadpool();
            sw.Start();
            r3 = t3.CalculateThreadpool(r3);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r3.W, r3.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r3.X, r3.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r3.Y, r3.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r3.Z, r3.dZ));
            Console.WriteLine(string.Format("Performed={0}", r3.Iterations));
            //reset the stopwatch
            sw.Reset();


            //C# Task benchmark
            Console.WriteLine("\nTesting Task C# montecarlo:");
            TorusMontecarloTask t2 = new TorusMontecarloTask();
            ResultsdotNet r2 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            // A fixed four partitions regardless of core count, so each task runs 2,500,000
            // samples.
            t2.Run(r2, 4);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r2.W, r2.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r2.X, r2.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r2.Y, r2.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r2.Z, r2.dZ));
            Console.WriteLine(string.Format("Performed={0}", r2.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# Parallel For planned benchmark
            Console.WriteLine("\nTesting pure C# Parallel.For #1 montecarlo:");
            ResultsdotNet r5 = new ResultsdotNet { Iterations = iterations };
            // One TorusMontecarloTpl instance is reused for the two Parallel.For, chunked and
            // Interlocked runs.
            TorusMontecarloTpl t5 = new TorusMontecarloTpl();
            sw.Start();
            t5.CalculateParallelFor1(r5);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r5.W, r5.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r5.X, r5.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r5.Y, r5.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r5.Z, r5.dZ));
            Console.WriteLine(string.Format("Performed={0}", r5.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# Parallel For with thread local state benchmark
            Console.WriteLine("\nTesting pure C# Parallel.For #2 montecarlo:");
            ResultsdotNet r9 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            t5.CalculateParallelFor2(r9);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r9.W, r9.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r9.X, r9.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r9.Y, r9.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r9.Z, r9.dZ));
            Console.WriteLine(string.Format("Performed={0}", r9.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# Parallel For chunked benchmark
            Console.WriteLine("\nTesting pure C# Parallel.ForEach montecarlo:");
            ResultsdotNet r6 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            t5.CalculateChunked(r6);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r6.W, r6.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r6.X, r6.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r6.Y, r6.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r6.Z, r6.dZ));
            Console.WriteLine(string.Format("Performed={0}", r6.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# Parallel For non partitioned benchmark
            Console.WriteLine("\nTesting pure C# Parallel.ForEach Interlocked montecarlo:");
            ResultsdotNet r7 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            t5.CalculateInterlocked(r7);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r7.W, r7.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r7.X, r7.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r7.Y, r7.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r7.Z, r7.dZ));
            Console.WriteLine(string.Format("Performed={0}", r7.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# ThreadPool with PInvoke benchmark
            Console.WriteLine("\nTesting OO PInvoke on Threadpool montecarlo:");
            ResultsdotNet r8 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            // Reuses t3; each pool work item creates, uses and disposes its own native object, so
            // no handle is shared between threads. The native call reports no count, so each
            // worker's share stays as set and Performed is that share times the processor count.
            r8 = t3.CalculateThreadpoolPinvoke(r8);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r8.W, r8.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r8.X, r8.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r8.Y, r8.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r8.Z, r8.dZ));
            Console.WriteLine(string.Format("Performed={0}", r8.Iterations));
            //reset the stopwatch
            sw.Reset();

            //C# Task with PInvoke benchmark
            Console.WriteLine("\nTesting OO PInvoke Task montecarlo:");
            ResultsdotNet r4 = new ResultsdotNet { Iterations = iterations };
            sw.Start();
            // Partitions follow the processor count here, unlike the fixed four of the managed
            // Task run; on 8 processors each task runs 1,250,000 samples through its own native
            // object.
            t2.RunPInvoke(r4, Environment.ProcessorCount);
            sw.Stop();
            Console.WriteLine(string.Format("Time taken for {0} iterations = {1} ms", iterations, sw.ElapsedMilliseconds));
            Console.WriteLine(string.Format("W={0}, dW={1}", r4.W, r4.dW));
            Console.WriteLine(string.Format("X={0}, dX={1}", r4.X, r4.dX));
            Console.WriteLine(string.Format("Y={0}, dY={1}", r4.Y, r4.dY));
            Console.WriteLine(string.Format("Z={0}, dZ={1}", r4.Z, r4.dZ));
            Console.WriteLine(string.Format("Performed={0}", r4.Iterations));

            // Blocks on a line of input so the console window stays open to read the figures.
            Console.WriteLine("Press <ENTER> to exit");
            Console.ReadLine();

        } 
    }
}

/*
 * Provides one process-wide Random seeded from Environment.TickCount, created through the nested
 * class's static initializer and guarded by a lock so concurrent NextDouble calls take turns on
 * it.
 */
using System;

namespace Montecarlo
{
    public class ThreadSafeRandom
    {
        private ThreadSafeRandom() 
        {
            r = new Random(Environment.TickCount);
        }

        public static ThreadSafeRandom Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        public double NextDouble()
        {
            lock(r)
            {
                return r.NextDouble();   
            }
        }

        private class Nested
        {
            internal static readonly ThreadSafeRandom instance = new ThreadSafeRandom();
        }

        private Random r;  
    }
}

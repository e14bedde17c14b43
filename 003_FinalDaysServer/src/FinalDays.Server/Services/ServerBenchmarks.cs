/*
 * Holds the server's named timing benchmarks in static fields for direct access. Initialise must
 * run before use; it registers each benchmark by name in the caller's dictionary, nesting NetSend,
 * Physics and Bots under Update.
 */
using System.Collections.Generic;
using FinalDays.Common.Models;

namespace FinalDays.Server.Services
{
    internal static class ServerBenchmarks
    {
        /// <summary>
        /// Each benchmark's predicate reads this field when it is called, so flipping it switches
        /// all of them together.
        /// </summary>
        public static bool IsEnabled;

        public static Benchmark NetRead;

        public static Benchmark Update;
        public static Benchmark NetSend;
        public static Benchmark Physics;
        public static Benchmark Bots;

        public static void Initialise(IDictionary<string, Benchmark> benchmarks)
        {
            NetRead = AddBenchmark(benchmarks, "NetRead");

            Update = AddBenchmark(benchmarks, "Update");
            NetSend = AddBenchmark(benchmarks, "NetSend", Update);
            Physics = AddBenchmark(benchmarks, "Physics", Update);
            Bots = AddBenchmark(benchmarks, "Bots", Update);
        }

        private static Benchmark AddBenchmark(IDictionary<string, Benchmark> benchmarks, string name, Benchmark parent = null)
        {
            var benchmark = new Benchmark(name, parent, () => IsEnabled);

            benchmarks.Add(name, benchmark);

            return benchmark;
        }
    }
}

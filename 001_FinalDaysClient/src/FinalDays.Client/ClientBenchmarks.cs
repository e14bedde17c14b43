using System.Collections.Generic;
using FinalDays.Common.Models;

namespace FinalDays.Client
{
    internal static class ClientBenchmarks
    {
        public static bool IsEnabled;

        public static readonly IDictionary<string, Benchmark> Benchmarks = new Dictionary<string, Benchmark>();

        public static Benchmark Update;
        public static Benchmark UpdateDuration;
        public static Benchmark UpdateLighting;
        public static Benchmark FrameDuration;

        public static Benchmark Draw;
        public static Benchmark DrawPresent;
        public static Benchmark AllWorldsDraw;
        public static Benchmark WorldRender;
        public static Benchmark RenderLighting;
        public static Benchmark RenderLightingLower;
        public static Benchmark RenderLightingUpper;
        public static Benchmark RenderLightingFov;
        public static Benchmark BlurLighting;
        public static Benchmark WorldDraw;
        public static Benchmark DrawTiles;
        public static Benchmark DrawSplats;
        public static Benchmark DrawObjects;
        public static Benchmark DrawLighting;
        public static Benchmark DrawUi;
        public static Benchmark DrawCrosshair;
        public static Benchmark DrawMiniMap;
        public static Benchmark DrawInfo;
        public static Benchmark DrawDebug;

        public static void Initialise()
        {
            if (Benchmarks.Count > 0)
            {
                return;
            }

            FrameDuration = AddBenchmark("FrameDuration");

            Update = AddBenchmark("Update");
            UpdateDuration = AddBenchmark("UpdateDuration");

            Draw = AddBenchmark("Draw");
            AllWorldsDraw = AddBenchmark("AllWorldsDraw", Draw);
            WorldRender = AddBenchmark("WorldRender", AllWorldsDraw);
            RenderLighting = AddBenchmark("RenderLighting", WorldRender);
            UpdateLighting = AddBenchmark("UpdateLighting", RenderLighting);
            RenderLightingLower = AddBenchmark("RenderLightingLower", RenderLighting);
            RenderLightingUpper = AddBenchmark("RenderLightingUpper", RenderLighting);
            RenderLightingFov = AddBenchmark("RenderLightingFov", RenderLighting);
            BlurLighting = AddBenchmark("BlurLighting", RenderLighting);
            WorldDraw = AddBenchmark("WorldDraw", AllWorldsDraw);
            DrawTiles = AddBenchmark("DrawTiles", WorldDraw);
            DrawSplats = AddBenchmark("DrawSplats", WorldDraw);
            DrawObjects = AddBenchmark("DrawObjects", WorldDraw);
            DrawLighting = AddBenchmark("DrawLighting", WorldDraw);
            DrawUi = AddBenchmark("DrawUi", WorldDraw);
            DrawCrosshair = AddBenchmark("DrawCrosshair", DrawUi);
            DrawMiniMap = AddBenchmark("DrawMiniMap", DrawUi);
            DrawInfo = AddBenchmark("DrawInfo", DrawUi);
            DrawDebug = AddBenchmark("DrawDebug", DrawUi);
            DrawPresent = AddBenchmark("DrawPresent", Draw);
        }

        private static Benchmark AddBenchmark(string name, Benchmark parent = null)
        {
            var benchmark = new Benchmark(name, parent, () => IsEnabled);

            Benchmarks.Add(name, benchmark);

            return benchmark;
        }
    }
}

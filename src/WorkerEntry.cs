/*
 * Runs as a worker process that analyzes one mod's mod.js and reports on standard output. Each
 * progress snapshot goes out as its own JSON line, and the final envelope follows as the last
 * line. args[0] is not read here; args[1] is the mod folder, and args[2] and args[3] are optional.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace D2RMMVanillaRefManager
{
    internal static class WorkerEntry
    {
        public static int Run(string[] args)
        {
            var stopwatch = Stopwatch.StartNew();
            var envelope = new WorkerEnvelope();
            try
            {
                string modPath = args[1];
                string dataRoot = args.Length > 2 ? args[2] : string.Empty;
                // Deep mode is enabled only when the fourth argument is exactly "deep", compared
                // ordinally and case-sensitively.
                bool deepMode = args.Length > 3 && string.Equals(args[3], "deep", StringComparison.Ordinal);
                string source = File.ReadAllText(Path.Combine(modPath, "mod.js"), Encoding.UTF8);
                var analyzer = new JsVanillaAnalyzer(modPath, dataRoot, deepMode, snapshot => Console.Out.WriteLine(JsonSerializer.Serialize(snapshot)));
                envelope.Analysis = analyzer.Analyze(source);
                envelope.Success = true;
            }
            catch (Exception ex)
            {
                // Any failure lands here, including a missing args[1] or a missing mod.js. The
                // envelope then carries only the message, and the exit code is 1.
                envelope.Error = ex.Message;
            }
            envelope.DurationMs = stopwatch.ElapsedMilliseconds;
            Console.Out.WriteLine(JsonSerializer.Serialize(envelope));
            Console.Out.Flush();
            return envelope.Success ? 0 : 1;
        }
    }
}

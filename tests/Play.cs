using System.Collections.Generic;
using System.Linq;
using Celeste;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AbandonedFactoryHelper.Tests {
    // Runs a scenario as the example does: the mod loaded from everest.yaml, the area entered through LevelEnter.Go,
    // the scenario's input stepped frame by frame. Returns the trace.
    public static class Play {
        public static List<string> Run(string scenario) {
            Trace.Echo = false;
            Host.Start(scenario);
            Host.RunScript();
            return Trace.Lines;
        }

        public static bool Has(string line) => Trace.Lines.Contains(line);

        public static int Count(string prefix) => Trace.Lines.Count(l => l.StartsWith(prefix));
    }
}

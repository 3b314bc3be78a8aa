// Stand-in host's trace: what the game would show or play, printed as lines (the example prints them, tests read them).
using System;
using System.Collections.Generic;

namespace Celeste {
    public static class Trace {
        public static readonly List<string> Lines = new List<string>();
        public static bool Echo = true;

        public static void Log(string line) {
            Lines.Add(line);
            if (Echo)
                Console.WriteLine(line);
        }
    }
}

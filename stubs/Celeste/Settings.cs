// Stand-in for Celeste's Settings: the bindings the host holds down frame by frame, and the options src reads.
using Monocle;

namespace Celeste {
    public class Settings {
        public static Settings Instance = new Settings();

        public Binding Left = new Binding(), Right = new Binding(), Up = new Binding(), Down = new Binding();
        public Binding Jump = new Binding(), Dash = new Binding(), Grab = new Binding(), Talk = new Binding();
        public Binding Confirm = new Binding(), Cancel = new Binding(), Pause = new Binding(), ESC = new Binding();
        public bool DisableFlashes;

        public Binding[] All => new[] { Left, Right, Up, Down, Jump, Dash, Grab, Talk, Confirm, Cancel, Pause, ESC };
    }
}

// Stand-in for Monocle's input: Binding (held state set by the host), virtual buttons and axes, and MInput.Update.
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    // A control binding; the host sets Held each frame before Engine.Step.
    public class Binding {
        public bool Held;
    }

    public abstract class VirtualInput {
        public VirtualInput() {
            MInput.VirtualInputs.Add(this);
        }

        public abstract void Update();
    }

    public static class MInput {
        public static bool Disabled;
        public static readonly List<VirtualInput> VirtualInputs = new List<VirtualInput>();

        public static void Update() {
            foreach (VirtualInput input in VirtualInputs.ToArray())
                input.Update();
        }
    }

    // Pressed is true on the first frame the binding is held, and stays true for BufferTime seconds while it is
    // held (until consumed).
    public class VirtualButton : VirtualInput {
        public Binding Binding;
        public float BufferTime;
        private bool held, wasHeld, consumed;
        private float bufferCounter;

        public VirtualButton(Binding binding, int gamepadIndex, float bufferTime, float triggerThreshold) {
            Binding = binding;
            BufferTime = bufferTime;
        }

        public override void Update() {
            consumed = false;
            wasHeld = held;
            held = Binding != null && Binding.Held;
            bufferCounter -= Engine.DeltaTime;
            if (held && !wasHeld)
                bufferCounter = BufferTime;
            if (!held)
                bufferCounter = 0f;
        }

        public bool Check => !MInput.Disabled && held;
        public bool Pressed => !MInput.Disabled && !consumed && (bufferCounter > 0f || (held && !wasHeld));

        public void ConsumeBuffer() => bufferCounter = 0f;

        public void ConsumePress() {
            bufferCounter = 0f;
            consumed = true;
        }
    }

    // Value is set by the host (-1, 0 or 1); it reads 0 while MInput.Disabled.
    public class VirtualIntegerAxis : VirtualInput {
        private int value;

        public int Value {
            get => MInput.Disabled ? 0 : value;
            set => this.value = value;
        }

        public override void Update() { }
    }

    // Value is set by the host; it reads zero while MInput.Disabled.
    public class VirtualJoystick : VirtualInput {
        private Vector2 value;

        public Vector2 Value {
            get => MInput.Disabled ? Vector2.Zero : value;
            set => this.value = value;
        }

        public override void Update() { }
    }
}

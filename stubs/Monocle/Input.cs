// Stand-in for Monocle's input: Binding (held state set by the host), virtual buttons and axes, and MInput.Update.
using System;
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

        public void Deregister() => MInput.VirtualInputs.Remove(this);

        public abstract void Update();
    }

    public static class MInput {
        public static bool Disabled;
        public static bool ControllerHasFocus;
        public static readonly List<VirtualInput> VirtualInputs = new List<VirtualInput>();

        public static void Update() {
            foreach (VirtualInput input in VirtualInputs.ToArray())
                input.Update();
        }
    }

    // Pressed is true on the first frame the binding is held, and stays true for BufferTime seconds while it is
    // held (until consumed); Repeating fires while held once SetRepeat was called.
    public class VirtualButton : VirtualInput {
        public Binding Binding;
        public int GamepadIndex;
        public float BufferTime;
        public float Threshold;
        public bool Repeating { get; private set; }
        private bool held, wasHeld, consumed, canRepeat;
        private float bufferCounter, firstRepeatTime, multiRepeatTime, repeatCounter;

        public VirtualButton(Binding binding, int gamepadIndex, float bufferTime, float triggerThreshold) {
            Binding = binding;
            GamepadIndex = gamepadIndex;
            BufferTime = bufferTime;
            Threshold = triggerThreshold;
        }

        public VirtualButton(Binding binding, float bufferTime) : this(binding, 0, bufferTime, 0f) { }

        public VirtualButton(float bufferTime = 0f) : this(new Binding(), 0, bufferTime, 0f) { }

        public void SetRepeat(float repeatTime) => SetRepeat(repeatTime, repeatTime);

        public void SetRepeat(float firstRepeatTime, float multiRepeatTime) {
            this.firstRepeatTime = firstRepeatTime;
            this.multiRepeatTime = multiRepeatTime;
            canRepeat = firstRepeatTime > 0f;
            if (!canRepeat)
                Repeating = false;
        }

        public override void Update() {
            consumed = false;
            wasHeld = held;
            held = Binding != null && Binding.Held;
            bufferCounter -= Engine.DeltaTime;
            if (held && !wasHeld)
                bufferCounter = BufferTime;
            if (!held) {
                Repeating = false;
                repeatCounter = 0f;
                bufferCounter = 0f;
            } else if (canRepeat) {
                Repeating = false;
                if (repeatCounter == 0f)
                    repeatCounter = firstRepeatTime;
                else {
                    repeatCounter -= Engine.DeltaTime;
                    if (repeatCounter <= 0f) {
                        Repeating = true;
                        repeatCounter = multiRepeatTime;
                    }
                }
            }
        }

        public bool Check => !MInput.Disabled && held;
        public bool Pressed => !MInput.Disabled && !consumed && (bufferCounter > 0f || Repeating || (held && !wasHeld));
        public bool Released => !MInput.Disabled && !held && wasHeld;

        public void ConsumeBuffer() => bufferCounter = 0f;

        public void ConsumePress() {
            bufferCounter = 0f;
            consumed = true;
        }

        public static implicit operator bool(VirtualButton button) => button.Check;
    }

    // Value is set by the host (-1, 0 or 1); it reads 0 while MInput.Disabled.
    public class VirtualIntegerAxis : VirtualInput {
        public int PreviousValue { get; private set; }
        private int value, lastValue;

        public int Value {
            get => MInput.Disabled ? 0 : value;
            set => this.value = value;
        }

        public override void Update() {
            PreviousValue = lastValue;
            lastValue = Value;
        }

        public static implicit operator int(VirtualIntegerAxis axis) => axis.Value;
    }

    // Value is set by the host; it reads zero while MInput.Disabled.
    public class VirtualJoystick : VirtualInput {
        public Vector2 PreviousValue { get; private set; }
        private Vector2 value, lastValue;

        public Vector2 Value {
            get => MInput.Disabled ? Vector2.Zero : value;
            set => this.value = value;
        }

        public override void Update() {
            PreviousValue = lastValue;
            lastValue = Value;
        }

        public static implicit operator Vector2(VirtualJoystick joystick) => joystick.Value;
    }
}

// Stand-in for Monocle's logic components: Coroutine, Tween, SineWave and StateMachine.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    // Runs an IEnumerator one step per frame: a yielded float or int waits that many seconds, a yielded
    // IEnumerator runs nested to its end first, anything else waits one frame.
    public class Coroutine : Component {
        public bool RemoveOnComplete = true;
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public Coroutine(bool removeOnComplete = true) : base(false, false) {
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update() {
            if (waitTimer > 0f) {
                // Waits always count down by the scaled DeltaTime. Monocle's Coroutine can count
                // by RawDeltaTime instead when its UseRawDeltaTime is set.
                waitTimer -= Engine.DeltaTime;
            } else if (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                if (now.MoveNext()) {
                    if (now.Current is int i)
                        waitTimer = i;
                    else if (now.Current is float f)
                        waitTimer = f;
                    else if (now.Current is IEnumerator nested)
                        enumerators.Push(nested);
                } else {
                    enumerators.Pop();
                    if (enumerators.Count == 0) {
                        Active = false;
                        if (RemoveOnComplete)
                            RemoveSelf();
                    }
                }
            }
        }
    }

    public class Tween : Component {
        // The code only makes one-shot tweens: each runs once, forwards, and removes itself.
        public enum TweenMode { Oneshot }

        public Ease.Easer Easer;
        public Action<Tween> OnUpdate, OnComplete;
        public float Duration { get; private set; }
        public float TimeLeft { get; private set; }
        public float Percent { get; private set; }
        public float Eased { get; private set; }

        public Tween() : base(false, false) { }

        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false) {
            Tween tween = new Tween();
            tween.Init(easer, duration, start);
            return tween;
        }

        private void Init(Ease.Easer easer, float duration, bool start) {
            if (duration <= 0f)
                duration = 1E-06f;
            Easer = easer;
            Duration = duration;
            TimeLeft = 0f;
            Percent = 0f;
            Active = false;
            if (start)
                Start();
        }

        public override void Update() {
            // This always steps by the scaled DeltaTime. Monocle's Tween steps by RawDeltaTime
            // when its UseRawDeltaTime is set.
            TimeLeft -= Engine.DeltaTime;
            Percent = 1f - Math.Max(0f, TimeLeft) / Duration;
            Eased = Easer != null ? Easer(Percent) : Percent;
            OnUpdate?.Invoke(this);
            if (TimeLeft <= 0f) {
                TimeLeft = 0f;
                OnComplete?.Invoke(this);
                Active = false;
                RemoveSelf();
            }
        }

        public void Start() {
            TimeLeft = Duration;
            Eased = Percent = 0f;
            Active = true;
        }

        // Everest's helper: waits (as a coroutine) while the tween runs.
        public IEnumerator Wait() {
            while (Active)
                yield return null;
        }
    }

    public class SineWave : Component {
        public float Frequency = 1f;
        public float Value { get; private set; }
        private float counter;

        public SineWave() : base(true, false) { }

        public SineWave(float frequency, float offset = 0f) : this() {
            Frequency = frequency;
            Counter = offset;
        }

        public float Counter {
            get => counter;
            set {
                counter = (value + MathHelper.TwoPi * 4f) % (MathHelper.TwoPi * 4f);
                Value = (float)Math.Sin(counter);
            }
        }

        public override void Update() {
            // The step here is only frequency times DeltaTime. Monocle's SineWave also scales it
            // by a Rate field and afterwards passes Value to an OnUpdate callback, and neither
            // exists in this stub.
            Counter += MathHelper.TwoPi * Frequency * Engine.DeltaTime;
        }

        public SineWave Randomize() {
            Counter = Calc.Random.NextFloat() * MathHelper.TwoPi * 2f;
            return this;
        }
    }

    // States are indexes; each may have an update (returns the next state), a begin and an end. Nothing gives a
    // state a coroutine, so none is run; the coroutines array stays because the mod's AddState resizes it through DynData.
    public class StateMachine : Component {
        private int state;
        private Action[] begins;
        private Func<int>[] updates;
        private Action[] ends;
        private Func<IEnumerator>[] coroutines;

        public bool Locked;
        public int PreviousState { get; private set; }

        public StateMachine(int maxStates = 10) : base(true, false) {
            PreviousState = state = -1;
            begins = new Action[maxStates];
            updates = new Func<int>[maxStates];
            ends = new Action[maxStates];
            coroutines = new Func<IEnumerator>[maxStates];
        }

        public override void Added(Entity entity) {
            base.Added(entity);
            if (Entity.Scene != null && state == -1)
                State = 0;
        }

        public override void EntityAdded(Scene scene) {
            base.EntityAdded(scene);
            if (state == -1)
                State = 0;
        }

        public int State {
            get => state;
            set {
                if (Locked || state == value)
                    return;
                ChangeTo(value);
            }
        }

        private void ChangeTo(int value) {
            if (value < 0 || value >= updates.Length)
                throw new Exception("StateMachine state out of range: " + value);
            PreviousState = state;
            state = value;
            if (PreviousState != -1 && PreviousState < ends.Length)
                ends[PreviousState]?.Invoke();
            if (state < begins.Length)
                begins[state]?.Invoke();
        }

        public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null) {
            updates[state] = onUpdate;
            begins[state] = begin;
            ends[state] = end;
            coroutines[state] = coroutine;
        }

        public override void Update() {
            if (state >= 0 && state < updates.Length && updates[state] != null)
                State = updates[state]();
        }
    }
}

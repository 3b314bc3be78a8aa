// Stand-in for Monocle's logic components: Coroutine, Tween, Alarm, SineWave, Wiggler, Shaker and StateMachine.
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Monocle {
    // Runs an IEnumerator one step per frame: a yielded float or int waits that many seconds, a yielded
    // IEnumerator runs nested to its end first, anything else waits one frame.
    public class Coroutine : Component {
        public bool Finished { get; private set; }
        public bool RemoveOnComplete = true;
        public bool UseRawDeltaTime;
        private readonly Stack<IEnumerator> enumerators = new Stack<IEnumerator>();
        private float waitTimer;
        private bool ended;

        public Coroutine(IEnumerator functionCall, bool removeOnComplete = true) : base(true, false) {
            enumerators.Push(functionCall);
            RemoveOnComplete = removeOnComplete;
        }

        public Coroutine(bool removeOnComplete = true) : base(false, false) {
            RemoveOnComplete = removeOnComplete;
        }

        public override void Update() {
            ended = false;
            if (waitTimer > 0f) {
                waitTimer -= UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
            } else if (enumerators.Count > 0) {
                IEnumerator now = enumerators.Peek();
                if (now.MoveNext() && !ended) {
                    if (now.Current is int i)
                        waitTimer = i;
                    else if (now.Current is float f)
                        waitTimer = f;
                    else if (now.Current is IEnumerator nested)
                        enumerators.Push(nested);
                } else if (!ended) {
                    enumerators.Pop();
                    if (enumerators.Count == 0) {
                        Finished = true;
                        Active = false;
                        if (RemoveOnComplete)
                            RemoveSelf();
                    }
                }
            }
        }

        public void Cancel() {
            Active = false;
            Finished = true;
            waitTimer = 0f;
            enumerators.Clear();
            ended = true;
        }

        public void Replace(IEnumerator functionCall) {
            Active = true;
            Finished = false;
            waitTimer = 0f;
            enumerators.Clear();
            enumerators.Push(functionCall);
            ended = true;
        }
    }

    public class Tween : Component {
        public enum TweenMode { Persist, Oneshot, Looping, YoyoOneshot, YoyoLooping }

        public Ease.Easer Easer;
        public Action<Tween> OnUpdate, OnComplete, OnStart;
        public bool UseRawDeltaTime;
        public TweenMode Mode { get; private set; }
        public float Duration { get; private set; }
        public float TimeLeft { get; private set; }
        public float Percent { get; private set; }
        public float Eased { get; private set; }
        public bool Reverse { get; private set; }
        private bool startedReversed;

        public Tween() : base(false, false) { }

        public static Tween Create(TweenMode mode, Ease.Easer easer = null, float duration = 1f, bool start = false) {
            Tween tween = new Tween();
            tween.Init(mode, easer, duration, start);
            return tween;
        }

        public static Tween Set(Entity entity, TweenMode tweenMode, float duration, Ease.Easer easer, Action<Tween> onUpdate, Action<Tween> onComplete = null) {
            Tween tween = Create(tweenMode, easer, duration, true);
            tween.OnUpdate += onUpdate;
            tween.OnComplete += onComplete;
            entity.Add(tween);
            return tween;
        }

        public static Tween Position(Entity entity, Vector2 targetPosition, float duration, Ease.Easer easer, TweenMode tweenMode = TweenMode.Oneshot) {
            Vector2 start = entity.Position;
            return Set(entity, tweenMode, duration, easer, t => entity.Position = Vector2.Lerp(start, targetPosition, t.Eased));
        }

        private void Init(TweenMode mode, Ease.Easer easer, float duration, bool start) {
            if (duration <= 0f)
                duration = 1E-06f;
            UseRawDeltaTime = false;
            Mode = mode;
            Easer = easer;
            Duration = duration;
            TimeLeft = 0f;
            Percent = 0f;
            Active = false;
            if (start)
                Start();
        }

        public override void Update() {
            TimeLeft -= UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
            Percent = Math.Max(0f, TimeLeft) / Duration;
            if (!Reverse)
                Percent = 1f - Percent;
            Eased = Easer != null ? Easer(Percent) : Percent;
            OnUpdate?.Invoke(this);
            if (TimeLeft <= 0f) {
                TimeLeft = 0f;
                OnComplete?.Invoke(this);
                switch (Mode) {
                    case TweenMode.Persist:
                        Active = false;
                        break;
                    case TweenMode.Oneshot:
                        Active = false;
                        RemoveSelf();
                        break;
                    case TweenMode.Looping:
                        Start(Reverse);
                        break;
                    case TweenMode.YoyoOneshot:
                        if (Reverse == startedReversed) {
                            Start(!Reverse);
                            startedReversed = !Reverse;
                        } else {
                            Active = false;
                            RemoveSelf();
                        }
                        break;
                    case TweenMode.YoyoLooping:
                        Start(!Reverse);
                        break;
                }
            }
        }

        public void Start() => Start(false);

        public void Start(bool reverse) {
            startedReversed = Reverse = reverse;
            TimeLeft = Duration;
            Eased = Percent = Reverse ? 1f : 0f;
            Active = true;
            OnStart?.Invoke(this);
        }

        public void Start(float duration, bool reverse = false) {
            Duration = duration;
            Start(reverse);
        }

        public void Stop() => Active = false;

        public void Reset() {
            TimeLeft = Duration;
            Eased = Percent = Reverse ? 1f : 0f;
        }

        // Everest's helper: waits (as a coroutine) while the tween runs.
        public IEnumerator Wait() {
            while (Active)
                yield return null;
        }
    }

    public class Alarm : Component {
        public enum AlarmMode { Persist, Oneshot, Looping }

        public Action OnComplete;
        public AlarmMode Mode { get; private set; }
        public float Duration { get; private set; }
        public float TimeLeft { get; private set; }
        public bool UseRawDeltaTime;

        public Alarm() : base(false, false) { }

        public static Alarm Create(AlarmMode mode, Action onComplete, float duration = 1f, bool start = false) {
            Alarm alarm = new Alarm { Mode = mode, OnComplete = onComplete, Duration = duration };
            if (start)
                alarm.Start();
            return alarm;
        }

        public static Alarm Set(Entity entity, float duration, Action onComplete, AlarmMode alarmMode = AlarmMode.Oneshot) {
            Alarm alarm = Create(alarmMode, onComplete, duration, true);
            entity.Add(alarm);
            return alarm;
        }

        public override void Update() {
            TimeLeft -= UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
            if (TimeLeft <= 0f) {
                TimeLeft = 0f;
                OnComplete?.Invoke();
                if (Mode == AlarmMode.Looping)
                    Start();
                else if (Mode == AlarmMode.Oneshot)
                    RemoveSelf();
                else if (TimeLeft <= 0f)
                    Active = false;
            }
        }

        public void Start() {
            Active = true;
            TimeLeft = Duration;
        }

        public void Start(float duration) {
            Duration = duration;
            Start();
        }

        public void Stop() => Active = false;
    }

    public class SineWave : Component {
        public float Frequency = 1f;
        public float Rate = 1f;
        public Action<float> OnUpdate;
        public bool UseRawDeltaTime;
        public float Value { get; private set; }
        public float ValueOverTwo { get; private set; }
        public float TwoValue { get; private set; }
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
                ValueOverTwo = (float)Math.Sin(counter / 2f);
                TwoValue = (float)Math.Sin(counter * 2f);
            }
        }

        public override void Update() {
            Counter += MathHelper.TwoPi * Frequency * Rate * (UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime);
            OnUpdate?.Invoke(Value);
        }

        public float ValueOffset(float offset) => (float)Math.Sin(counter + offset);

        public SineWave Randomize() {
            Counter = Calc.Random.NextFloat() * MathHelper.TwoPi * 2f;
            return this;
        }

        public void Reset() => Counter = 0f;
        public void StartUp() => Counter = MathHelper.PiOver2;
        public void StartDown() => Counter = MathHelper.PiOver2 * 3f;
    }

    public class Wiggler : Component {
        public float Counter { get; private set; }
        public float Value { get; private set; }
        public bool StartZero;
        public bool UseRawDeltaTime;
        private float sineCounter, increment, sineAdd;
        private Action<float> onChange;
        private bool removeSelfOnFinish;

        public Wiggler() : base(false, false) { }

        public static Wiggler Create(float duration, float frequency, Action<float> onChange = null, bool start = false, bool removeSelfOnFinish = false) {
            Wiggler wiggler = new Wiggler {
                increment = 1f / duration,
                sineAdd = MathHelper.TwoPi * frequency,
                onChange = onChange,
                removeSelfOnFinish = removeSelfOnFinish
            };
            if (start)
                wiggler.Start();
            else
                wiggler.Active = false;
            return wiggler;
        }

        public void Start() {
            Counter = sineCounter = 0f;
            if (StartZero) {
                Value = 0f;
                onChange?.Invoke(0f);
            } else {
                Value = 1f;
                onChange?.Invoke(1f);
            }
            Counter = 1f;
            Active = true;
        }

        public void Start(float duration, float frequency) {
            increment = 1f / duration;
            sineAdd = MathHelper.TwoPi * frequency;
            Start();
        }

        public void Stop() => Active = false;

        public void StopAndClear() {
            Stop();
            Value = 0f;
        }

        public override void Update() {
            float dt = UseRawDeltaTime ? Engine.RawDeltaTime : Engine.DeltaTime;
            if (StartZero)
                sineCounter += sineAdd * dt;
            Counter -= increment * dt;
            if (Counter <= 0f) {
                Counter = 0f;
                Active = false;
                if (removeSelfOnFinish)
                    RemoveSelf();
            }
            if (!StartZero)
                sineCounter += sineAdd * dt;
            Value = (float)Math.Cos(sineCounter) * Counter;
            onChange?.Invoke(Value);
        }
    }

    public class Shaker : Component {
        public Vector2 Value;
        public float Interval = 0.05f;
        public float Timer;
        public bool RemoveOnFinish;
        public Action<Vector2> OnShake;
        private bool on;

        public Shaker(bool on = true, Action<Vector2> onShake = null) : base(true, false) {
            this.on = on;
            OnShake = onShake;
        }

        public Shaker(float time, bool removeOnFinish, Action<Vector2> onShake = null) : this(true, onShake) {
            Timer = time;
            RemoveOnFinish = removeOnFinish;
        }

        public bool On {
            get => on;
            set {
                on = value;
                if (!on) {
                    Timer = 0f;
                    if (Value != Vector2.Zero) {
                        Value = Vector2.Zero;
                        OnShake?.Invoke(Vector2.Zero);
                    }
                }
            }
        }

        public Shaker ShakeFor(float seconds, bool removeOnFinish) {
            on = true;
            Timer = seconds;
            RemoveOnFinish = removeOnFinish;
            return this;
        }

        public override void Update() {
            if (on && Timer > 0f) {
                Timer -= Engine.DeltaTime;
                if (Timer <= 0f) {
                    On = false;
                    if (RemoveOnFinish)
                        RemoveSelf();
                    return;
                }
            }
            if (on && Scene != null && Scene.OnInterval(Interval)) {
                Value = Calc.Random.ShakeVector();
                OnShake?.Invoke(Value);
            }
        }
    }

    // States are indexes; each may have an update (returns the next state), a coroutine, a begin and an end.
    public class StateMachine : Component {
        private int state;
        private Action[] begins;
        private Func<int>[] updates;
        private Action[] ends;
        private Func<IEnumerator>[] coroutines;
        private readonly Coroutine currentCoroutine;

        public bool ChangedStates;
        public bool Locked;
        public int PreviousState { get; private set; }

        public StateMachine(int maxStates = 10) : base(true, false) {
            PreviousState = state = -1;
            begins = new Action[maxStates];
            updates = new Func<int>[maxStates];
            ends = new Action[maxStates];
            coroutines = new Func<IEnumerator>[maxStates];
            currentCoroutine = new Coroutine(false);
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

        public void ForceState(int toState) {
            if (state != toState)
                State = toState;
            else
                ChangeTo(toState);
        }

        private void ChangeTo(int value) {
            if (value < 0 || value >= updates.Length)
                throw new Exception("StateMachine state out of range: " + value);
            ChangedStates = true;
            PreviousState = state;
            state = value;
            if (PreviousState != -1 && PreviousState < ends.Length)
                ends[PreviousState]?.Invoke();
            if (state < begins.Length)
                begins[state]?.Invoke();
            if (state < coroutines.Length && coroutines[state] != null)
                currentCoroutine.Replace(coroutines[state]());
            else
                currentCoroutine.Cancel();
        }

        public void SetCallbacks(int state, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null) {
            updates[state] = onUpdate;
            begins[state] = begin;
            ends[state] = end;
            coroutines[state] = coroutine;
        }

        public void ReflectState(Entity from, int index, string name) {
            updates[index] = (Func<int>)Delegate.CreateDelegate(typeof(Func<int>), from, name + "Update", false, false);
            begins[index] = (Action)Delegate.CreateDelegate(typeof(Action), from, name + "Begin", false, false);
            ends[index] = (Action)Delegate.CreateDelegate(typeof(Action), from, name + "End", false, false);
            coroutines[index] = (Func<IEnumerator>)Delegate.CreateDelegate(typeof(Func<IEnumerator>), from, name + "Coroutine", false, false);
        }

        public override void Update() {
            ChangedStates = false;
            if (state >= 0 && state < updates.Length && updates[state] != null)
                State = updates[state]();
            if (currentCoroutine.Active)
                currentCoroutine.Update();
        }

        public static implicit operator int(StateMachine s) => s.state;
    }
}

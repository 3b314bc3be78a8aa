// Stand-in for Celeste's Textbox and MiniTextbox: pages go to the trace, {trigger N} runs event N, pages advance on confirm or after a short delay.
using System;
using System.Collections;
using Monocle;

namespace Celeste {
    [Tracked]
    public class Textbox : Entity {
        // A page stays up until Input.MenuConfirm is pressed or this many (unscaled) seconds pass.
        public static float AutoAdvanceTime = 1f;

        public readonly string DialogKey;
        public readonly FancyText.Text Text;
        public bool Opened { get; private set; } = true;
        public int Page { get; private set; }
        private readonly Func<IEnumerator>[] events;
        private readonly bool missing;

        public Textbox(string dialog, params Func<IEnumerator>[] events) {
            Tag = (int) Tags.HUD;
            DialogKey = dialog;
            this.events = events ?? new Func<IEnumerator>[0];
            missing = !Dialog.Has(dialog);
            Text = FancyText.Parse(missing ? "[missing]" : Dialog.Get(dialog), 1544, 4, 0f);
            Add(new Coroutine(RunRoutine()));
        }

        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events) {
            Textbox textbox = new Textbox(dialog, events);
            Engine.Scene.Add(textbox);
            while (textbox.Opened)
                yield return null;
        }

        /// <summary>
        /// Nothing is drawn and no sound or portrait plays, unlike in the game's Textbox; the text
        /// only goes to the trace.
        /// </summary>
        private IEnumerator RunRoutine() {
            if (missing)
                Trace.Log("missing dialog " + DialogKey);
            int start = 0;
            while (start < Text.Count) {
                int end = Text.PageEnd(start);
                string shown = Text.GetText(start, end).Replace('\n', ' ').Trim();
                bool logged = false;
                for (int i = start; i < end; i++) {
                    if (Text[i] is FancyText.Char c) {
                        // The page shows when its first character is reached, after any trigger before it.
                        if (!logged) {
                            Trace.Log("dialog " + DialogKey + ": " + shown);
                            logged = true;
                        }
                        c.Fade = 1f;
                    } else if (Text[i] is FancyText.Wait wait) {
                        yield return wait.Duration;
                    } else if (Text[i] is FancyText.Trigger trigger && trigger.Index >= 0 && trigger.Index < events.Length && events[trigger.Index] != null) {
                        if (trigger.Silent)
                            Add(new Coroutine(events[trigger.Index]()));
                        else
                            yield return events[trigger.Index]();
                    }
                }
                if (shown.Length > 0)
                    yield return WaitForConfirm();
                start = end;
                if (start < Text.Count)
                    Page++;
            }
            Close();
        }

        /// <summary>
        /// A page also ends after AutoAdvanceTime seconds with no input, whereas the game's Textbox
        /// waits for the player to confirm.
        /// </summary>
        private IEnumerator WaitForConfirm() {
            float timer = 0f;
            while (true) {
                yield return null;
                timer += Engine.RawDeltaTime;
                if (Input.MenuConfirm.Pressed || timer >= AutoAdvanceTime)
                    break;
            }
        }

        public void Close() {
            Opened = false;
            RemoveSelf();
        }

        public override void Removed(Scene scene) {
            Opened = false;
            base.Removed(scene);
        }
    }

    public class MiniTextbox : Entity {
        public static float ShowTime = 3f;

        public readonly string DialogKey;
        private float timer;

        public MiniTextbox(string dialogId) {
            Tag = (int) Tags.HUD;
            DialogKey = dialogId;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            if (Dialog.Has(DialogKey)) {
                string text = FancyText.Parse(Dialog.Get(DialogKey), 1544, 2, 0f).GetText().Replace('\n', ' ').Trim();
                Trace.Log("minitextbox " + DialogKey + ": " + text);
            } else {
                Trace.Log("minitextbox " + DialogKey + ": [missing]");
                Trace.Log("missing dialog " + DialogKey);
            }
        }

        public override void Update() {
            base.Update();
            timer += Engine.DeltaTime;
            if (timer >= ShowTime)
                RemoveSelf();
        }
    }
}

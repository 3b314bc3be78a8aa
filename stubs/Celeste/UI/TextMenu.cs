// Stand-in for Celeste's TextMenu (buttons chosen with the menu inputs) and HudRenderer (the HUD layer; draws nothing).
using System;
using System.Collections.Generic;
using Monocle;

namespace Celeste {
    public class TextMenu : Entity {
        public abstract class Item {
            public bool Selectable;
            public bool Disabled;
            public Action OnPressed;

            public Item Pressed(Action onPressed) {
                OnPressed = onPressed;
                return this;
            }

            public virtual void ConfirmPressed() { }
        }

        public class Button : Item {
            public string Label;

            public Button(string label) {
                Label = label;
                Selectable = true;
            }

            public override void ConfirmPressed() {
                Trace.Log("menu " + Label);
                OnPressed?.Invoke();
            }
        }

        public readonly List<Item> Items = new List<Item>();
        public int Selection = -1;
        public bool Focused = true;
        public Action OnESC, OnCancel, OnPause;

        public TextMenu() {
            Tag = Tags.PauseUpdate | Tags.HUD;
        }

        public Item Current => Selection >= 0 && Selection < Items.Count ? Items[Selection] : null;

        public TextMenu Add(Item item) {
            Items.Add(item);
            if (Selection < 0 && item.Selectable && !item.Disabled)
                Selection = Items.Count - 1;
            return this;
        }

        public void MoveSelection(int direction) {
            for (int i = Selection + direction; i >= 0 && i < Items.Count; i += direction) {
                if (Items[i].Selectable && !Items[i].Disabled) {
                    Selection = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Nothing is drawn: the game's TextMenu also renders its items, while this one only reads
        /// the menu inputs.
        /// </summary>
        public override void Update() {
            base.Update();
            if (!Focused)
                return;
            if (Input.MenuDown.Pressed) {
                MoveSelection(1);
            } else if (Input.MenuUp.Pressed) {
                MoveSelection(-1);
            } else if (Input.MenuConfirm.Pressed) {
                Input.MenuConfirm.ConsumePress();
                Current?.ConfirmPressed();
            } else if (Input.MenuCancel.Pressed && OnCancel != null) {
                Input.MenuCancel.ConsumePress();
                OnCancel();
            } else if (Input.ESC.Pressed && OnESC != null) {
                Input.ESC.ConsumeBuffer();
                OnESC();
            } else if (Input.Pause.Pressed && OnPause != null) {
                Input.Pause.ConsumeBuffer();
                OnPause();
            }
        }
    }

    public class HudRenderer : Renderer {
        public float BackgroundFade;

        /// <summary>
        /// Empty body: the game's HudRenderer draws the scene's HUD entities here.
        /// </summary>
        public override void Render(Scene scene) { }
    }
}

using System;
using System.Collections;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    /// <summary>
    /// A textbox for dialog without a portrait (the presidential suite flashbacks). A plain
    /// Textbox stays silent without a portrait, so this one plays a talking sound itself on every
    /// page. Tracked so a skipped cutscene can find and remove the open ones.
    /// </summary>
    [Tracked]
    public class TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx : Textbox
    {
        private const string TalkSfx = "event:/char/dialogue/oshiro";

        private int soundedPage = -1;

        public TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx(string dialog, params Func<IEnumerator>[] events)
            : base(dialog, events)
        {
        }

        /// <summary>
        /// Shows <paramref name="dialog"/> like Textbox.Say: event N runs at {trigger N}, and this
        /// returns once the box has closed.
        /// </summary>
        public static IEnumerator Say(string dialog, params Func<IEnumerator>[] events)
        {
            TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx textbox = new TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx(dialog, events);
            Engine.Scene.Add(textbox);
            while (textbox.Opened)
            {
                yield return null;
            }
        }

        public override void Update()
        {
            base.Update();
            if (Opened && Page != soundedPage)
            {
                soundedPage = Page;
                Audio.Play(TalkSfx);
            }
        }
    }
}

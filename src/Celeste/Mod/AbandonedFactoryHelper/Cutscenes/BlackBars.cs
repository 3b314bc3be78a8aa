/*
 * Plays a letterbox title card on the HUD. Two black bars slide in from above and below the
 * screen, a dialog line is typed out one character at a time, then held and faded out. Afterwards
 * the bars slide away and the entity removes itself. All timing runs in one coroutine started by
 * the constructor, and Render reads the alpha and typed text that the coroutine updates; the
 * Persistent tag keeps the card alive across room transitions while it plays.
 */
using System.Collections;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Cutscenes
{
    public class BlackBars : Entity
    {
        private Image topBar;
        private Image bottomBar;
        private readonly Vector2 topTarget = Vector2.Zero;
        /// <summary>
        /// HUD space is 1920 by 1080, so the bars rest at the top edge and at Y 960, and the
        /// origins place them just out of view.
        /// </summary>
        private readonly Vector2 bottomTarget = new Vector2(0f, 960f);
        private readonly Vector2 topOrigin = new Vector2(0f, -125f);
        private readonly Vector2 bottomOrigin = new Vector2(0f, 1085f);
        /// <summary>
        /// Seconds for the slide-in progress value to go from 0 to 1.
        /// </summary>
        private float moveTime = 1.5f;
        private float offsetY;
        private FancyText.Text text;
        private float alpha;
        private string textString;
        private string visibleString = "";
        private float showTime;

        public BlackBars(string title, float showTime, float barsAlpha) : base(Vector2.Zero)
        {
            Tag = Tags.HUD | Tags.Persistent;

            Add(topBar = new Image(GFX.Gui["cinematicIntro/factory/blackBar"]));
            topBar.Position = topOrigin;
            // barsAlpha scales the whole tint, so 0.5 gives half-transparent bars.
            topBar.SetColor(Color.White * barsAlpha);

            Add(bottomBar = new Image(GFX.Gui["cinematicIntro/factory/blackBar"]));
            bottomBar.Position = bottomOrigin;
            bottomBar.SetColor(Color.White * barsAlpha);

            // Wrapped at 1300 pixels; parsed into nodes that the coroutine reveals and Render
            // draws.
            text = FancyText.Parse(Dialog.Get(title), 1300, int.MaxValue, 0f);

            textString = Dialog.Get(title);
            Add(new Coroutine(MoveBlackBars()));
            this.showTime = showTime;
        }

        private IEnumerator MoveBlackBars()
        {
            float at = 0;

            while (true)
            {
                // Lerping from the current position each frame moves the bar a fraction of the
                // remaining gap, so it eases toward the target. The fraction grows with at, but
                // its eased input only reaches 0.2, and the loop ends when at reaches 1 after
                // moveTime seconds.
                topBar.Position = Vector2.Lerp(topBar.Position, topTarget, Ease.SineInOut(at * 0.2f));
                bottomBar.Position = Vector2.Lerp(bottomBar.Position, bottomTarget, Ease.SineInOut(at * 0.2f));
                if (at >= 1)
                    break;

                yield return null;
                at = MathHelper.Clamp(at + Engine.DeltaTime / moveTime, 0, 1);
            }

            yield return 0.5f;

            alpha = 1;

            float charSpeed = 0.05f;

            // Each character fades in with a drip sound and a 0.05-second pause. Line breaks add a
            // newline without a pause, and a page break ends the typing, leaving later pages
            // unseen.
            for (int i = 0; i < text.Count; i++)
            {
                FancyText.Node node = text[i];
                if (node is FancyText.Char charNode)
                {
                    Audio.Play("event:/BZFR/SFX/water_drip 2");
                    charNode.Fade = 1;
                    // Built from the typed characters, so line breaks and markup do not shift it.
                    visibleString += (char) charNode.Character;
                    yield return charSpeed;
                }
                else if (node is FancyText.NewLine)
                {
                    visibleString += "\n";
                }
                else if (node is FancyText.NewPage)
                {
                    break;
                }
            }

            yield return showTime;

            // Approaching by DeltaTime fades the text from 1 to 0 in about one second.
            while (alpha > 0f)
            {
                alpha = Calc.Approach(alpha, 0f, Engine.DeltaTime);
                yield return null;
            }

            yield return 1f;

            at = 0;

            while (true)
            {
                // On the way out, the eased input runs the full 0 to 1 over ten seconds, so the
                // last frame places the bars exactly at their origins.
                topBar.Position = Vector2.Lerp(topBar.Position, topOrigin, Ease.SineInOut(at));
                bottomBar.Position = Vector2.Lerp(bottomBar.Position, bottomOrigin, Ease.SineInOut(at));
                if (at >= 1)
                    break;

                yield return null;
                at = MathHelper.Clamp(at + Engine.DeltaTime / 10f, 0, 1);
            }

            RemoveSelf();
        }

        public override void Render()
        {
            base.Render();
            if (alpha > 0f)
            {
                // The black outlined copy sits behind the FancyText at the same spot, giving the
                // revealed characters a dark backing; it uses visibleString, so it covers only
                // what has been typed.
                ActiveFont.DrawOutline(visibleString, new Vector2(40f, 860f), Vector2.Zero, Vector2.One, Color.Black * alpha, 2f, Color.Black * alpha);
                text.Draw(new Vector2(40f, 860f), Vector2.Zero, new Vector2(1f, 1f), alpha);
            }
        }
    }
}

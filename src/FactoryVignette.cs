/*
 * A standalone scene that plays the factory intro before the level loads. A spotlight turns on,
 * music starts, and the intro dialog is typed page by page, each character fading in, with light
 * flickers during the fifth page. Update steps the text and flicker coroutines by hand and freezes
 * them while the pause menu is open. The menu can resume, skip to loading the session, or return
 * to the overworld. When the text ends, or on skip, StartGame wipes to the level loader, and
 * exiting stops further coroutine and menu updates.
 */
using System;
using System.Collections;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Celeste.Mod.AbandonedFactoryHelper.Cutscenes;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

public class FactoryVignette : Scene
{
    /// <summary>
    /// Minimum seconds a page must take before its regular 2.2 s hold, indexed by textLineIndex.
    /// Index 0 is excluded by the check, and pages that already took longer to type get no extra
    /// wait.
    /// </summary>
    private static readonly float[] LocalizationMinTimeLimits = new float[]
    {
        1.0f, // Should never be used, it's for the line "*camera pans down*".
        4.50f + 0.0f, // 4  intro_factory_1
        4.50f + 0.2f, // 5
        2.30f + 0.0f, // 6
        3.95f + 0.1f + 0.35f, // 7
        4.00f + 0.1f + 0.02f, // 8
        2.80f + 0.1f + 0.18f, // 9
        1.35f + 0.0f // 10  intro_factory_8
    };
    
    /// <summary>
    /// Outside pausing is allowed only while this scene's own menu is closed.
    /// </summary>
    public bool CanPause => menu == null;
    
    private Session session;
    private Coroutine textCoroutine;
    private FancyText.Text text;
    private int textStart;
    private float textAlpha;
    private HudRenderer hud;
    private TextMenu menu;
    private float fade;
    private float pauseFade;
    private bool started;
    private bool exiting;
    private int lineNum;
    private EventInstance bgm;
    private Spotlight light;
    private bool flicker;
    private float flickerTimer;
    private Coroutine flickerCoroutine;
    /// <summary>
    /// Starts at -1 so the first page's increment gives index 0.
    /// </summary>
    private int textLineIndex = -1;
    
    public FactoryVignette(Session session, HiresSnow snow = null)
    {
        this.session = session;

        Add(hud = new HudRenderer());
        Add(light = new Spotlight(0));

        // Flushes pending renderer adds so the HUD and spotlight are registered at once.
        RendererList.UpdateLists();

        // Wraps at 1300 px with 8 lines per page, and every character starts at fade 0 so the
        // typing loop can reveal it.
        text = FancyText.Parse(Dialog.Get("SiTM_factory_intro"), 1300, 8, 0f);
        // Not added to the scene; Update steps it manually so it can pause with the menu.
        textCoroutine = new Coroutine(TextSequence());
        
        // The first flicker comes only after a second of flicker-page time.
        flickerTimer = 1f;
    }

    private IEnumerator TextSequence()
    {
        yield return 2f;
        light.overlayAlpha = 1f;
        Audio.Play("event:/LANTEVO/SFX/spotlightOn");
        
        yield return 1.5f;
        bgm = Audio.Play("event:/LANTEVO/OST/RustyOmen");
        
        yield return 0.2f;

        while (textStart < text.Nodes.Count)
        {
            float typingTime = 0.0f;
            
            textLineIndex++;

            textAlpha = 1f;

            // The last page types more slowly: 0.09 s per character instead of 0.06.
            float charFadeTime =
                text.GetNextPageStart(textStart) >= text.Count
                    ? 0.09f
                    : 0.06f;

            // The fifth page (lineNum 4) types at 0.2 s per character and enables flicker. Update
            // counts flickerTimer down only while flicker is set.
            if (lineNum == 4)
            {
                charFadeTime = 0.2f;
                flicker = true;
            }
            else
            {
                flicker = false;
            }

            for (int i = textStart; i < text.Count && !(text[i] is FancyText.NewPage); i++)
            {
                if (text[i] is FancyText.Char ch)
                {
                    Audio.Play("event:/LANTEVO/SFX/water_drip 2");

                    // Each frame adds DeltaTime/charFadeTime. At 0.06 s and 60 fps that is about
                    // 0.28 per frame, so a character finishes in about four steps before the next
                    // one starts.
                    while ((ch.Fade += Engine.DeltaTime / charFadeTime) < 1f)
                    {
                        yield return null;
                        
                        typingTime += Engine.DeltaTime;
                    }
                    ch.Fade = 1f;
                        
                    if (flicker && flickerTimer <= 0f)
                    {
                        Audio.Play("event:/LANTEVO/SFX/lightFlicker");
                        // The next flicker comes 0.5 to 1.5 s later.
                        flickerTimer = (float) (0.5 + Calc.Random.NextDouble());
                        flickerCoroutine = new Coroutine(light.Flicker());
                    }
                }
            }

            // Adding some wait for localized languages to catch up.
            float localizationMinTime;
            // For example, index 1 has a limit of 4.5; if typing took 3 s, the page waits another
            // 1.5 s.
            if (textLineIndex > 0 && textLineIndex < LocalizationMinTimeLimits.Length &&
                (localizationMinTime = LocalizationMinTimeLimits[textLineIndex]) > typingTime)
            {
                yield return localizationMinTime - typingTime;
            }
            
            yield return 2.2f;

            // After the last page, the text holds 4.5 s longer, then vanishes at once as the
            // spotlight overlay turns off.
            if (text.GetNextPageStart(textStart) >= text.Count)
            {
                yield return 4.5f;

                textAlpha = 0;
                light.overlayAlpha = 0;
                Audio.Play("event:/LANTEVO/SFX/spotlightOn");
                
                yield return 1.0f;
            }

            // Other pages fade out at 1.5 per second, about 0.67 s.
            while (textAlpha > 0f)
            {
                textAlpha -= 1.5f * Engine.DeltaTime;
                yield return null;
            }

            textAlpha = 0;
            textStart = text.GetNextPageStart(textStart);
            lineNum++;
            yield return 0.5f;
        }

        if (!started)
        {
            StartGame();
        }

        // Moves the start past every node so Render draws no page.
        textStart = int.MaxValue;
    }

    public override void Update()
    {
        // While the menu is open, base.Update is skipped, so everything but the menu freezes.
        if (menu == null)
        {
            base.Update();

            if (!exiting)
            {
                if (textCoroutine != null && textCoroutine.Active)
                {
                    textCoroutine.Update();
                }

                if (flickerCoroutine != null && flickerCoroutine.Active)
                {
                    flickerCoroutine.Update();
                }
                
                if (menu == null && (Input.Pause.Pressed || Input.ESC.Pressed))
                {
                    Input.Pause.ConsumeBuffer();
                    Input.ESC.ConsumeBuffer();
                    OpenMenu();
                }
            }
        }
        else if (!exiting)
        {
            menu.Update();
        }

        // Pause fade reaches full in about 1/8 s, and the HUD background dims toward 0.6 while
        // paused.
        pauseFade = Calc.Approach(pauseFade, (menu == null) ? 0 : 1, Engine.DeltaTime * 8f);
        hud.BackgroundFade = Calc.Approach(hud.BackgroundFade, (menu != null) ? 0.6f : 0f, Engine.DeltaTime * 3f);
        fade = Calc.Approach(fade, 0f, Engine.DeltaTime);

        if (flicker)
        {
            flickerTimer -= Engine.DeltaTime;
        }
    }
    
    public void OpenMenu()
    {
        Audio.Play("event:/ui/game/pause");
        Audio.Pause(bgm);

        Add(menu = new TextMenu());

        menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_resume")).Pressed(CloseMenu));
        menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_skip")).Pressed(StartGame));
        menu.Add(new TextMenu.Button(Dialog.Clean("intro_vignette_quit")).Pressed(ReturnToMap));
        // Pause, ESC and cancel all act as Resume.
        menu.OnPause = menu.OnESC = menu.OnCancel = CloseMenu;
    }
    
    private void CloseMenu()
    {
        Audio.Play("event:/ui/game/unpause");
        Audio.Resume(bgm);

        if (menu != null)
        {
            menu.RemoveSelf();
        }

        menu = null;
    }
    
    private void StartGame()
    {
        Glitch.Value = 0.0f;
        Audio.Stop(bgm);

        textCoroutine = null;

        if (menu != null)
        {
            menu.RemoveSelf();
            menu = null;
        }

        // During the wipe, text alpha is capped at 1 minus wipe progress so it fades with the
        // wipe, then the loader starts the stored session.
        new FadeWipe(this, false, () => { Engine.Scene = new LevelLoader(session); }).OnUpdate = f => { textAlpha = Math.Min(textAlpha, 1f - f); };

        started = true;
        exiting = true;
    }
    
    private void ReturnToMap()
    {
        menu.RemoveSelf();
        Audio.Stop(bgm);
        
        Glitch.Value = 0.0f;
        menu = null;
        exiting = true;
        
        // Goes to the area-quit overworld only if the first area's A side is completed and the
        // game is not in event play mode; otherwise it goes to the title screen.
        bool toAreaQuit = SaveData.Instance.Areas_Safe[0].Modes[0].Completed && Celeste.PlayMode != Celeste.PlayModes.Event;
        new FadeWipe(this, false, () =>
        {
            if (toAreaQuit)
            {
                Engine.Scene = new OverworldLoader(Overworld.StartMode.AreaQuit);
            }
            else
            {
                Engine.Scene = new OverworldLoader(Overworld.StartMode.Titlescreen);
            }
        }).OnUpdate = (float f) =>
        {
            textAlpha = Math.Min(textAlpha, 1f - f);
        };
        
        // Registers the new wipe renderer immediately.
        RendererList.UpdateLists();
    }
    
    public override void Render()
    {
        base.Render();

        if (fade > 0f || textAlpha > 0f)
        {
            // Drawn in HUD space through Engine.ScreenMatrix on a 1920x1080 canvas.
            Draw.SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, RasterizerState.CullNone, null, Engine.ScreenMatrix);
            if (fade > 0f)
            {
                Draw.Rect(-1f, -1f, 1922f, 1082f, Color.Black * fade);
            }

            if (textStart < text.Nodes.Count && textAlpha > 0f)
            {
                // Alpha multiplies text fade, the inverse of pause fade (so text hides while
                // paused), and the spotlight's flicker alpha.
                text.Draw(new Vector2(1920f, 1080f) * 0.5f, new Vector2(0.5f, 0.5f), Vector2.One, textAlpha * (1f - pauseFade) * light.hardFlickerAlpha, textStart, int.MaxValue);
            }

            Draw.SpriteBatch.End();
        }
    }
}

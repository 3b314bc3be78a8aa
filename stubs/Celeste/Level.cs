// Stand-in for Celeste's Level: the room scene (load/unload from map data, camera, lighting, zoom, shake, flash, pause, cutscene skip, area complete).
using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste {
    /// <summary>
    /// A room scene built from Session.LevelData. Loading adds solid tiles, then a player unless
    /// the intro is a transition, then each entity and trigger, trying the mod's factory before
    /// EntityFactory. Each Update first handles cutscene-skip and pause input. While paused, only
    /// PauseUpdate-tagged entities run; otherwise it ticks the scene, the backdrops, the flash fade
    /// and the shake timer.
    /// </summary>
    public class Level : Scene {
        public Session Session;
        public Camera Camera = new Camera();
        public LightingRenderer Lighting = new LightingRenderer();
        public DisplacementRenderer Displacement = new DisplacementRenderer();
        public BackdropRenderer Background = new BackdropRenderer();
        public BackdropRenderer Foreground = new BackdropRenderer();
        public FormationBackdrop FormationBackdrop = new FormationBackdrop();
        public ParticleSystem Particles, ParticlesFG, ParticlesBG;
        public TextMenu PauseMenu;

        public float Zoom = 1f, ZoomTarget = 1f;
        public Vector2 ZoomFocusPoint = new Vector2(160f, 90f);
        public Vector2 ShakeVector;
        public float FlashAlpha;
        public Color FlashColor = Color.White;
        public bool FlashDrawPlayer;

        public bool InCutscene, SkippingCutscene, Completed, PauseLock;
        private Action<Level> onCutsceneSkip;
        private bool resetZoomOnSkip;
        private float shakeTimer;
        private Vector2 shakeDirection;

        public Level() {
            Add(ParticlesBG = new ParticleSystem(8000, 500));
            Add(Particles = new ParticleSystem(-8000, 500));
            Add(ParticlesFG = new ParticleSystem(-50000, 500));
            ParticlesBG.Tag = Tags.Global;
            Particles.Tag = Tags.Global;
            ParticlesFG.Tag = Tags.Global;
        }

        public Rectangle Bounds => Session.LevelData.Bounds;
        public float BaseLightingAlpha => AreaData.Get(Session.Area)?.DarknessAlpha ?? 0.05f;
        public Vector2 DefaultSpawnPoint => GetSpawnPoint(new Vector2(Bounds.Left, Bounds.Bottom));
        public bool CanPause => !Paused && !PauseLock && !SkippingCutscene && !Completed;

        public Vector2 GetSpawnPoint(Vector2 from) {
            List<Vector2> spawns = Session.LevelData.Spawns;
            if (spawns.Count == 0)
                return new Vector2(Bounds.Left + 8, Bounds.Bottom - 8);
            Vector2 best = spawns[0];
            foreach (Vector2 s in spawns)
                if ((s - from).LengthSquared() < (best - from).LengthSquared())
                    best = s;
            return best;
        }

        // Room loading

        public void LoadLevel(Player.IntroTypes playerIntro, bool isFromLoader = false) {
            On.Celeste.Level.Chain(LoadLevelBody)(this, playerIntro, isFromLoader);
        }

        private static void LoadLevelBody(Level self, Player.IntroTypes playerIntro, bool isFromLoader) {
            self.DoLoadLevel(playerIntro, isFromLoader);
        }

        private void DoLoadLevel(Player.IntroTypes playerIntro, bool isFromLoader) {
            LevelData data = Session.LevelData;
            if (data == null)
                throw new Exception("Level.LoadLevel: no room named " + Session.Level);
            Trace.Log("room " + data.Name);
            if (isFromLoader)
                LoadBackdrops();
            // A transition keeps the lighting it has (the game's transition routine eases it).
            if (playerIntro != Player.IntroTypes.Transition)
                Lighting.Alpha = BaseLightingAlpha + Session.LightingAlphaAdd;
            Vector2 offset = data.Position;
            Add(new SolidTiles(offset, data));

            if (playerIntro != Player.IntroTypes.Transition) {
                if (Session.RespawnPoint == null || !data.Bounds.Contains((int)Session.RespawnPoint.Value.X, (int)Session.RespawnPoint.Value.Y))
                    Session.RespawnPoint = DefaultSpawnPoint;
                Player player = new Player(Session.RespawnPoint.Value, PlayerSpriteMode.Madeline);
                player.IntroType = playerIntro;
                Add(player);
                Camera.Position = ClampCamera(player.Position - new Vector2(160f, 90f));
            }

            foreach (EntityData e in data.Entities)
                LoadEntity(e, data, offset);
            foreach (EntityData e in data.Triggers)
                LoadEntity(e, data, offset);

            if (isFromLoader)
                Session.Audio.Apply();
        }

        private void LoadEntity(EntityData e, LevelData data, Vector2 offset) {
            EntityID id = new EntityID(data.Name, e.ID);
            if (Session.DoNotLoad.Contains(id))
                return;
            Entity entity = Mod.Everest.CreateEntity(this, data, offset, e, id) ?? EntityFactory.Create(e, offset, id);
            if (entity == null)
                Mod.Logger.Log(Mod.LogLevel.Warn, "LoadLevel", "Failed loading entity " + e.Name + ". Room: " + data.Name);
            else
                Add(entity);
        }

        private void LoadBackdrops() {
            Background.Backdrops.Clear();
            Foreground.Backdrops.Clear();
            foreach (BackdropData b in Session.MapData.Backdrops) {
                // Every backdrop becomes a Parallax here, textured from bgs/ plus its tag, while
                // the game also builds effect backdrops and reads the texture from the backdrop
                // data.
                Parallax p = new Parallax(GFX.Game["bgs/" + b.Tag]);
                p.Tags.Add(b.Tag);
                (b.Foreground ? Foreground : Background).Backdrops.Add(p);
            }
        }

        public Vector2 ClampCamera(Vector2 position) {
            Rectangle b = Bounds;
            return new Vector2(
                MathHelper.Clamp(position.X, b.Left, Math.Max(b.Left, b.Right - 320)),
                MathHelper.Clamp(position.Y, b.Top, Math.Max(b.Top, b.Bottom - 180)));
        }

        // Removes every entity that is not global, at once (the lists are applied like the game does).
        public void UnloadLevel() {
            Entities.UpdateLists();
            foreach (Entity e in new List<Entity>(Entities))
                if ((e.Tag & Tags.Global) == 0)
                    Remove(e);
            Entities.UpdateLists();
        }

        // Death: the room is built again and a new player stands at the respawn point.
        public void Reload() {
            if (Completed)
                return;
            Engine.TimeRate = 1f;
            Distort.Anxiety = 0f;
            InCutscene = false;
            onCutsceneSkip = null;
            UnloadLevel();
            LoadLevel(Player.IntroTypes.Respawn);
        }

        // Frame

        public override void Update() {
            // An ending cutscene registers the completion first and can still be skipped.
            if (!Paused) {
                if (InCutscene && !SkippingCutscene && Input.ESC.Pressed) {
                    Input.ESC.ConsumeBuffer();
                    SkipCutscene();
                } else if (CanPause && (Input.Pause.Pressed || Input.ESC.Pressed)) {
                    Input.Pause.ConsumeBuffer();
                    Input.ESC.ConsumeBuffer();
                    Pause();
                }
            }

            if (Paused) {
                foreach (Entity e in new List<Entity>(Entities))
                    if (e.Active && (e.Tag & Tags.PauseUpdate) != 0)
                        e.Update();
                return;
            }

            base.Update();
            Background.Update(this);
            Foreground.Update(this);
            Displacement.Update();
            if (FlashAlpha > 0f)
                FlashAlpha = Math.Max(0f, FlashAlpha - Engine.DeltaTime * 3f);
            if (shakeTimer > 0f) {
                shakeTimer -= Engine.DeltaTime;
                float sign = ((int)(shakeTimer * 60f) % 2 == 0) ? 1f : -1f;
                ShakeVector = shakeTimer <= 0f ? Vector2.Zero : (shakeDirection != Vector2.Zero ? shakeDirection * sign : new Vector2(sign, -sign));
            }
        }

        // Effects

        public void Shake(float time = 0.3f) {
            shakeDirection = Vector2.Zero;
            shakeTimer = Math.Max(shakeTimer, time);
        }

        public void DirectionalShake(Vector2 dir, float time = 0.3f) {
            shakeDirection = dir == Vector2.Zero ? Vector2.Zero : Vector2.Normalize(dir);
            shakeTimer = Math.Max(shakeTimer, time);
        }

        public void Flash(Color color, bool drawPlayerOver = false) {
            if (Settings.Instance.DisableFlashes)
                return;
            FlashAlpha = 1f;
            FlashColor = color;
            FlashDrawPlayer = drawPlayerOver;
        }

        private static float SineInOut(float t) => (float)(-Math.Cos(Math.PI * t) / 2.0 + 0.5);

        public IEnumerator ZoomTo(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            ZoomFocusPoint = screenSpaceFocusPoint;
            ZoomTarget = zoom;
            float from = Zoom;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
                Zoom = MathHelper.Lerp(from, zoom, SineInOut(p));
                yield return null;
            }
            Zoom = zoom;
        }

        public IEnumerator ZoomAcross(Vector2 screenSpaceFocusPoint, float zoom, float duration) {
            Vector2 fromFocus = ZoomFocusPoint;
            float from = Zoom;
            ZoomTarget = zoom;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
                float e = SineInOut(p);
                Zoom = MathHelper.Lerp(from, zoom, e);
                ZoomFocusPoint = Vector2.Lerp(fromFocus, screenSpaceFocusPoint, e);
                yield return null;
            }
            Zoom = zoom;
            ZoomFocusPoint = screenSpaceFocusPoint;
        }

        public IEnumerator ZoomBack(float duration) {
            float from = Zoom;
            ZoomTarget = 1f;
            for (float p = 0f; p < 1f; p += Engine.DeltaTime / duration) {
                Zoom = MathHelper.Lerp(from, 1f, SineInOut(p));
                yield return null;
            }
            ResetZoom();
        }

        public void ResetZoom() {
            Zoom = 1f;
            ZoomTarget = 1f;
            ZoomFocusPoint = new Vector2(160f, 90f);
        }

        // Pause

        public void Pause(int startIndex = 0, bool minimal = false, bool quickReset = false) {
            // startIndex, minimal and quickReset are ignored here. The menu offers only resume,
            // skip cutscene and save and quit, unlike the game's pause menu, which also offers
            // retry, options and return to map.
            if (Paused)
                return;
            StartPauseEffects();
            Paused = true;
            TextMenu menu = new TextMenu();
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_resume")).Pressed(() => Unpause()));
            if (InCutscene && !SkippingCutscene)
                menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_skip_cutscene")).Pressed(() => { Unpause(); SkipCutscene(); }));
            menu.Add(new TextMenu.Button(Dialog.Clean("menu_pause_savequit")).Pressed(() => {
                Unpause();
                PauseLock = true;
                Engine.Scene = new LevelExit(LevelExit.Mode.SaveAndQuit, Session);
            }));
            menu.OnPause = menu.OnESC = menu.OnCancel = () => Unpause();
            Add(PauseMenu = menu);
        }

        public void Unpause() {
            if (!Paused)
                return;
            PauseMenu?.RemoveSelf();
            PauseMenu = null;
            Paused = false;
            EndPauseEffects();
        }

        public void StartPauseEffects() {
            On.Celeste.Level.Chain(StartPauseEffectsBody)(this);
        }

        private static void StartPauseEffectsBody(Level self) {
            Audio.Play("event:/ui/game/pause");
        }

        public void EndPauseEffects() {
            Audio.PauseMusic = false;
            Audio.Play("event:/ui/game/unpause");
        }

        // Cutscenes

        public void StartCutscene(Action<Level> onSkip, bool fadeInOnSkip = true, bool endingChapterAfterCutscene = false, bool resetZoomOnSkip = true) {
            // fadeInOnSkip and endingChapterAfterCutscene are ignored in this stub.
            InCutscene = true;
            onCutsceneSkip = onSkip;
            this.resetZoomOnSkip = resetZoomOnSkip;
        }

        public void SkipCutscene() {
            if (!InCutscene || SkippingCutscene)
                return;
            SkippingCutscene = true;
            Action<Level> skip = onCutsceneSkip;
            bool resetZoom = resetZoomOnSkip;
            // The skip action runs at once in this stub, where the game first fades the screen out
            // with a wipe.
            skip?.Invoke(this);
            // A cutscene started by the skipped one's end stays on.
            if (onCutsceneSkip == skip)
                EndCutscene();
            SkippingCutscene = false;
            if (resetZoom)
                ResetZoom();
        }

        public void EndCutscene() {
            InCutscene = false;
            onCutsceneSkip = null;
        }

        // Area complete

        public void RegisterAreaComplete() {
            if (Completed)
                return;
            Completed = true;
            SaveData.Instance?.RegisterCompletion(Session);
            Trace.Log("area complete");
        }

        public void CompleteArea(bool spotlightWipe = true, bool skipScreenWipe = false, bool skipCompleteScreen = false) {
            RegisterAreaComplete();
            PauseLock = true;
            // The scene switches at once here and the wipe and complete-screen arguments are
            // ignored, while the game plays the chosen wipe before leaving.
            Engine.Scene = new LevelExit(LevelExit.Mode.Completed, Session);
        }
    }
}

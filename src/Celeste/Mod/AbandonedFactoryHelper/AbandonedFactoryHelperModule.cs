/*
 * Registers the mod's game hooks and holds helpers shared by its entities. Load and Unload attach
 * and detach the same four On-hooks and call the same five helper classes, so each hook added at
 * load is removed at unload. The hooks make a dash switch activate each tracked LightbulbFollower,
 * replace the scene with a FactoryVignette on a fresh start of this map, give each new Player an
 * extra state, and pause listed music events when the game pauses. TeleportLevel moves a player to
 * another room at end of frame, carrying followers, dashes and stamina across.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Monocle;
using MonoMod.Utils;
using Celeste.Mod.AbandonedFactoryHelper.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper {
public class AbandonedFactoryHelperModule : EverestModule {
    /// <summary>
    /// Set by the constructor; Session reads the module's session through it.
    /// </summary>
    public static AbandonedFactoryHelperModule Instance { get; private set; }

    public override Type SettingsType => typeof(AbandonedFactoryHelperModuleSettings);
    /// <summary>
    /// Filled in LoadContent from a sprite XML over the game atlas, and null until then.
    /// </summary>
    public static SpriteBank SpriteBank;

    public static VirtualButton Explosion;

    public override Type SessionType => typeof(AbandonedFactoryHelperModuleSession);
    public static AbandonedFactoryHelperModuleSession Session => (AbandonedFactoryHelperModuleSession) Instance._Session;

    public AbandonedFactoryHelperModule() {
        Instance = this;
    }

    public override void LoadContent(bool firstLoad) {
        SpriteBank = new SpriteBank(GFX.Game, "Graphics/FactoryXMLs/CustomSprite.xml");

        ConnectedMoveBlock.InitializeTextures();
        ResizableDashSwitch.LoadParticles();
    }

    /// <summary>
    /// Compared ignoring case, so an event path matches however its letters are cased.
    /// </summary>
    public static readonly HashSet<string> MusicPausedByPauseMenu = new HashSet<string>(
        StringComparer.OrdinalIgnoreCase) {
        "event:/LANTEVO/OST/RustyOmen",
        "event:/BZFR/OST/CorrodedAbsolution_Intro",
        "event:/BZFR/SFX/variationsFinal",
        "event:/BZFR/OST/HalogenIntro",
        "event:/BZFR/OST/SoftenedFilaments_Credits"
    };

    public override void Load() {
        On.Celeste.DashSwitch.OnDashed += DashSwitchActivateLightbulb;
        On.Celeste.LevelEnter.Go += levelVignetteHook;
        On.Celeste.Player.ctor += AddCustomStates;
        On.Celeste.Level.StartPauseEffects += PauseCustomMusic;

        DreamBounceManager.Load();
        ResizableDashSwitch.Load();
        BackdropCollapseController.Load();
        ChapterCompleteIcon.Load();
        ConnectedMoveBlock.Load();
    }

    public override void Unload() {
        On.Celeste.DashSwitch.OnDashed -= DashSwitchActivateLightbulb;
        On.Celeste.LevelEnter.Go -= levelVignetteHook;
        On.Celeste.Player.ctor -= AddCustomStates;
        On.Celeste.Level.StartPauseEffects -= PauseCustomMusic;

        DreamBounceManager.Unload();
        ResizableDashSwitch.Unload();
        BackdropCollapseController.Unload();
        ChapterCompleteIcon.Unload();
        ConnectedMoveBlock.Unload();
    }

    public static void TeleportLevel(string roomID, Level level, Player player, bool nearestSpawn = false, bool fadeIn = false) {
        // An empty room ID makes the call do nothing.
        if (roomID.Length != 0) {
            Vector2 lastLevelOffset = level.Session.LevelData.Position;
            // The swap is deferred to end of frame so the current room is unloaded only after
            // entities finish updating.
            level.OnEndOfFrame += () => {
                Vector2 playerPrevPos = player.Position;
                // Turns player and camera into room-relative coordinates; the new room's origin is
                // added back after loading. Example: old room at (1000,0) and player at (1040,80)
                // gives (40,80); a new room at (3000,200) gives (3040,280) before Y is replaced.
                player.Position -= lastLevelOffset;
                level.Camera.Position -= lastLevelOffset;
                int prevDashes = player.Dashes;
                float prevStamina = player.Stamina;
                Facings facing = player.Facing;
                level.Session.Level = roomID;
                Leader leader = player.Leader;
                // Followers are tagged Global so the unload keeps them, and their IDs go into
                // DoNotLoad so the new room does not load a second copy.
                foreach (Follower follower in leader.Followers) {
                    if (follower.Entity != null) {
                        follower.Entity.AddTag(Tags.Global);
                        level.Session.DoNotLoad.Add(follower.ParentEntityID);
                    }
                }
                // The player is taken out before unloading and put back before loading so it
                // survives the room swap.
                level.Remove(player);
                level.UnloadLevel();
                level.Add(player);
                level.LoadLevel(Player.IntroTypes.Transition);

                LevelData newLevel = level.Session.LevelData;
                // The spawn closest to the carried-over world position becomes the respawn point
                // in both branches.
                Vector2 spawn = level.Session.LevelData.Spawns.ClosestTo(player.Position + newLevel.Position);
                // nearestSpawn puts the player exactly on that spawn and snaps the camera;
                // otherwise the relative X is kept and only the spawn's Y is taken.
                if (nearestSpawn) {
                    player.Position = spawn;
                    level.Camera.Position = player.CameraTarget;
                } else {
                    player.Position += newLevel.Position;
                    player.Position.Y = spawn.Y;
                    level.Camera.Position += newLevel.Position;
                }
                level.Session.RespawnPoint = spawn;
                player.Dashes = prevDashes;
                player.Stamina = prevStamina;
                player.Facing = facing;
                // Followers move by the player's displacement, then lose the Global tag and leave
                // DoNotLoad so they act as room entities again.
                foreach (Follower follower in leader.Followers) {
                    if (follower.Entity != null) {
                        follower.Entity.Position += player.Position - playerPrevPos;
                        follower.Entity.RemoveTag(Tags.Global);
                        level.Session.DoNotLoad.Remove(follower.ParentEntityID);
                    }
                }
                // The leader's trail points shift by the same displacement so followers keep
                // trailing instead of heading for old-room points.
                for (int i = 0; i < leader.PastPoints.Count; i++)
                    leader.PastPoints[i] += player.Position - playerPrevPos;
                leader.TransferFollowers();
                if (fadeIn)
                    new FadeWipe(level, true) { Duration = 3f };
            };
        }
    }

    private void AddCustomStates(On.Celeste.Player.orig_ctor orig, Player self, Vector2 position, PlayerSpriteMode spriteMode) {
        // orig runs first so the state machine already holds its built-in states; the new index is
        // stored in a static field that each constructed Player overwrites.
        orig(self, position, spriteMode);
        LightbulbFollower.ExplosionState = self.StateMachine.AddState(LightbulbFollower.LaunchUpdate, null, LightbulbFollower.LaunchBegin);
    }

    public override void OnInputInitialize() {
        // Uses the Grab binding on the gamepad with a 0.08 second buffer.
        Explosion = new VirtualButton(Settings.Instance.Grab, Input.Gamepad, 0.08f, 0.2f);
        base.OnInputInitialize();
    }

    private static void PauseCustomMusic(On.Celeste.Level.orig_StartPauseEffects orig, Level self) {
        orig(self);

        // Checks both the music now playing and the session's music event; the null-conditional
        // chain covers a session without audio state.
        if (IsPausedMusic(Audio.CurrentMusic) ||
            IsPausedMusic(self.Session?.Audio?.Music?.Event)) {
            // Only sets the pause flag; nothing here clears it.
            Audio.PauseMusic = true;
        }
    }

    private static bool IsPausedMusic(string eventName) {
        return !string.IsNullOrEmpty(eventName) &&
               MusicPausedByPauseMenu.Contains(eventName);
    }

    private static DashCollisionResults DashSwitchActivateLightbulb(On.Celeste.DashSwitch.orig_OnDashed orig, DashSwitch self, Player player, Vector2 direction) {
        // DynData reads the switch's private pressed and pressDirection fields.
        DynData<DashSwitch> switchData = new DynData<DashSwitch>(self);
        bool pressed = switchData.Get<bool>("pressed");
        Vector2 pressDirection = switchData.Get<Vector2>("pressDirection");
        // The state is read before orig runs, so bulbs fire only on the hit that actually presses
        // the switch: matching direction and not already pressed.
        if (direction == pressDirection && !pressed) {
            foreach (LightbulbFollower lightbulb in self.Scene.Tracker.GetEntities<LightbulbFollower>()) {
                lightbulb.Activate();
                // One lightning effect per bulb, from the switch's center to the bulb's.
                self.Scene.Add(new LightbulbLightningEffect(self.Center, lightbulb.Center));
            }
        }

        return orig(self, player, direction);
    }

    private static void levelVignetteHook(On.Celeste.LevelEnter.orig_Go orig, Session session, bool fromSaveData) {
        orig(session, fromSaveData);
        HiresSnow snow = null;
        // The overworld's snow is captured before the scene is replaced and is handed to
        // FactoryVignette.
        if (Engine.Scene is Overworld) {
            snow = (Engine.Scene as Overworld).Snow;
        }

        // Applies only to a new run of this map in normal mode, started from the beginning and not
        // resumed from save data.
        if (!fromSaveData && session.StartedFromBeginning && session.Area.GetSID() == "factory/LANTEVO/factory" && session.Area.Mode == AreaMode.Normal) {
            Engine.Scene = new FactoryVignette(session, snow);
        }
    }
}

public static class Extensions {
    /// <summary>
    /// Grows each of the machine's four private callback arrays by one slot and registers the
    /// callbacks there. Example: arrays of length 5 become length 6 and the method returns 5.
    /// </summary>
    public static int AddState(this StateMachine machine, Func<int> onUpdate, Func<IEnumerator> coroutine = null, Action begin = null, Action end = null) {
        DynData<StateMachine> machineData = new DynData<StateMachine>(machine);
        Action[] begins = machineData.Get<Action[]>("begins");
        Func<int>[] updates = machineData.Get<Func<int>[]>("updates");
        Action[] ends = machineData.Get<Action[]>("ends");
        Func<IEnumerator>[] coroutines = machineData.Get<Func<IEnumerator>[]>("coroutines");
        // The begins length serves as the new index, which assumes all four arrays share one
        // length.
        int length = begins.Length;
        Array.Resize(ref begins, begins.Length + 1);
        Array.Resize(ref updates, updates.Length + 1);
        Array.Resize(ref ends, ends.Length + 1);
        Array.Resize(ref coroutines, coroutines.Length + 1);
        // Array.Resize makes new arrays, so they must be written back or the machine keeps the
        // old, shorter ones.
        machineData.Set("begins", begins);
        machineData.Set("updates", updates);
        machineData.Set("ends", ends);
        machineData.Set("coroutines", coroutines);
        machine.SetCallbacks(length, onUpdate, coroutine, begin, end);
        return length;
    }
}

public class AbandonedFactoryHelperModuleSettings : EverestModuleSettings {}

public class AbandonedFactoryHelperModuleSession : EverestModuleSession {}

/// <summary>
/// Swaps this map's chapter-select icon textures just before each render, picking a completed
/// variant when the save shows the normal mode cleared.
/// </summary>
public static class ChapterCompleteIcon {
    private const string MapSID = "factory/LANTEVO/factory";
    private const string IconPath = "areas/factory/LANTEVO/sitm_icon";
    private const string CompleteIconPath = "areas/factory/LANTEVO/sitm_icon_complete";

    /// <summary>
    /// Reflection handles to private texture fields; a null handle is tolerated by the
    /// null-conditional sets in Apply.
    /// </summary>
    private static readonly System.Reflection.FieldInfo frontField =
        typeof(OuiChapterSelectIcon).GetField("front",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    private static readonly System.Reflection.FieldInfo backField =
        typeof(OuiChapterSelectIcon).GetField("back",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

    public static void Load() {
        On.Celeste.OuiChapterSelectIcon.Render += OnIconRender;
    }

    public static void Unload() {
        On.Celeste.OuiChapterSelectIcon.Render -= OnIconRender;
    }

    private static void OnIconRender(On.Celeste.OuiChapterSelectIcon.orig_Render orig, OuiChapterSelectIcon self) {
        Apply(self);
        orig(self);
    }

    private static void Apply(OuiChapterSelectIcon icon) {
        // Rejects out-of-range area indices before AreaData.Get is called.
        if (icon.Area < 0 || icon.Area >= AreaData.Areas.Count) {
            return;
        }

        AreaData data = AreaData.Get(icon.Area);
        if (data == null || data.SID != MapSID) {
            return;
        }

        // The completed icon is chosen only when the chapter is completed and that texture exists;
        // otherwise the normal icon is used.
        string iconPath = IsCompleted(data) && GFX.Gui.Has(CompleteIconPath)
            ? CompleteIconPath
            : IconPath;

        if (!GFX.Gui.Has(iconPath)) {
            return;
        }

        MTexture front = GFX.Gui[iconPath];
        // Without a matching _back texture, the front texture serves for both sides.
        MTexture back = GFX.Gui.Has(iconPath + "_back") ? GFX.Gui[iconPath + "_back"] : front;

        frontField?.SetValue(icon, front);
        backField?.SetValue(icon, back);
    }

    private static bool IsCompleted(AreaData data) {
        AreaKey key = data.ToKey();
        AreaStats stats = SaveData.Instance?.GetAreaStatsFor(key);
        // Modes[0] holds the normal mode's stats; with no save loaded, stats is null and the
        // result is false.
        return stats != null && stats.Modes[0].Completed;
    }
}
}

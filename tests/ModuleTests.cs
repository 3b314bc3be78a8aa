/*
 * Tests the factory helper mod by running text scenarios through Play.Run and then checking what
 * was left in Host.Level, Host.Player and Trace.Lines. A scenario names an area and a start mode,
 * lists rooms, solids, spawns and entities, and ends with input lines that read like Host.Step
 * calls: a frame count, then the buttons held. Each test starts its own Play.Run, and the checks
 * read the static Host state that run leaves behind, so tests cannot overlap; Play.cs turns off
 * xUnit parallelization for this. The Blast and Launch helpers drive the lightbulb explosion that
 * the launch-state, code and switch tests share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.AbandonedFactoryHelper;
using Celeste.Mod.AbandonedFactoryHelper.Controller;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace AbandonedFactoryHelper.Tests {
    public class ModuleTests {
        /// <summary>
        /// A 320x184 room at the world origin with a 16-pixel floor whose top is y 168, and a spawn
        /// standing on it at x 16.
        /// </summary>
        const string Room = "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 16 168\n";
        // The player spawns on a bulb, so it follows from the first frame.
        const string BulbRoom = "area factory/LANTEVO/factory normal save\n" + Room + "entity SolvovanHelper/Lightbulb 16 160\n";

        /// <summary>
        /// Reads the Tracker, so only tracked LightbulbFollower entities count; ToList takes a
        /// copy, so callers can change bulbs while iterating.
        /// </summary>
        static List<LightbulbFollower> Bulbs() => Host.Level.Tracker.GetEntities<LightbulbFollower>().Cast<LightbulbFollower>().ToList();

        // Recharges the bulbs (as Oshiro or a dash switch would) and blasts with a direction held.
        static void Blast(string dir) {
            // Activate comes first so the blast has a charged bulb; then one frame with grab and
            // the direction held sets it off.
            Bulbs().ForEach(b => b.Activate());
            // The loop below waits at most 20 frames for ExplosionState; if the state never comes,
            // it gives up silently and the caller's assertions report it.
            Host.Step(1, "grab", dir);
            // The blast freezes the game for 0.1 s; the launch takes the direction held after it.
            for (int i = 0; i < 20 && Host.Player.StateMachine.State != LightbulbFollower.ExplosionState; i++)
                Host.Step(1, dir);
        }

        // Launches and waits until the player has landed again.
        static void Launch(string dir) {
            Blast(dir);
            // 70 idle frames are the allowance for the player to land before the next launch.
            Host.Step(70);
        }

        // A launch direction of the code: U, D, L or R.
        static Vector2 Dir(char c) => c == 'U' ? -Vector2.UnitY : c == 'D' ? Vector2.UnitY : c == 'L' ? -Vector2.UnitX : Vector2.UnitX;

        /// <summary>
        /// Counts the handlers on every private static delegate field of the On.Celeste types, with
        /// 0 for a null field; the order of the counts follows reflection order, so arrays from two
        /// calls line up field by field.
        /// </summary>
        static int[] HookCounts() => typeof(Player).Assembly.GetTypes()
            .Where(t => t.Namespace == "On.Celeste")
            .SelectMany(t => t.GetFields(BindingFlags.NonPublic | BindingFlags.Static))
            .Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType))
            .Select(f => ((Delegate)f.GetValue(null))?.GetInvocationList().Length ?? 0).ToArray();

        [Fact]
        public void LoadHooksTheGameBuildsTheSpritesAndBindsExplosionToGrab() {
            Play.Run(BulbRoom + "input\n2\n");
            int[] loaded = HookCounts();
            // After a load, every hook field must have at least one handler.
            Assert.All(loaded, n => Assert.True(n > 0));
            Assert.True(AbandonedFactoryHelperModule.SpriteBank.Has("lightbulb"));
            // Explosion follows the grab button: true on the frame grab is held, false on the next
            // frame when only dash is held.
            Host.Step(1, "grab");
            Assert.True(AbandonedFactoryHelperModule.Explosion.Check);
            Host.Step(1, "dash");
            Assert.False(AbandonedFactoryHelperModule.Explosion.Check);

            // Unloading must detach every handler; after the reload, the counts must equal the
            // first ones, so handlers are attached again without being doubled.
            Everest.UnloadMods();
            Assert.All(HookCounts(), n => Assert.Equal(0, n));
            Play.Run(BulbRoom + "input\n2\n");
            Assert.Equal(loaded, HookCounts());
        }

        [Fact]
        public void TeleportGoesToTheNearestSpawnOfTheNewRoomWithItsFollowers() {
            // Room b sits at (1000, 400), so its spawns are at (1016, 568), (1280, 568) and (1150,
            // 500) in world coordinates; the trigger spans x 240 to 256 in room a.
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room +
                "entity key 100 160\nentity SolvovanHelper/FadeIntoWhiteThenTeleport 240 120 width=16 height=48 room=b\n" +
                "room b 1000 400 320 184\nsolid 0 168 320 16\nspawn 16 168\nspawn 280 168\nspawn 150 100\n" +
                "input\n300 right\n400\n");
            Assert.Contains("room b", Trace.Lines);
            // The player enters the trigger near (240..256, 168) relative to the room, so spawn
            // (280, 168) is about 40 px away, against about 110 and 230 for the others, and it
            // becomes both position and respawn point.
            Assert.Equal(new Vector2(1280, 568), Host.Player.Position);
            Assert.Equal(new Vector2(1280, 568), Host.Level.Session.RespawnPoint);
            Key key = Host.Level.Entities.OfType<Key>().Single();
            // The key at (100, 160) is picked up on the run right and must still follow the same
            // Leader after the room change.
            Assert.Same(Host.Player.Leader, key.Get<Follower>().Leader);
            Assert.True(Vector2.Distance(key.Position, Host.Player.Position) < 40);
        }

        [Fact]
        public void EveryNewPlayerGetsAWorkingLaunchState() {
            Play.Run(BulbRoom + "input\n2\n");
            Player first = Host.Player;
            Blast("up");
            Assert.Equal(LightbulbFollower.ExplosionState, first.StateMachine.State);
            first.Die(Vector2.Zero);
            // 90 frames is the allowance for death and respawn, after which Host.Player is a new
            // instance.
            Host.Step(90);
            Player second = Host.Player;
            Assert.NotSame(first, second);
            Blast("up");
            Assert.Equal(LightbulbFollower.ExplosionState, second.StateMachine.State);
            // A negative Y speed below -150 shows that the new player's launch state really moves
            // it upward, and not only that the state is entered.
            Assert.True(second.Speed.Y < -150);
        }

        [Fact]
        public void DashingAnUnpressedSwitchActivatesEveryBulbWithASparkEach() {
            // The second bulb at (60, 60) is not carried; the dash into the switch at x 200 must
            // charge it too.
            Play.Run(BulbRoom + "entity SolvovanHelper/Lightbulb 60 60\nentity dashSwitchH 200 152\n" +
                "input\n120 right\n1 right dash\n30\n");
            Assert.All(Bulbs(), b => Assert.True(b.IsActivated));
            // One spark per bulb gives exactly 2.
            Assert.Equal(2, Play.Count("+ LightbulbLightningEffect"));
            // After the bulbs are cleared, a second dash into the already pressed switch must
            // charge nothing and add no spark, so the count stays 2.
            Bulbs().ForEach(b => b.Deactivate());
            Host.Step(30, "right");
            Host.Step(1, "right", "dash");
            Host.Step(30);
            Assert.All(Bulbs(), b => Assert.False(b.IsActivated));
            Assert.Equal(2, Play.Count("+ LightbulbLightningEffect"));
        }

        [Fact]
        public void EachSparkChasesItsOwnBulb() {
            // One bulb follows the running player, the other waits up high at the left.
            Play.Run(BulbRoom + "entity SolvovanHelper/Lightbulb 40 60\nentity dashSwitchH 200 152\n" +
                "input\n120 right\n1 right dash\n");
            // Where each spark was last seen: the bulb nearest to it and how near.
            Dictionary<Entity, (LightbulbFollower bulb, float distance)> last = new Dictionary<Entity, (LightbulbFollower, float)>();
            // Every frame, each live spark is matched to its nearest bulb; entries stay in the
            // dictionary after a spark is gone, so each one holds that spark's last sighting.
            for (int i = 0; i < 60; i++) {
                foreach (LightbulbLightningEffect spark in Host.Level.Entities.OfType<LightbulbLightningEffect>()) {
                    LightbulbFollower bulb = Bulbs().OrderBy(b => Vector2.Distance(spark.Position, b.Center)).First();
                    last[spark] = (bulb, Vector2.Distance(spark.Position, bulb.Center));
                }
                // Walking left pulls the following bulb away from the fixed one, so the two sparks
                // have to head to different places.
                Host.Step(1, "left");
            }
            // Exactly two spark entities were ever seen, each ended within 12 px of a bulb, and
            // they ended at different bulbs.
            Assert.Equal(2, last.Count);
            Assert.All(last.Values, v => Assert.True(v.distance < 12));
            Assert.Equal(2, last.Values.Select(v => v.bulb).Distinct().Count());
        }

        [Fact]
        public void FreshStartShowsTheVignetteWhoseSkipLoadsTheLevel() {
            // About 2900 frames let the intro pages play; then pause, one down and confirm pick
            // the menu entry that the test checks is "menu Skip".
            Play.Run("area factory/LANTEVO/factory normal fresh\n" + Room +
                "input\n2900\n1 pause\n5\n1 down\n5\n1 confirm\n120\n");
            Assert.Contains("text page: The road ends at the edge of the valley.", Trace.Lines);
            // Typed character by character: only the slow fifth page lasts long enough to flicker.
            Assert.Contains("audio play event:/LANTEVO/SFX/lightFlicker", Trace.Lines);
            Assert.Contains("menu Skip", Trace.Lines);
            // After the skip, room a is loaded and a player exists.
            Assert.Contains("room a", Trace.Lines);
            Assert.NotNull(Host.Player);
        }

        [Fact]
        public void OtherStartsGoStraightToTheLevel() {
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room + "input\n2\n");
            // With the save start, no vignette page is shown and the first room line is room a.
            Assert.DoesNotContain(Trace.Lines, l => l.StartsWith("text page:"));
            Assert.Equal("room a", Trace.Lines.First(l => l.StartsWith("room")));
            Assert.NotNull(Host.Player);
        }

        [Theory]
        [InlineData("event:/BZFR/OST/HalogenIntro", false, true)]
        [InlineData("event:/LANTEVO/OST/RustyOmen", true, true)]
        [InlineData("event:/BZFR/OST/Halogen", true, false)]
        public void PauseMenuPausesOnlyListedChapterMusic(string music, bool playing, bool paused) {
            // When playing is false, only the session's music event is set, with nothing started;
            // the first case shows that this is enough to pause.
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room + "input\n2\n");
            if (playing)
                Audio.SetMusic(music);
            else
                Host.Level.Session.Audio.Music.Event = music;
            Host.Step(1, "pause");
            Assert.True(Host.Level.Paused);
            // RustyOmen is paused as well, but Halogen is not, even though it is playing, so the
            // choice depends on the event name.
            Assert.Equal(paused, Audio.PauseMusic);
        }

        [Fact]
        public void ChapterSelectIconIsCompleteOnceTheASideIsCleared() {
            // Save and Quit from the pause menu: the Overworld's chapter select shows the plain icon.
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room + "input\n2\n1 pause\n5\n1 down\n5\n1 confirm\n10\n");
            Assert.Contains("icon factory/LANTEVO/factory areas/factory/LANTEVO/sitm_icon", Trace.Lines);
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room + "input\n2\n");
            // Once CompleteArea has run, the next icon trace must use the complete variant.
            Host.Level.CompleteArea();
            Host.Step(10);
            Assert.Contains("icon factory/LANTEVO/factory areas/factory/LANTEVO/sitm_icon_complete", Trace.Lines);
        }

        [Fact]
        public void DreamDashThroughASwitchBlockSwitchesItOncePerCooldown() {
            // The switch block (x 80..112, y 140..168) lies inside the dream block (x 32..152, y
            // 120..168), so a dream dash to the right passes through it.
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room +
                "entity SolvovanHelper/DreamBounceManager 0 0\nentity dreamBlock 32 120 width=120 height=48\n" +
                "entity switchBlock 80 140 width=32 height=28\ninput\n10\n1 dash right\n60\n");
            SwitchBlock block = Host.Level.Entities.OfType<SwitchBlock>().Single();
            Assert.Contains("audio play event:/char/madeline/dreamblock_enter", Trace.Lines);
            // Over 60 frames inside the block the switch count stays at exactly 2, and the last
            // direction points right and down.
            Assert.Equal(2, block.Switches);
            Assert.True(block.LastDirection.X > 0 && block.LastDirection.Y > 0);
        }

        [Fact]
        public void LaunchCodeRevealsTheHiddenHearts() {
            Play.Run(BulbRoom + "entity SolvovanHelper/ExplosionCodeController 160 80\nentity blackGem 160 40\ninput\n2\n");
            HeartGem heart = Host.Level.Entities.OfType<HeartGem>().Single();
            Assert.False(heart.Visible || heart.Collidable);
            // These eleven launches match the first eleven steps; the cutscene must not start
            // until the twelfth, a right.
            foreach (string dir in "up left up right right right left right down up left".Split(' '))
                Launch(dir);
            Assert.DoesNotContain("cutscene start CS_HeartAppear", Trace.Lines);
            Launch("right");
            Assert.Contains("cutscene start CS_HeartAppear", Trace.Lines);
            // 400 frames let the heart cutscene run to its end.
            Host.Step(400);
            Assert.Contains("cutscene end CS_HeartAppear", Trace.Lines);
            Assert.True(Host.Level.Session.GetFlag(ExplosionCodeController.SolvedFlag));
            Assert.True(heart.Visible && heart.Collidable);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void AWrongStepRestartsTheCodeKeepingWhatStillBeginsIt() {
            Play.Run(BulbRoom + "entity SolvovanHelper/ExplosionCodeController 160 80\ninput\n2\n");
            ExplosionCodeController code = Host.Level.Tracker.GetEntity<ExplosionCodeController>();
            // Eleven right steps, then a wrong one and the last: not solved.
            foreach (char c in "ULURRRLRDUUR")
                code.UpdateExplosionDirection(Dir(c));
            Host.Step(2);
            Assert.DoesNotContain("cutscene start CS_HeartAppear", Trace.Lines);
            // A wrong Up that begins the code again counts as its first step.
            foreach (char c in "ULUULURRRLRDUL")
                code.UpdateExplosionDirection(Dir(c));
            Host.Step(2);
            Assert.DoesNotContain("cutscene start CS_HeartAppear", Trace.Lines);
            code.UpdateExplosionDirection(Dir('R'));
            Host.Step(2);
            Assert.Contains("cutscene start CS_HeartAppear", Trace.Lines);
        }

        [Fact]
        public void SkippingTheHeartCutsceneStillRevealsTheHearts() {
            Play.Run(BulbRoom + "entity SolvovanHelper/ExplosionCodeController 160 80\nentity blackGem 160 40\ninput\n2\n");
            ExplosionCodeController code = Host.Level.Tracker.GetEntity<ExplosionCodeController>();
            foreach (char c in "ULURRRLRDULR")
                code.UpdateExplosionDirection(Dir(c));
            Host.Step(60);
            // Sixty frames into the cutscene the player is held in StDummy; esc skips it.
            Assert.Equal(Player.StDummy, Host.Player.StateMachine.State);
            Host.Step(1, "esc");
            Host.Step(60);
            Assert.Contains("cutscene skip CS_HeartAppear", Trace.Lines);
            // The skip must still set the flag, reveal the heart and give control back.
            Assert.True(Host.Level.Session.GetFlag(ExplosionCodeController.SolvedFlag));
            HeartGem heart = Host.Level.Entities.OfType<HeartGem>().Single();
            Assert.True(heart.Visible && heart.Collidable);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void AnActiveBulbBlastLaunchesThePlayerAndSetsOffWhatIsInRange() {
            // The resizable switch at x 56, the ceiling switch at x 90 and the switch block at x
            // 110 are near the blast; the block at (280, 40) is meant to be out of range.
            Play.Run(BulbRoom + "entity SolvovanHelper/ResizableDashSwitch 56 140 side=Up width=24\nentity switchBlock 110 120 width=16 height=16\n" +
                "entity dashSwitchV 90 128 ceiling=true\n" +
                "entity switchBlock 280 40 width=16 height=16\ninput\n60 right\n");
            Vector2 at = Host.Player.Position;
            Blast("right");
            Assert.Equal(LightbulbFollower.ExplosionState, Host.Player.StateMachine.State);
            Host.Step(5);
            // Moving right by more than 20 px and ending higher shows a launch toward the held
            // direction and upward.
            Assert.True(Host.Player.X > at.X + 20 && Host.Player.Y < at.Y);
            Assert.All(Host.Level.Entities.OfType<DashSwitch>(), s => Assert.True(s.Pressed));
            // Sorted by X, only the near block switches once; the far one stays at 0.
            Assert.Equal(new[] { 1, 0 }, Host.Level.Entities.OfType<SwitchBlock>().OrderBy(b => b.X).Select(b => b.Switches));
        }

        [Fact]
        public void DashingAResizableSwitchTurnsItsSwitchOn() {
            Play.Run("area factory/LANTEVO/factory normal save\n" + Room +
                "entity SolvovanHelper/ResizableDashSwitch 200 120 side=Right height=48\ninput\n120 right\n1 right dash\n20\n");
            ResizableDashSwitch sw = Host.Level.Tracker.GetEntity<ResizableDashSwitch>();
            // The height parameter sets the switch size.
            Assert.Equal(48, sw.Height);
            // Dashing into the Right side of the switch activates its Switch component.
            Assert.True(sw.Get<Switch>().Activated);
            sw.LightOff();
            Assert.False(sw.Get<VertexLight>().Visible);
        }

        [Fact]
        public void GrabbingDuringALaunchPicksUpOnlyAHoldableInReach() {
            Play.Run(BulbRoom + "input\n2\n");
            // Two carryable things (as a theo crystal would be): one far away, one on the launch path.
            Entity far = new Entity(new Vector2(280, 160)) { Collider = new Hitbox(8, 8, -4, -4) }, near = new Entity(new Vector2(16, 140)) { Collider = new Hitbox(8, 8, -4, -4) };
            Holdable farHold = new Holdable(), nearHold = new Holdable();
            far.Add(farHold);
            near.Add(nearHold);
            Host.Level.Add(far);
            Host.Level.Add(near);
            // One frame lets the new entities be added before the blast.
            Host.Step(1);
            Blast("up");
            Host.Step(20, "grab");
            // Holding grab through the launch picks up only the near holdable.
            Assert.Null(farHold.Holder);
            Assert.Same(nearHold, Host.Player.Holding);
        }
    }
}

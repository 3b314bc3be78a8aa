/*
 * Scripted integration tests for the factory helper's entities. Each test builds a level from a
 * text script with `Play.Run`. The script lists an area, rooms, floor solids, a spawn point,
 * entities with their attributes and nodes, and then an `input` section of frame counts and held
 * buttons. The test then advances frames with `Host.Step` and checks player, level and session
 * state, or the lines recorded in `Trace.Lines`, which `Play.Count` and `Play.Has` search. The
 * `SpeedBerry` type at the end gives the cinematic test a follower whose type name the trigger
 * checks.
 */
using System.Linq;
using System.Reflection;
using Celeste;
using Celeste.Mod.AbandonedFactoryHelper.Cutscenes;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace AbandonedFactoryHelper.Tests {
    public class EntityTests {
        const string Area = "area factory/LANTEVO/factory normal save\n";
        /// <summary>
        /// One 320 by 184 room with a 16-high floor whose top is at y 168. The spawn y is also 168,
        /// so the player starts on the floor at x 16.
        /// </summary>
        const string Room = Area + "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 16 168\n";

        /// <summary>
        /// Returns the tracked entity of type `T` from the level the last `Play.Run` built. Tests
        /// that place a single instance of a type use it.
        /// </summary>
        static T Get<T>() where T : Entity => Host.Level.Tracker.GetEntity<T>();

        [Fact]
        public void ActorLiftSpeedGraceTriggerSetsTheGraceTimeInsideAndWrites016OnLeave() {
            // The trigger spans x 60 to 200. Forty frames of walking right from x 16 puts the
            // player inside it.
            Play.Run(Room + "entity SolvovanHelper/ActorLiftSpeedGraceTimeTrigger 60 120 width=140 height=48 amount=0.5\n" +
                "input\n40 right\n");
            // Inside the trigger, the grace time equals the trigger's `amount`.
            Assert.Equal(0.5f, Host.Player.LiftSpeedGraceTime);
            Host.Step(120, "right");
            // After 120 more frames of walking right, the player is past x 200, and the grace time
            // must read 0.16.
            Assert.Equal(0.16f, Host.Player.LiftSpeedGraceTime);
        }

        [Fact]
        public void LiftSpeedExtendTriggerRestoresThePreviousGraceTimeUnlessPersistent() {
            // Two triggers with a gap between them: a non-persistent one at x 60–120 with 0.5, and
            // a persistent one at x 180–240 with 0.3.
            Play.Run(Room + "entity SolvovanHelper/LiftSpeedExtendTrigger 60 120 width=60 height=48 amount=0.5\n" +
                "entity SolvovanHelper/LiftSpeedExtendTrigger 180 120 width=60 height=48 amount=0.3 persistent=true\n" +
                "input\n40 right\n");
            Assert.Equal(0.5f, Host.Player.LiftSpeedGraceTime);
            // Fifty more frames leave the first trigger but stop short of the second, so the value
            // reverts to 0.16.
            Host.Step(50, "right");
            Assert.Equal(0.16f, Host.Player.LiftSpeedGraceTime);
            Host.Step(80, "right");
            // Checks that the player has passed the right edge of the persistent trigger (180 +
            // 60) before reading its value, so the 0.3 is what stays after leaving.
            Assert.True(Host.Player.X > 240);
            Assert.Equal(0.3f, Host.Player.LiftSpeedGraceTime);
        }

        [Fact]
        public void ExtendInputBufferTriggerLengthensJumpAndDashBufferWhileInside() {
            // With `dash=true`, the dash buffer is lengthened together with the jump buffer.
            Play.Run(Room + "entity SolvovanHelper/ExtendInputBufferTrigger 60 120 width=140 height=48 amount=0.3 dash=true\n" +
                "input\n40 right\n");
            Assert.Equal(0.3f, Celeste.Input.Jump.BufferTime);
            Assert.Equal(0.3f, Celeste.Input.Dash.BufferTime);
            Host.Step(120, "right");
            // Once the player has left the trigger, both buffers must be back at 0.08.
            Assert.Equal(0.08f, Celeste.Input.Jump.BufferTime);
            Assert.Equal(0.08f, Celeste.Input.Dash.BufferTime);
        }

        /// <summary>
        /// A 16-wide trigger at x 60 showing one dialog title. Short triggers like this are crossed
        /// more than once by the input that follows.
        /// </summary>
        const string Title = "entity SolvovanHelper/CinematicIntroTrigger 60 120 width=16 height=48 dialogID=SiTM_title_factory showTime=1\n";

        [Fact]
        public void CinematicIntroTypesItsTitleOnceAndThenLeaves() {
            // The player walks into the trigger and then back out to the left, so it is entered
            // twice before the later steps.
            Play.Run(Room + Title + "input\n40 right\n60 left\n");
            // Before typing starts, no character of the title is shown.
            BlackBars bars = Host.Level.Entities.OfType<BlackBars>().Single();
            // Reads the non-public `text` field of `BlackBars` by reflection. This depends on that
            // field name existing; `GetValue` on a missing field would throw a null reference.
            FancyText.Text text = (FancyText.Text)typeof(BlackBars).GetField("text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(bars);
            Assert.All(text.Nodes.OfType<FancyText.Char>(), c => Assert.Equal(0f, c.Fade));
            Host.Step(40, "right");
            // The long idle step lets the typing finish and the bars leave.
            Host.Step(1000);
            // Exactly one `BlackBars` was added, although the trigger was entered several times.
            Assert.Equal(1, Play.Count("+ BlackBars"));
            // Expects one drip sound per title character. "The Abandoned Factory" has 21
            // characters, so 21 plays.
            Assert.Equal("The Abandoned Factory".Length, Play.Count("audio play event:/BZFR/SFX/water_drip 2"));
            Assert.Contains("- BlackBars", Trace.Lines);
        }

        [Fact]
        public void CinematicIntroIsNotShownAgainInTheSessionNorOnGoldenOrSpeedBerryRuns() {
            // Again after the room reloads: the session remembers it.
            Play.Run(Room + Title + "input\n40 right\n");
            Assert.Equal(1, Play.Count("+ BlackBars"));
            // Puts the player back at the spawn point and reloads room a as a respawn. This
            // rebuilds the trigger while keeping the session, so only the session can stop a
            // second showing.
            Host.Player.Position = new Vector2(16, 168);
            Host.Level.Session.Level = "a";
            Host.Level.UnloadLevel();
            Host.Level.LoadLevel(Player.IntroTypes.Respawn);
            Host.Step(40, "right");
            Assert.Equal(1, Play.Count("+ BlackBars"));

            Play.Run(Room + Title + "input\n1\n");
            // The golden flag is set before the player reaches the trigger, so the intro must be
            // skipped from the start.
            Host.Level.Session.GrabbedGolden = true;
            Host.Step(40, "right");
            Assert.Equal(0, Play.Count("+ BlackBars"));

            Play.Run(Room + Title + "input\n1\n");
            // Adds a `SpeedBerry` and makes it follow the player through its `Follower`. This way
            // the trigger sees a follower of that type on the player's leader.
            Celeste.Mod.CollabUtils2.Entities.SpeedBerry berry = new Celeste.Mod.CollabUtils2.Entities.SpeedBerry(Host.Player.Position);
            Host.Level.Add(berry);
            Host.Player.Leader.GainFollower(berry.Follower);
            Host.Step(40, "right");
            Assert.Equal(0, Play.Count("+ BlackBars"));
        }

        [Fact]
        public void CollapseReunionShakesDropsAndExplodesTheEndBarrier() {
            // The player spawns on the lightbulb at x 100. NPC scenes 36 and 37 stand to the left,
            // and a 48 by 24 barrier of group g hangs at y 40.
            Play.Run(Area + "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 100 168\n" +
                "entity SolvovanHelper/Lightbulb 100 160\n" +
                "entity SolvovanHelper/CustomFactoryNPC 40 160 scene=36\nentity SolvovanHelper/CustomFactoryNPC 80 160 scene=37\n" +
                "entity SolvovanHelper/CollapseRoomEndBarrier 120 40 width=48 height=24 groupId=g\ninput\n1\n");
            // Steps at most 400 frames until the debris loop starts. The assertion below fails if
            // it never starts.
            for (int i = 0; i < 400 && !Play.Has("audio loop event:/BZFR/SFX/Collapse/debrisFall"); i++)
                Host.Step();
            Assert.Contains("audio loop event:/BZFR/SFX/Collapse/debrisFall", Trace.Lines);
            CollapseRoomEndBarrier barrier = Get<CollapseRoomEndBarrier>();
            // The barrier's y is taken once shaking has begun, so the later comparison shows a
            // fall.
            float top = barrier.Y;
            Host.Step(120);
            Assert.True(barrier.Y > top);
            Host.Step(300);
            // The stop of the debris loop, the ceiling-break sound and the barrier's removal all
            // come within the next 300 frames.
            Assert.Contains("audio stop event:/BZFR/SFX/Collapse/debrisFall", Trace.Lines);
            Assert.Contains("audio play event:/game/03_resort/suite_bad_ceilingbreak", Trace.Lines);
            Assert.Contains("- CollapseRoomEndBarrier", Trace.Lines);
        }

        [Fact]
        public void CollapseRoomEndTriggerRefillsDetonatesTheBulbAndDropsEveryBarrier() {
            // The end trigger's two nodes sit between the trigger and the group g barrier. The
            // group h barrier at the origin is far from everything, yet it is still expected to
            // drop.
            Play.Run(Room + "entity SolvovanHelper/Lightbulb 30 160\nentity SolvovanHelper/RechargeOshiro 60 130\n" +
                "entity SolvovanHelper/CollapseRoomEndTrigger 120 120 width=16 height=48\nnode 200 140\nnode 250 100\n" +
                "entity SolvovanHelper/CollapseRoomEndBarrier 280 100 width=24 height=68 groupId=g\n" +
                "entity SolvovanHelper/CollapseRoomEndBarrier 0 0 width=24 height=24 groupId=h\ninput\n70 right\n300\n");
            string[] order = { "audio play event:/BZFR/SFX/oshiroRecharge", "audio play event:/BZFR/SFX/snap",
                "audio play event:/new_content/game/10_farewell/puffer_splode", "audio play event:/BZFR/SFX/edwinDisappear" };
            // Every one of the four sounds must be in the trace. Mapping them to their first
            // indexes and counting the distinct non-negative ones gives 4 only if none is missing.
            Assert.Equal(order.Length, order.Select(l => Trace.Lines.IndexOf(l)).Distinct().Count(i => i >= 0));
            // The first indexes must already be in ascending order: recharge, snap, explosion,
            // then disappearance.
            Assert.Equal(order.Select(l => Trace.Lines.IndexOf(l)).OrderBy(i => i), order.Select(l => Trace.Lines.IndexOf(l)));
            // Both barriers go, groups g and h alike. The finale test below expects the opposite
            // behaviour.
            Assert.Equal(2, Play.Count("- CollapseRoomEndBarrier"));
            Assert.Contains("- LightbulbFollower", Trace.Lines);
        }

        [Fact]
        public void CollapseRoomFinaleDropsOnlyItsGroupAndGivesTimeBack() {
            Play.Run(Room + "entity SolvovanHelper/Lightbulb 30 160\nentity SolvovanHelper/RechargeOshiro 60 130\n" +
                "entity SolvovanHelper/CollapseRoomFinaleTrigger 120 120 width=16 height=48 groupId=g\nnode 200 140\nnode 160 120\nnode 250 100\n" +
                "entity SolvovanHelper/CollapseRoomEndBarrier 280 40 width=24 height=60 groupId=g\n" +
                "entity SolvovanHelper/CollapseRoomEndBarrier 0 0 width=24 height=24 groupId=h\ninput\n70 right\n10\n");
            // Eighty frames in, the finale has slowed time below normal speed.
            Assert.True(Engine.TimeRate < 1f);
            Host.Step(300);
            Assert.Equal(1, Play.Count("- CollapseRoomEndBarrier"));
            // Only the group g barrier was removed. The one left is group h, whose `GroupId`
            // proves the filtering.
            Assert.Equal("h", Get<CollapseRoomEndBarrier>().GroupId);
            Assert.Contains("audio play event:/new_content/game/10_farewell/puffer_splode", Trace.Lines);
            // After 310 frames in total, the time rate is back to 1.
            Assert.Equal(1f, Engine.TimeRate);

            // Oshiro is still on his way to his next node when the finale rushes him off.
            Play.Run(Room + "entity SolvovanHelper/Lightbulb 30 160\nentity SolvovanHelper/RechargeOshiro 60 160 moveTime=3\nnode 100 60\n" +
                "entity SolvovanHelper/CollapseRoomFinaleTrigger 120 120 width=16 height=48 groupId=g\nnode 200 140\nnode 160 120\nnode 250 100\n" +
                "input\n70 right\n300\n");
            // Oshiro is placed with `moveTime=3` toward node (100,60). He must end at the finale's
            // second node (160,120), not at his own.
            Assert.Equal(new Vector2(160, 120), Get<RechargeOshiro>().Position);
            Assert.Equal(1f, Engine.TimeRate);
        }

        [Fact]
        public void CollapsingMetalCracksThenBreaksAndFallsOutOfTheRoom() {
            // The floor has a gap from x 140 to 260. The collapsing metal bridges its left end,
            // and Oshiro's node sits at (280,60).
            Play.Run(Area + "room a 0 0 320 184\nsolid 0 168 140 16\nsolid 260 168 60 16\nspawn 40 168\n" +
                "entity SolvovanHelper/CollapsingMetal 140 168\nentity SolvovanHelper/CustomFactoryNPC 100 160 scene=34\n" +
                "entity SolvovanHelper/Lightbulb 300 100\nentity SolvovanHelper/RechargeOshiro 300 60\nnode 280 60\ninput\n60\n");
            CollapsingMetal metal = Get<CollapsingMetal>();
            // Steps until the metal first leaves y 168, with a 400-frame cap.
            for (int i = 0; i < 400 && metal.Y == 168f; i++)
                Host.Step();
            // The first movement is a 4-pixel dip to y 172. The platform is still solid and has
            // not played its break sound.
            Assert.Equal(172f, metal.Y);
            Assert.True(metal.Collidable);
            Assert.DoesNotContain("audio play event:/BZFR/SFX/Collapse/metalPlatformBreak", Trace.Lines);
            // Within 200 more frames it breaks and is removed.
            Host.Step(200);
            Assert.Contains("audio play event:/BZFR/SFX/Collapse/metalPlatformBreak", Trace.Lines);
            Assert.Contains("- CollapsingMetal", Trace.Lines);
        }

        [Fact]
        public void DecalFadeTriggerFadesItsDecalsWithThePlayersX() {
            // Decal a fades out and decal b fades in across a 200-wide trigger starting at x 60.
            // Ninety frames of walking right puts the player partway across.
            Play.Run(Room + "entity decal 100 100 texture=a.png\nentity decal 140 100 texture=b.png\n" +
                "entity SolvovanHelper/DecalFadeTrigger 60 120 width=200 height=48 fadeOutDecalNames=a fadeInDecalNames=b\ninput\n90 right\n");
            Decal a = Host.Level.Entities.FindAll<Decal>().First(d => d.Name == "a");
            Decal b = Host.Level.Entities.FindAll<Decal>().First(d => d.Name == "b");
            // Fraction of the trigger crossed. For example, with the player at x 120, t = 60 / 200
            // = 0.3.
            float t = (Host.Player.X - 60f) / 200f;
            Assert.InRange(t, 0.2f, 0.8f);
            // Alpha follows the player's position with a 2-unit tolerance. At t = 0.3, a is near
            // 255 × 0.7 = 178.5 and b near 76.5.
            Assert.InRange(a.Color.A, 255 * (1 - t) - 2, 255 * (1 - t) + 2);
            Assert.InRange(b.Color.A, 255 * t - 2, 255 * t + 2);
        }

        [Fact]
        public void ExplodingTankBuildsUpNearThePlayerThenExplodesIntoDebris() {
            // The tank at x 200 stays idle while the player, after 60 frames, is still far to the
            // left.
            Play.Run(Room + "entity SolvovanHelper/ExplodingTank 200 136\ninput\n60 right\n");
            Assert.DoesNotContain("audio loop event:/BZFR/SFX/Collapse/explosionLoop", Trace.Lines);
            Host.Step(60, "right");
            // Sixty more frames of walking right bring the player close enough to start the
            // build-up loop.
            Assert.Contains("audio loop event:/BZFR/SFX/Collapse/explosionLoop", Trace.Lines);
            Host.Step(100);
            Assert.Contains("audio play event:/BZFR/SFX/Collapse/explosionEnd", Trace.Lines);
            // The default explosion spawns exactly 50 debris pieces.
            Assert.Equal(50, Play.Count("+ TankDebris"));
        }

        [Fact]
        public void ExplodingTankVariantsPickSoundLayerAndDebris() {
            // A background tank with a debris path that names nothing. The test expects the `_bg`
            // sound pair and no debris at all.
            Play.Run(Room + "entity SolvovanHelper/ExplodingTank 100 136 variant=background debrisPath=nothing/here\ninput\n60 right\n200\n");
            // Each variant is expected to set its own fixed depth.
            Assert.Equal(9000, Host.Level.Entities.FindAll<ExplodingTank>().Single().Depth);
            Assert.Contains("audio loop event:/BZFR/SFX/Collapse/explosionLoop_bg", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/Collapse/explosionEnd_bg", Trace.Lines);
            Assert.Equal(0, Play.Count("+ TankDebris"));

            // A foreground tank builds up and explodes in front, with shake and its own sound.
            Play.Run(Room + "entity SolvovanHelper/ExplodingTank 100 136 variant=foreground buildupDuration=0.5\ninput\n60 right\n200\n");
            Assert.Equal(-14000, Host.Level.Entities.FindAll<ExplodingTank>().Single().Depth);
            Assert.Contains("audio loop event:/BZFR/SFX/Collapse/explosionLoop", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/Collapse/explosionEnd", Trace.Lines);
        }

        [Fact]
        public void FactoryCutsceneTriggerDrivesTheIntroCarInAndHandsControlBack() {
            // A 1600-wide room with the cutscene trigger at its left edge, under the spawn point,
            // so the cutscene starts without movement.
            Play.Run(Area + "room a -14000 0 1600 184\nsolid 0 168 1600 16\nspawn 16 168\n" +
                "entity SolvovanHelper/FactoryCutsceneTrigger 0 120 width=48 height=48 scene=0\ninput\n60\n");
            Assert.Contains("cutscene start CS_DriveIntro", Trace.Lines);
            Assert.Contains("audio loop event:/BZFR/SFX/carEngineLoop", Trace.Lines);
            DummyIntroCar car = Host.Level.Entities.FindAll<DummyIntroCar>().Single();
            float x = car.X;
            Host.Step(300);
            // The intro car covers more than 400 pixels in 300 frames.
            Assert.True(car.X > x + 400);
            Host.Step(1200);
            Assert.Contains("dialog SiTM_driveWalkup: Madeline: Nobody around. Guess I will let myself in.", Trace.Lines);
            // The cutscene ends exactly once and leaves the player in the normal state.
            Assert.Equal(1, Play.Count("cutscene end CS_DriveIntro"));
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void ElevatorWithNpc5RisesHaltsFallsCrashesAndTeleports() {
            // The elevator stands in the floor gap between x 140 and 180, and its node lies higher
            // at y 100. NPC scene 5 starts the ride. Room c-12-in is the expected destination.
            Play.Run(Area + "room a 0 0 320 400\nsolid 0 368 140 16\nsolid 180 368 140 16\nspawn 100 368\n" +
                "entity SolvovanHelper/FactoryElevator 160 334\nnode 160 100\nentity SolvovanHelper/CustomFactoryNPC 300 360 scene=5\n" +
                "room c-12-in 400 0 320 184\nsolid 0 168 320 16\nspawn 40 168\ninput\n600\n");
            FactoryElevator elevator = Get<FactoryElevator>();
            // After 600 frames, the elevator has already risen above its placed y.
            Assert.True(elevator.Y < 334);
            Host.Step(3000);
            string[] order = { "audio loop event:/BZFR/SFX/elevatorMove", "audio play event:/BZFR/SFX/elevatorHalt",
                "dialog SiTM_elevator_fail_1: Madeline: Why did it stop?", "audio play event:/BZFR/SFX/elevatorFall1",
                "audio play event:/BZFR/SFX/elevatorFall2", "minitextbox SiTM_elevator_fail_3: Madeline: Hold on!",
                "audio play event:/BZFR/SFX/elevatorCrashEnd", "cutscene end CS_ElevatorFailure", "room c-12-in" };
            // Maps each expected line to its first index. None may be absent (-1), and the indexes
            // must already be in order.
            int[] at = order.Select(l => Trace.Lines.IndexOf(l)).ToArray();
            Assert.DoesNotContain(-1, at);
            Assert.Equal(at.OrderBy(i => i), at);
            Assert.Equal("c-12-in", Host.Level.Session.Level);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void FadeIntoWhiteTeleportsAndGivesControlBackAfterTheFade() {
            // The fade trigger's `room=b` names the second room in the script, the teleport
            // target.
            Play.Run(Room + "entity SolvovanHelper/FadeIntoWhiteThenTeleport 60 120 width=16 height=48 room=b\n" +
                "room b 400 0 320 184\nsolid 0 168 320 16\nspawn 40 168\ninput\n40 right\n");
            Assert.Equal(Player.StDummy, Host.Player.StateMachine.State);
            // Touching the trigger puts the player into the dummy state and makes the screen wipe
            // white.
            Assert.Equal(Color.White, ScreenWipe.WipeColor);
            Host.Step(260);
            Assert.Equal("b", Host.Level.Session.Level);
            // The room has changed, but control is still withheld while the fade finishes.
            Assert.Equal(Player.StDummy, Host.Player.StateMachine.State);
            Host.Step(200);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
            // Control returns and the wipe colour is reset to black, so later transitions are not
            // white.
            Assert.Equal(Color.Black, ScreenWipe.WipeColor);
            float x = Host.Player.X;
            Host.Step(20, "right");
            // Twenty frames of input must move the player more than 10 pixels, proving that input
            // is live again.
            Assert.True(Host.Player.X > x + 10);
        }

        [Fact]
        public void TalkingToTheLeverSetsItsFlagOnce() {
            // The player talks to the lever twice, 60 frames apart. Its flag is set and its sound
            // plays only once.
            Play.Run(Room + "entity SolvovanHelper/HugeMessLever 100 150 flag=lever_on\ninput\n56 right\n1 talk\n60\n1 talk\n60\n");
            Assert.True(Host.Level.Session.GetFlag("lever_on"));
            Assert.Equal(1, Play.Count("audio play event:/BZFR/SFX/lever"));
        }

        /// <summary>
        /// The player spawns at (104,80), above the pipe at (100,100), so a down dash lands on it.
        /// </summary>
        const string Valve = Area + "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 104 80\nentity SolvovanHelper/HugeMessPipe 100 100 flag=valve_on\n";

        [Fact]
        public void DownDashTurnsTheValveAndSetsItsFlags() {
            Play.Run(Valve + "input\n30\n");
            Assert.DoesNotContain("audio play event:/BZFR/SFX/drill", Trace.Lines);
            // A single frame of dash with down held starts the turn.
            Host.Step(1, "dash", "down");
            Host.Step(70);
            Assert.Contains("audio play event:/BZFR/SFX/drill", Trace.Lines);
            // Seventy frames later, the audio flag is set, but the valve's own flag is not yet.
            Assert.True(Host.Level.Session.GetFlag("hm_audio_flag"));
            Assert.False(Host.Level.Session.GetFlag("valve_on"));
            Host.Step(40);
            // The valve flag follows within 40 more frames.
            Assert.True(Host.Level.Session.GetFlag("valve_on"));
        }

        [Fact]
        public void TurnedValveSitsTwelveDownWhetherTurnedNowOrLoadedTurned() {
            // The pipe is dashed twice. The second dash must leave a turned valve where it is.
            Play.Run(Valve + "input\n30\n1 dash down\n40\n1 dash down\n120\n");
            Assert.True(Host.Level.Session.GetFlag("valve_on"));
            // The pipe's y is expected to equal its placed y of 100.
            Assert.Equal(100f, Get<HugeMessPipe>().Y);

            // The `flag` line sets `valve_on` before the room loads, so the pipe starts in the
            // turned state. The test expects the same y.
            Play.Run("flag valve_on\n" + Valve + "input\n30\n1 dash down\n60\n");
            Assert.Equal(100f, Get<HugeMessPipe>().Y);
        }

        [Fact]
        public void InvisibleBarrierStopsAConnectedMoveBlockWhichBreaksFlushAgainstIt() {
            // The player spawns on top of the move block (spawn y 120 equals the block's top). An
            // invisible barrier stands at x 200.
            Play.Run(Area + "room a 0 0 320 184\nsolid 0 168 320 16\nspawn 76 120\n" +
                "entity SolvovanHelper/ConnectedMoveBlock 60 120 width=32 height=16 direction=right\n" +
                "entity SolvovanHelper/InvisibleMoveBlockBarrier 200 100 width=8 height=40\ninput\n1\n");
            ConnectedMoveBlock block = Get<ConnectedMoveBlock>();
            // Steps until the block enters `Breaking`, capped at 300 frames.
            for (int i = 0; i < 300 && block.State != ConnectedMoveBlock.MovementState.Breaking; i++)
                Host.Step();
            Assert.Equal(ConnectedMoveBlock.MovementState.Breaking, block.State);
            // The block stops flush against the barrier: its left x 168 plus its width 32 reaches
            // the barrier at x 200.
            Assert.Equal(168f, block.X);
        }

        [Fact]
        public void ConnectedMoveBlockRidesToAWallBreaksAndComesBackButNotWhenDeactivated() {
            // Same block and rider as above, but the stop here is a real solid at x 200.
            const string scene = Area + "room a 0 0 320 184\nsolid 0 168 320 16\nsolid 200 100 8 40\nspawn 76 120\n" +
                "entity SolvovanHelper/ConnectedMoveBlock 60 120 width=32 height=16 direction=right";
            Play.Run(scene + "\ninput\n60\n");
            ConnectedMoveBlock block = Get<ConnectedMoveBlock>();
            Assert.Equal(ConnectedMoveBlock.MovementState.Moving, block.State);
            Assert.True(block.X > 60);
            for (int i = 0; i < 300 && block.State != ConnectedMoveBlock.MovementState.Breaking; i++)
                Host.Step();
            // As against the invisible barrier, the block breaks at x 168, touching the wall.
            Assert.Equal(168f, block.X);
            Host.Step(200);
            // Two hundred frames after breaking, it is idle again at its start x of 60 and solid.
            Assert.Equal(ConnectedMoveBlock.MovementState.Idling, block.State);
            Assert.Equal(60f, block.X);
            Assert.True(block.Collidable);

            // With `deactivated=true`, the block never moves. The rider stays at y 120, standing
            // on it.
            Play.Run(scene + " deactivated=true\ninput\n200\n");
            Assert.Equal(ConnectedMoveBlock.MovementState.Idling, Get<ConnectedMoveBlock>().State);
            Assert.Equal(60f, Get<ConnectedMoveBlock>().X);
            Assert.Equal(120f, Host.Player.Y);
        }

        [Fact]
        public void MoveNpcTriggerWalksNpcsThroughTheirNodesAndNpc29TrailsThePlayer() {
            // The trigger at x 60 starts the walk of NPC scene 21 toward nodes at x 200 and 260.
            Play.Run(Room + "entity SolvovanHelper/MoveNPCTrigger 60 120 width=16 height=48\n" +
                "entity SolvovanHelper/CustomFactoryNPC 150 160 scene=21\nnode 200 160\nnode 260 160\ninput\n40 right\n30\n");
            CustomFactoryNPC npc = Get<CustomFactoryNPC>();
            Assert.True(npc.X > 150);
            // Walking the NPC sets a session flag whose name ends with its scene number.
            Assert.True(Host.Level.Session.GetFlag("BZFR_factory_oshiro_small_dialog_21"));
            Host.Step(400);
            // After its last node, the NPC is removed from the level.
            Assert.Contains("- CustomFactoryNPC", Trace.Lines);

            // With `triggerCutscene=true` and scene 29, the NPC follows the player instead of
            // walking nodes.
            Play.Run(Room + "entity SolvovanHelper/MoveNPCTrigger 60 120 width=16 height=48 triggerCutscene=true\n" +
                "entity SolvovanHelper/CustomFactoryNPC 250 160 scene=29\ninput\n40 right\n180\n60 left\n120\n");
            npc = Get<CustomFactoryNPC>();
            // After the player turns left and waits, the NPC is expected to stay 18 to 22 pixels
            // to the player's right, at about the same height.
            Assert.InRange(npc.X - Host.Player.X, 18f, 22f);
            Assert.InRange(npc.Y, Host.Player.Y - 2, Host.Player.Y + 2);
        }

        [Fact]
        public void QuestionMarkFlashesOnlyOnceEverySwitchIsOn() {
            // Two touch switches at x 60 and 160, and gates whose flash has `delay=1`.
            const string scene = Room + "entity touchSwitch 60 160\nentity touchSwitch 160 160\nentity SolvovanHelper/QuestionMarkGates 200 60 delay=1\ninput\n";
            // Forty frames of walking right reach only the first switch, so no flash sound may
            // play.
            Play.Run(scene + "40 right\n100\n");
            Assert.DoesNotContain("audio play event:/game/06_reflection/supersecret_torch_1", Trace.Lines);
            // One hundred twenty frames reach both switches, and the flash sound plays.
            Play.Run(scene + "120 right\n100\n");
            Assert.Contains("audio play event:/game/06_reflection/supersecret_torch_1", Trace.Lines);
        }

        [Fact]
        public void RechargeOshiroRelightsTheFollowingBulbAndMovesToHisNextNode() {
            // The player picks up the bulb at x 40 on the way to Oshiro at x 150. He then moves to
            // his node at (250,100).
            Play.Run(Room + "entity SolvovanHelper/Lightbulb 40 160\nentity SolvovanHelper/RechargeOshiro 150 160\nnode 250 100\n" +
                "input\n100 right\n200\n");
            Assert.True(Get<LightbulbFollower>().IsActivated);
            Assert.Contains("audio play event:/BZFR/SFX/oshiroRecharge", Trace.Lines);
            Assert.Equal(new Vector2(250, 100), Get<RechargeOshiro>().Position);
        }

        [Fact]
        public void VisualEventTriggersThrowTheirPiecesWhichLeaveTheRoom() {
            // Four visual event triggers, one for each `eventType` 0 to 3, each with one node.
            Play.Run(Room + "entity SolvovanHelper/VisualEventTrigger 40 120 width=16 height=48 eventType=0\nnode 100 20\n" +
                "entity SolvovanHelper/VisualEventTrigger 80 120 width=16 height=48 eventType=1 foreground=true\nnode 150 20\n" +
                "entity SolvovanHelper/VisualEventTrigger 120 120 width=16 height=48 eventType=2 scaffoldFallDirection=1\nnode 200 60\n" +
                "entity SolvovanHelper/VisualEventTrigger 160 120 width=16 height=48 eventType=3\nnode 250 60\ninput\n2\n");
            // Scaffold and platform events appear at their nodes within the first two frames,
            // before the player has moved.
            Assert.Contains("+ FallingScaffoldEvent (200,60)", Trace.Lines);
            Assert.Contains("+ FallingPlatformEvent (250,60)", Trace.Lines);
            Host.Step(120, "right");
            // Gear and debris counts are checked within ranges rather than as exact values.
            Assert.InRange(Play.Count("+ FallingGear"), 5, 9);
            Assert.InRange(Play.Count("+ FallingDebris"), 7, 11);
            Host.Step(300);
            // Every spawned gear and debris piece has been removed again, so nothing stays in the
            // room.
            Assert.Equal(Play.Count("+ FallingGear"), Play.Count("- FallingGear"));
            Assert.Equal(Play.Count("+ FallingDebris"), Play.Count("- FallingDebris"));
            Assert.Contains("- FallingScaffoldEvent", Trace.Lines);
            Assert.Contains("- FallingPlatformEvent", Trace.Lines);
        }
    }
}

namespace Celeste.Mod.CollabUtils2.Entities {
    // Stands for the collab helper's speed berry, which the cinematic trigger recognises by its type name.
    public class SpeedBerry : Entity {
        /// <summary>
        /// Kept public so the test can pass it to the player's `Leader.GainFollower`.
        /// </summary>
        public Follower Follower;

        public SpeedBerry(Vector2 position) : base(position) {
            // Adds the follower component and keeps a reference to it in one step.
            Add(Follower = new Follower());
        }
    }
}

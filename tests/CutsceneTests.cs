/*
 * Plays scripted factory scenes headlessly and checks what each cutscene leaves behind. Play.Run
 * takes a text script of area, flags, rooms, solids, spawns, entities and backdrops; after "input"
 * come lines of a frame count with optional inputs. Each fact then reads Trace.Lines, session
 * flags, and the positions and states reached through Host. Most facts run a scene twice: once to
 * its end, and once with esc pressed partway, so that a skip must land in the same state as a full
 * playthrough. The helpers look entities up through Host.Level's Tracker, so they see the level of
 * the latest run.
 */
using System.Linq;
using Celeste;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace AbandonedFactoryHelper.Tests {
    public class CutsceneTests {
        const string Start = "area factory/LANTEVO/factory normal save\n";
        const string Room = "room a 0 0 640 184\nsolid 0 168 640 16\n";

        /// <summary>
        /// Gives the first CustomFactoryNPC in the tracker's list, or null once none is left, since
        /// GetEntity returns null on an empty list. Assert.Null(Npc) therefore proves that no NPC
        /// of this type remains.
        /// </summary>
        static CustomFactoryNPC Npc => Host.Level.Tracker.GetEntity<CustomFactoryNPC>();

        /// <summary>
        /// Same lookup for any type. GetEntities throws when T lacks the Tracked attribute, so only
        /// tracked types can be fetched this way.
        /// </summary>
        static T Get<T>() where T : Entity => Host.Level.Tracker.GetEntity<T>();

        /// <summary>
        /// Reads the session of the current Host.Level, so it reflects the most recent Play.Run.
        /// </summary>
        static bool Flag(string flag) => Host.Level.Session.GetFlag(flag);

        // Steps frames until the trace holds the line; returns how many it took.
        static int StepUntil(string line) {
            // Counting starts at zero, so a line already in the trace returns 0 without stepping.
            int frames = 0;
            // The 6000-frame cap ends the loop if the line never shows up; the assert below then
            // fails with the trace.
            while (!Play.Has(line) && frames < 6000) {
                Host.Step();
                frames++;
            }
            Assert.Contains(line, Trace.Lines);
            return frames;
        }

        [Fact]
        public void FactoryRevealTalksThenOshiroFliesOffAndASkipLeavesThePlayerWhereTheRunEnds() {
            // The NPC stands at x 400 and the player spawns at 16 with no input, so any movement
            // comes from the cutscene. The 2000 appended idle frames play it to its end.
            string scene = Start + Room + "spawn 16 168\nentity SolvovanHelper/CustomFactoryNPC 400 160 scene=1\ninput\n";
            Play.Run(scene + "2000\n");
            Assert.Contains("dialog SiTM_oshiro_intro_2: Oshiro: Please, come inside! I insist!", Trace.Lines);
            Assert.Contains("audio music event:/music/lvl3/oshiro_theme", Trace.Lines);
            Assert.Contains("audio play event:/char/badeline/temple_move_first", Trace.Lines);
            Assert.Contains("- CustomFactoryNPC", Trace.Lines);
            Assert.True(Flag("BZFR_factory_reveal"));
            // The run leaves the player at 336, 64 px left of the NPC's 400.
            Assert.Equal(336f, Host.Player.X);

            // Same scene, but esc is held for one frame after 120 frames. The skip must leave the
            // player at the same 336, within 1 px, and in normal control.
            Play.Run(scene + "120\n1 esc\n");
            Assert.Contains("cutscene skip CS_FactoryReveal", Trace.Lines);
            // No dialog line appears at all, so the skip came before the first text box and emits
            // none of the lines itself.
            Assert.DoesNotContain(Trace.Lines, l => l.StartsWith("dialog"));
            Assert.Equal(336f, Host.Player.X, 1f);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void OshiroIntroLeadsThePlayerToTheSwitchAndASkipPutsBothInPlace() {
            // The only input is sixty frames of walking right; everything after is left to the
            // scene-2 cutscene.
            string scene = Start + Room + "spawn 16 168\nentity SolvovanHelper/CustomFactoryNPC 100 160 scene=2\ninput\n60 right\n";
            Play.Run(scene + "1500\n");
            Assert.Contains("dialog SiTM_oshiro_factory_1: Oshiro: I cannot press them myself. Could you try?", Trace.Lines);
            Assert.Contains("audio play event:/char/badeline/temple_move_first", Trace.Lines);
            Assert.True(Flag("BZFR_factory_intro"));
            Assert.Equal(260f, Host.Player.X);
            // Oshiro ends 20 px right of the player and 64 px above his start at y 160.
            Assert.Equal(new Vector2(280, 96), Npc.Position);
            // Oshiro ends facing right.
            Assert.Equal(1f, Npc.Sprite.Scale.X);

            // esc comes 30 frames after the walk, and one more frame runs before the checks.
            Play.Run(scene + "30\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryOshiroIntro", Trace.Lines);
            Assert.Equal(260f, Host.Player.X);
            // Three hundred further frames show that the skip leaves Oshiro fixed rather than
            // letting him keep moving.
            Host.Step(300);
            Assert.Equal(new Vector2(280, 96), Npc.Position);
        }

        [Fact]
        public void AllSwitchesOnTurnTheLightsOnAndALaterCutsceneStartedInTheAirLands() {
            // BZFR_factory_intro is preset; the previous fact shows CS_FactoryOshiroIntro setting
            // it. The right-facing switch at x 250 lies just ahead of the spawn at 200, and the
            // player dashes right into it after 10 idle frames.
            string scene = Start + "flag BZFR_factory_intro\n" + Room + "spawn 200 168\nspawn 400 168\n" +
                "entity SolvovanHelper/CustomFactoryNPC 100 160 scene=2\nentity SolvovanHelper/CustomFactoryNPC 40 160 scene=3\n" +
                "entity SolvovanHelper/ResizableDashSwitch 250 152 side=Right\nbackdrop bg insideDark\ninput\n10\n1 dash right\n";
            // After the lights cutscene, 100 frames walking left and a jump left put the player in
            // the air when the scene-3 NPC's cutscene begins.
            Play.Run(scene + "700\n100 left\n1 jump left\n");
            Assert.Contains("cutscene end CS_FactoryLightsOn", Trace.Lines);
            Assert.True(Flag("BZFR_factory_lights") && Flag("factory_move_gates_A"));
            // The int argument rounds both values to three decimal places before comparing.
            Assert.Equal(0.12f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal(0.045f, Host.Level.Background.GetEach<Backdrop>("insideDark").Single().FadeAlphaMultiplier, 3);
            // The respawn moves to the first spawn at (200, 168), not to the one at 400.
            Assert.Equal(new Vector2(200, 168), Host.Level.Session.RespawnPoint);
            Assert.Equal("event:/BZFR/OST/Steelsong_dirty", Host.Level.Session.Audio.Music.Event);
            Assert.True(Host.Player.DummyGravity);
            StepUntil("cutscene start CS_FactoryOshiroIntro2");
            // The cutscene starts with the player airborne, and 600 frames later they must be
            // standing.
            Assert.False(Host.Player.OnGround());
            Host.Step(600);
            Assert.Contains("dialog SiTM_oshiro_factory_2: Oshiro: I will go ahead and tidy up. See you inside!", Trace.Lines);
            Assert.True(Host.Player.OnGround());

            // The skip comes 60 frames after the dash, inside CS_FactoryLightsOn, and must still
            // apply its lighting, gate flag and respawn.
            Play.Run(scene + "60\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryLightsOn", Trace.Lines);
            Assert.Equal(0.12f, Host.Level.Lighting.Alpha, 3);
            Assert.True(Flag("factory_move_gates_A"));
            Assert.Equal(new Vector2(200, 168), Host.Level.Session.RespawnPoint);
        }

        [Fact]
        public void OshiroIntro2FloatsInTalksAndLeavesAndASkipRemovesHim() {
            // The NPC at 500 lies ahead of the player, who walks right from 400.
            string scene = Start + Room + "spawn 400 168\nentity SolvovanHelper/CustomFactoryNPC 500 160 scene=3\ninput\n60 right\n";
            Play.Run(scene + "900\n");
            Assert.Contains("dialog SiTM_oshiro_factory_2: Oshiro: I will go ahead and tidy up. See you inside!", Trace.Lines);
            Assert.Contains("- CustomFactoryNPC", Trace.Lines);
            Assert.True(Flag("BZFR_factory_intro2"));
            Assert.Equal(Facings.Right, Host.Player.Facing);

            // esc comes after 10 idle frames. The null Npc shows that the skip removes Oshiro, as
            // the full run does.
            Play.Run(scene + "10\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryOshiroIntro2", Trace.Lines);
            Assert.Null(Npc);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void AllSwitchesOnBesideNpc4RaiseTheLightingAndTeleportToC11In() {
            // Room c-11-in lies 400 px below room a. Its spawns at x 40 and 280 let the checks
            // tell which one is used.
            Play.Run(Start + Room + "spawn 200 168\nentity SolvovanHelper/CustomFactoryNPC 100 160 scene=4\n" +
                "entity SolvovanHelper/ResizableDashSwitch 250 152 side=Right\n" +
                "room c-11-in 0 400 320 184\nsolid 0 168 320 16\nspawn 40 168\nspawn 280 168\ninput\n10\n1 dash right\n60\n");
            Assert.Contains("room c-11-in", Trace.Lines);
            Assert.Equal("c-11-in", Host.Level.Session.Level);
            // 568 is the room's top at 400 plus the spawn's 168, so spawn coordinates are read
            // relative to their room.
            Assert.Equal(568f, Host.Player.Y);
            // The respawn is the second spawn: x 280 and y 400 + 168.
            Assert.Equal(new Vector2(280, 568), Host.Level.Session.RespawnPoint);
            // Lighting ends 0.5 above the level's base alpha rather than at a fixed value.
            Assert.Equal(Host.Level.BaseLightingAlpha + 0.5f, Host.Level.Lighting.Alpha, 3);
        }

        /// <summary>
        /// Room a is 3000 px tall, with a gap in its floor between x 140 and 180. The elevator sits
        /// in that gap at y 136, with its node 96 px higher at y 40. Room c-12-in lies at y 4000,
        /// and its spawns at y 150 are 18 px above its floor at 168.
        /// </summary>
        const string Elevator = "room a 0 0 320 3000\nsolid 0 168 140 16\nsolid 180 168 140 16\nspawn 120 168\n" +
            "entity SolvovanHelper/CustomFactoryNPC 20 160 scene=5\nentity SolvovanHelper/FactoryElevator 160 136\nnode 160 40\n" +
            "room c-12-in 0 4000 320 184\nsolid 0 168 320 16\nspawn 60 150\nspawn 300 150\n" +
            "entity SolvovanHelper/CustomFactoryNPC 20 160 scene=6\ninput\n40 right\n";

        [Fact]
        public void ElevatorFailureRisesHaltsFallsAndLandsInC12InWhereTheWakeUpFollows() {
            Play.Run(Start + Elevator);
            // Forty frames walking right from x 120 are the only input; StepUntil then runs the
            // failure up to its third line.
            StepUntil("minitextbox SiTM_elevator_fail_3: Madeline: Hold on!");
            // The walk back to the car's middle after the second line (FactoryElevator.cs:327).
            Assert.Equal(Get<FactoryElevator>().CenterX, Host.Player.X);
            Assert.Equal(Facings.Left, Host.Player.Facing);
            // The fall ends in a room change, and only after that are the earlier dialog and the
            // crash sound checked.
            StepUntil("room c-12-in");
            Assert.Contains("dialog SiTM_elevator_fail_1: Madeline: Why did it stop?", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/elevatorCrashEnd", Trace.Lines);
            StepUntil("cutscene start CS_PostElevatorFailure");
            // The player is at the first spawn's x 60 but not on the ground, since both spawns sit
            // 18 px above the floor.
            Assert.Equal(60f, Host.Player.X);
            Assert.False(Host.Player.OnGround());
            Host.Step(2000);
            Assert.Contains("dialog SiTM_post_elevator_fail: Madeline: Okay. One step at a time.", Trace.Lines);
            Assert.True(Host.Player.DummyGravity);

            // esc comes 120 frames after the walk, during CS_ElevatorFailure. The skip must move
            // the player to c-12-in and set BZFR_post_elevator_failure, and the follow-up cutscene
            // must never start.
            Play.Run(Start + Elevator + "120\n1 esc\n2\n");
            Assert.Contains("cutscene skip CS_ElevatorFailure", Trace.Lines);
            Assert.Equal("c-12-in", Host.Level.Session.Level);
            Assert.True(Flag("BZFR_post_elevator_failure"));
            Assert.DoesNotContain("cutscene start CS_PostElevatorFailure", Trace.Lines);
        }

        [Fact]
        public void PostElevatorFailureWakesThePlayerAndWalksThemAroundOnce() {
            // With no input, the player spawns at 40, just right of the scene-6 NPC at 20.
            string scene = Start + "room c-12-in 0 0 320 184\nsolid 0 168 320 16\nspawn 40 168\n" +
                "entity SolvovanHelper/CustomFactoryNPC 20 160 scene=6\ninput\n";
            Play.Run(scene + "2000\n");
            // Six separate lines with this same dialog key are expected.
            Assert.Equal(6, Trace.Lines.Count(l => l.StartsWith("dialog SiTM_post_elevator_fail:")));
            Assert.True(Flag("BZFR_post_elevator_failure"));
            // The walk-around ends 74 px right of the spawn.
            Assert.Equal(114f, Host.Player.X);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);

            // A skip at frame 400 must return normal control and put the camera's zoom target back
            // to 1.
            Play.Run(scene + "400\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_PostElevatorFailure", Trace.Lines);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
            Assert.Equal(1f, Host.Level.ZoomTarget);
        }

        [Fact]
        public void EdwinIntroThrowsConfettiTalksAndLeavesAt04Lighting() {
            // The player spawns at 540, far right of Edwin at 100. Only one idle frame is
            // scripted; StepUntil steps the rest.
            string scene = Start + Room + "spawn 540 168\nentity SolvovanHelper/CustomFactoryNPC 100 160 scene=7\ninput\n";
            Play.Run(scene + "1\n");
            StepUntil("dialog SiTM_edwin_intro: Edwin: A guest! We never get guests down here.");
            // Play.Count checks exact counts: ten confetti renderers at Edwin's x on the room's
            // top edge, y 0, and one at his own spot, (100, 160).
            Assert.Equal(10, Play.Count("+ CustomConfettiRenderer (100,0)"));
            Assert.Equal(1, Play.Count("+ CustomConfettiRenderer (100,160)"));
            Assert.Contains("audio play event:/galvevo/EC2023/horn", Trace.Lines);
            // One second on the page, then turnAround's two half-second waits before the next page.
            Assert.True(StepUntil("dialog SiTM_edwin_intro: Edwin: Did the boss send you? He never tells me anything.") >= 115);
            StepUntil("cutscene end CS_EdwinIntro");
            // The music fade parameter drops to 0 and the session's music event becomes
            // event:/none.
            Assert.Contains("audio param fade=0", Trace.Lines);
            Assert.Contains("- CustomFactoryNPC", Trace.Lines);
            Assert.Equal("event:/none", Host.Level.Session.Audio.Music.Event);
            Assert.Equal(0.4f, Host.Level.Lighting.Alpha, 3);
            // The player ends 64 px right of Edwin's x 100.
            Assert.Equal(new Vector2(164, 168), Host.Player.Position);

            // A skip 200 frames in must remove Edwin and still give the same lighting, player
            // position and flag.
            Play.Run(scene + "200\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EdwinIntro", Trace.Lines);
            Assert.Null(Npc);
            Assert.Equal(0.4f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal(new Vector2(164, 168), Host.Player.Position);
            Assert.True(Flag("BZFR_factory_edwin1"));
        }

        [Fact]
        public void MetalworksIntroEndsOnceTheMoveBlockBreaksAndWaitsForOneThatIsNotThereYet() {
            // The player spawns at (116, 352) on top of the 32 by 16 move block spanning x 100 to
            // 132. The scene-8 NPC stands on the floor at x 200. A jump right and 60 frames
            // running right follow.
            Play.Run(Start + "room a 0 0 640 400\nsolid 0 368 640 16\nspawn 116 352\n" +
                "entity SolvovanHelper/CustomFactoryNPC 200 368 scene=8\n" +
                "entity SolvovanHelper/ConnectedMoveBlock 100 352 width=32 height=16 direction=up speed=20\n" +
                "input\n10\n1 jump right\n60 right\n1500\n");
            Assert.Contains("audio play event:/game/04_cliffside/arrowblock_break", Trace.Lines);
            Assert.Contains("cutscene end CS_MetalworksIntro", Trace.Lines);
            Assert.Contains("- ConnectedMoveBlock", Trace.Lines);
            Assert.True(Flag("BZFR_metalworks_intro"));
            // The player ends exactly at the NPC's position once the block has broken and been
            // removed.
            Assert.Equal(new Vector2(200, 368), Host.Player.Position);

            // With no move block, the level is still in the cutscene 120 frames later, so the
            // cutscene keeps waiting instead of ending.
            Play.Run(Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 110 168 scene=8\ninput\n120\n");
            Assert.True(Host.Level.InCutscene);
            // Host.Step with a key holds esc for one frame; the skip must put the player at the
            // NPC's (110, 168).
            Host.Step(1, "esc");
            Assert.Contains("cutscene skip CS_MetalworksIntro", Trace.Lines);
            Assert.Equal(new Vector2(110, 168), Host.Player.Position);
        }

        /// <summary>
        /// Shared scene-9 setup: Edwin at 400, and a lightbulb 70 px right of him that starts
        /// hidden.
        /// </summary>
        const string Tutorial1 = "entity SolvovanHelper/CustomFactoryNPC 400 160 scene=9\nentity SolvovanHelper/Lightbulb 470 120 hidden=true\n";

        [Fact]
        public void EdwinTutorial1ShowsTheBulbDashesUpAndLeavesEdwinTalkable() {
            // The player spawns at 560 and walks left for 50 frames toward Edwin.
            string scene = Start + Room + "spawn 560 168\n" + Tutorial1 + "input\n50 left\n";
            Play.Run(scene + "1500\n");
            Assert.Contains("dialog SiTM_edwin_tutorial1: Edwin: Meet the lightbulb! It follows you around.", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/lightbulbAppear", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial2: Edwin: Give it a try!", Trace.Lines);
            Assert.True(Flag("BZFR_factory_edwin2"));
            Assert.False(Get<LightbulbFollower>().hidden);
            // Edwin ends 128 px left of his start at 400, with a Talker so he can be spoken to
            // again.
            Assert.Equal(new Vector2(272, 160), Npc.Position);
            Assert.NotNull(Npc.Talker);
            Assert.False(MInput.Disabled);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);

            // A skip 30 frames after the walk must still reveal the bulb and leave Edwin at 272
            // with a Talker.
            Play.Run(scene + "30\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EdwinTutorial1", Trace.Lines);
            Assert.False(Get<LightbulbFollower>().hidden);
            Assert.Equal(new Vector2(272, 160), Npc.Position);
            Assert.NotNull(Npc.Talker);
            Assert.Equal(Facings.Left, Host.Player.Facing);
        }

        [Fact]
        public void EdwinTutorial1bReappearsTalksAndTakesEveryEdwinAway() {
            // Two Edwins, scene 10 at 200 and scene 9 at 500, with the player walking left from
            // 300.
            string scene = Start + Room + "spawn 300 168\nentity SolvovanHelper/CustomFactoryNPC 200 160 scene=10\n" +
                "entity SolvovanHelper/CustomFactoryNPC 500 160 scene=9\ninput\n60 left\n";
            Play.Run(scene + "600\n");
            Assert.Contains("audio play event:/BZFR/SFX/edwinReappear", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial3: Edwin: You got the hang of it! I will meet you further in.", Trace.Lines);
            Assert.True(Flag("BZFR_factory_edwin2b"));
            // A null Npc means no CustomFactoryNPC remains, so the scene-9 Edwin is taken away as
            // well.
            Assert.Null(Npc);

            // esc comes on the frame after the walk; the skip must also leave no Edwin.
            Play.Run(scene + "1\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EdwinTutorial1b", Trace.Lines);
            Assert.Null(Npc);
        }

        [Fact]
        public void EdwinTutorialsPlayTheirThreePhasesInTurn() {
            // Scenes 11, 12 and 13 stand at 80, 300 and 640. Idle stretches let each phase play
            // out, and walks of 150 and 250 frames right carry the player onward.
            Play.Run(Start + "room a 0 0 960 184\nsolid 0 168 960 16\nspawn 40 168\n" +
                "entity SolvovanHelper/CustomFactoryNPC 80 160 scene=11\nentity SolvovanHelper/CustomFactoryNPC 300 160 scene=12\n" +
                "entity SolvovanHelper/CustomFactoryNPC 640 160 scene=13\ninput\n300\n150 right\n600\n250 right\n900\n");
            Assert.Contains("dialog SiTM_edwin_tutorial4: Edwin: See that gap? A launch should get you across.", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial5: Edwin: Nice flying! The blast can also break weak walls.", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial6: Edwin: You are a natural. I have to run, see you soon!", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/edwinDisappear", Trace.Lines);
            Assert.True(Flag("BZFR_factory_edwin3") && Flag("BZFR_factory_edwin4") && Flag("BZFR_factory_edwin5"));
            var edwins = Host.Level.Tracker.GetEntities<CustomFactoryNPC>().Cast<CustomFactoryNPC>().ToList();
            // Only scenes 11 and 12 remain, so the scene-13 Edwin leaves at the end.
            Assert.Equal(new[] { 11, 12 }, edwins.Select(e => e.cutscene));
            Assert.True(edwins[0].Sprite.FlipX);
            Assert.All(edwins, e => Assert.NotNull(e.Talker));
            // The player ends 24 px right of the last Edwin's x 640.
            Assert.Equal(664f, Host.Player.X);

            // A separate room with one Edwin: skipping five frames in must leave him flipped and
            // talkable, as after the full run.
            Play.Run(Start + Room + "spawn 40 168\nentity SolvovanHelper/CustomFactoryNPC 80 160 scene=11\ninput\n5\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EdwinTutorials", Trace.Lines);
            Assert.True(Npc.Sprite.FlipX);
            Assert.NotNull(Npc.Talker);
        }

        [Fact]
        public void TalkingToEdwinAfterEachTutorialReplaysItsTip() {
            // The flags that the tutorial cutscenes set are preset here, so each talk should give
            // a "b" tip instead.
            string scene = Start + "flag BZFR_factory_edwin2\nflag BZFR_factory_edwin3\nflag BZFR_factory_edwin4\n" +
                "room a 0 0 960 184\nsolid 0 168 960 16\nspawn 272 168\nentity SolvovanHelper/CustomFactoryNPC 400 160 scene=9\n" +
                "entity SolvovanHelper/CustomFactoryNPC 420 160 scene=11\nentity SolvovanHelper/CustomFactoryNPC 600 160 scene=12\ninput\n5\n1 talk\n";
            // Each talk is followed by 300 idle frames for its tip, and walks of 110 and 125
            // frames right reach the next Edwin.
            Play.Run(scene + "300\n110 right\n1 talk\n300\n125 right\n1 talk\n300\n");
            Assert.Contains("dialog SiTM_edwin_tutorial2b: Edwin: Charge the bulb with a switch, then press grab to launch.", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial4b: Edwin: The blast pushes you away from the bulb.", Trace.Lines);
            Assert.Contains("dialog SiTM_edwin_tutorial5b: Edwin: Launch in the right direction and you can reach far places.", Trace.Lines);
            Assert.Equal(624f, Host.Player.X);
            Assert.Equal(Facings.Left, Host.Player.Facing);

            // esc comes on the frame after the first talk; the skipped talk must trace no dialog
            // and return control.
            Play.Run(scene + "1\n1 esc\n1\n");
            Assert.Contains("cutscene skip TS_EdwinTutorial", Trace.Lines);
            Assert.DoesNotContain(Trace.Lines, l => l.StartsWith("dialog"));
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void EdwinOperationsCenterHandsOverTheKeyOnceEvenWhenSkipped() {
            string scene = Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 200 160 scene=14\ninput\n60 right\n";
            // This is the exact ID the handed-over key is expected to carry; Keys and DoNotLoad
            // are both checked for this pair.
            EntityID key = new EntityID("edwin_operations_center_custscene", 999999999);
            Play.Run(scene + "600\n");
            Assert.Contains("dialog SiTM_edwin_operations_center: Edwin: Here, take this key. It opens the way to the machines.", Trace.Lines);
            // A full run must play exactly one key_get sound.
            Assert.Equal(1, Play.Count("audio play event:/game/general/key_get"));
            Assert.Contains(key, Host.Level.Session.Keys);
            Assert.Contains(key, Host.Level.Session.DoNotLoad);
            Assert.Single(Host.Player.Leader.Followers, f => f.Entity is Key);
            Assert.Equal(176f, Host.Player.X);
            Assert.True(Flag("BZFR_factory_edwin_operations_center"));

            // esc comes 10 frames after the walk, then two frames run. The skip must hand over the
            // key as a follower without any key_get sound.
            Play.Run(scene + "10\n1 esc\n2\n");
            Assert.Contains("cutscene skip CS_EdwinOperationsCenter", Trace.Lines);
            Assert.Equal(0, Play.Count("audio play event:/game/general/key_get"));
            Assert.Contains(key, Host.Level.Session.Keys);
            Assert.Single(Host.Player.Leader.Followers, f => f.Entity is Key);

            // A key picked up on the way is not this cutscene's: a skip still hands over its key.
            Play.Run(scene.Replace("input\n", "entity key 120 160\ninput\n") + "10\n1 esc\n2\n");
            Assert.Contains(key, Host.Level.Session.Keys);
            // Two Key followers are expected: the one picked up on the way plus this cutscene's.
            Assert.Equal(2, Host.Player.Leader.Followers.Count(f => f.Entity is Key));
        }

        [Fact]
        public void EdwinOperationsCompleteOpensTheDoorAndASkipLeavesItOpen() {
            // The three hm_ flags are set before the room is built.
            string scene = Start + "flag hm_switch_on\nflag hm_lever_on\nflag hm_engine_on\n" + Room +
                "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 200 160 scene=15\ninput\n60 right\n";
            Play.Run(scene + "1500\n");
            Assert.Contains("dialog SiTM_edwin_hm_complete1: Edwin: There. The door is open.", Trace.Lines);
            // hm_end_spark is traced as set during the run, yet the later check finds it false,
            // together with hm_end_smoke and hm_end_gear.
            Assert.Contains("flag hm_end_spark=true", Trace.Lines);
            Assert.Contains("audio stop event:/game/00_prologue/bridge_rumble_loop", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/doorOpen", Trace.Lines);
            Assert.True(Flag("hm_final_door") && Flag("hm_fade_music") && Flag("BZFR_factory_edwin_operations_complete"));
            Assert.False(Flag("hm_end_smoke") || Flag("hm_end_spark") || Flag("hm_end_gear"));
            Assert.Equal(new Vector2(390, 168), Host.Player.Position);
            // Edwin ends 24 px right of the player, at y 160 while the player stands at 168.
            Assert.Equal(new Vector2(414, 160), Npc.Position);

            // A skip 150 frames after the walk, with no frame after it, must still open the door,
            // leave the player within 1 px of x 390, and leave Edwin flipped.
            Play.Run(scene + "150\n1 esc\n");
            Assert.Contains("cutscene skip CS_EdwinOperationsComplete", Trace.Lines);
            Assert.True(Flag("hm_final_door"));
            Assert.False(Flag("hm_end_smoke") || Flag("hm_end_spark") || Flag("hm_end_gear"));
            Assert.Equal(390f, Host.Player.X, 1f);
            Assert.Equal(168f, Host.Player.Y);
            Assert.Equal(new Vector2(414, 160), Npc.Position);
            Assert.True(Npc.Sprite.FlipX);
        }
    }
}

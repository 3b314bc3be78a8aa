/*
 * Scripted tests for the factory's later cutscenes, each identified by its NPC `scene` number.
 * Each test builds a room with `Play.Run`, lets the cutscene run, and checks the trace, flags,
 * lighting, music, positions and player state. Most tests then run the same script again with
 * `esc` pressed partway through. They expect the skip to reach the same end state as the full run.
 * Helpers look up an NPC by scene, read session flags, find trace lines and step until a line
 * appears.
 */
using System;
using System.Linq;
using Celeste;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace AbandonedFactoryHelper.Tests {
    public class LateCutsceneTests {
        const string Start = "area factory/LANTEVO/factory normal save\n";
        /// <summary>
        /// A 640 by 184 room with its floor top at y 168. The spawn point and entities are appended
        /// per test.
        /// </summary>
        const string Room = "room a 0 0 640 184\nsolid 0 168 640 16\n";

        /// <summary>
        /// Returns the first tracked NPC whose `cutscene` matches, or null once it has been
        /// removed. The `Assert.Null` checks rely on this.
        /// </summary>
        static CustomFactoryNPC Npc(int scene) =>
            Host.Level.Tracker.GetEntities<CustomFactoryNPC>().Cast<CustomFactoryNPC>().FirstOrDefault(n => n.cutscene == scene);

        static bool Flag(string flag) => Host.Level.Session.GetFlag(flag);

        /// <summary>
        /// First index of the line in the trace, or -1 if it is absent. Order checks compare these
        /// first occurrences.
        /// </summary>
        static int Index(string line) => Trace.Lines.IndexOf(line);

        // Steps frames until the trace holds the line, running `each` after every frame.
        static void StepUntil(string line, Action each = null) {
            // Stops at 12000 frames so a cutscene that stalls ends the loop. The assertion after
            // it then fails.
            for (int frames = 0; !Play.Has(line) && frames < 12000; frames++) {
                Host.Step();
                each?.Invoke();
            }
            Assert.Contains(line, Trace.Lines);
        }

        // The player rides the block into the wall at x 560; Edwin at 300 sends the player to 268.
        const string Elevator = Start + Room + "solid 560 120 16 48\nspawn 372 152\n" +
            "entity SolvovanHelper/ConnectedMoveBlock 340 152 width=80 height=16 direction=right\n" +
            "entity SolvovanHelper/CustomFactoryNPC 300 160 scene=16\ninput\n";

        [Fact]
        public void EdwinElevatorLightsTheRoomOnceTheBlockBreaksAndASkipEndsTheSame() {
            Play.Run(Elevator + "600\n");
            // The spotlight comes on only after the block has broken against the wall.
            Assert.True(Index("audio play event:/BZFR/SFX/spotlightOn") > Index("audio play event:/game/04_cliffside/arrowblock_break"));
            Assert.True(Flag("hm_end_gear") && Flag("hm_end_elevator"));
            Assert.Equal(0.12f, Host.Level.Lighting.Alpha, 3);
            // The session's lighting add holds the difference from the base alpha, so a reloaded
            // level gets the same 0.12 total.
            Assert.Equal(0.12f - Host.Level.BaseLightingAlpha, Host.Level.Session.LightingAlphaAdd, 3);
            Assert.Equal("event:/BZFR/OST/VariationsOnATheme_final", Host.Level.Session.Audio.Music.Event);
            Assert.Equal(new Vector2(268, 168), Host.Player.Position);

            // Escape after 20 frames comes before the block reaches the wall. The skip must
            // produce the same flags, lighting, music and position without a break sound.
            Play.Run(Elevator + "20\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EdwinElevator", Trace.Lines);
            Assert.DoesNotContain("audio play event:/game/04_cliffside/arrowblock_break", Trace.Lines);
            Assert.True(Flag("hm_end_elevator"));
            Assert.Equal(0.12f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal("event:/BZFR/OST/VariationsOnATheme_final", Host.Level.Session.Audio.Music.Event);
            Assert.Equal(268f, Host.Player.X, 1f);
            Assert.Equal(168f, Host.Player.Y);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        /// <summary>
        /// Both records of the key must be present: the session key under this fixed entity ID, and
        /// a `Key` following the player.
        /// </summary>
        static bool HasCutsceneKey() =>
            Host.Level.Session.Keys.Contains(new EntityID("oshiro_key_cutscene", 999999998)) &&
            Host.Player.Leader.Followers.Any(f => f.Entity is Key);

        [Fact]
        public void OshiroConfrontSearchesAndHandsTheKeyAndASkipGivesItSilently() {
            string scene = Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 200 168 scene=17\ninput\n";
            Play.Run(scene);
            float minX = 200;
            // Tracks the NPC's leftmost x while the cutscene runs.
            StepUntil("cutscene end CS_OshiroConfront", () => minX = Math.Min(minX, Npc(17).X));
            // Oshiro steps 16 pixels left, from 200 to 184, and then returns to 200.
            Assert.Equal(184f, minX);
            Assert.Equal(200f, Npc(17).X);
            Assert.Contains("audio play event:/game/general/key_get", Trace.Lines);
            Assert.True(HasCutsceneKey());
            Assert.True(Flag("BZFR_factory_oshiro_confront"));
            Assert.Equal(248f, Host.Player.X);
            // He ends facing with a horizontal scale of 1, and the player ends at x 248.
            Assert.Equal(1f, Npc(17).Sprite.Scale.X);

            // Skipping at frame 60 still hands over the key, but silently, and leaves Oshiro on
            // his idle animation.
            Play.Run(scene + "60\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_OshiroConfront", Trace.Lines);
            Assert.DoesNotContain("audio play event:/game/general/key_get", Trace.Lines);
            Assert.True(HasCutsceneKey());
            Assert.Equal("idle", Npc(17).Sprite.CurrentAnimationID);

            // A key picked up on the way is not this cutscene's: a skip still hands over its key.
            Play.Run(scene.Replace("input\n", "entity key 120 160\ninput\n") + "60\n1 esc\n1\n");
            Assert.True(HasCutsceneKey());
        }

        [Fact]
        public void HugeMessEndCutsTheMusicDimsTheLightsAndEdwinLeaves() {
            string scene = Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 200 160 scene=18\ninput\n";
            Play.Run(scene);
            StepUntil("dialog SiTM_edwin_hm_complete2: Edwin: The lights again... The power will not hold much longer.");
            // By the second line of the dialog, Edwin has walked 60 pixels left to x 140, and the
            // lights have flickered twice.
            Assert.Equal(140f, Npc(18).X);
            Assert.Equal(2, Play.Count("audio play event:/BZFR/SFX/lightFlicker"));
            StepUntil("cutscene end CS_HugeMessEnd");
            // One extra frame after the end line lets the NPC's removal take effect before `Npc`
            // is checked.
            Host.Step();
            Assert.Null(Npc(18));
            Assert.True(Flag("BZFR_factory_edwin_huge_mess_over"));
            // Lighting ends at 0.5, stored in the session as a difference from the base alpha.
            // Music is set to no event.
            Assert.Equal(0.5f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal(0.5f - Host.Level.BaseLightingAlpha, Host.Level.Session.LightingAlphaAdd, 3);
            Assert.Equal("event:/none", Host.Level.Session.Audio.Music.Event);

            Play.Run(scene + "60\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_HugeMessEnd", Trace.Lines);
            Assert.Null(Npc(18));
            Assert.Equal(0.5f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal("event:/none", Host.Level.Session.Audio.Music.Event);
            // The skipped run must also leave the camera zoom reset to 1.
            Assert.Equal(1f, Host.Level.Zoom);
        }

        [Fact]
        public void EastEdwinIntercomFlickersCallsAndLeavesTheLightingAt08() {
            string scene = Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 150 160 scene=19\ninput\n";
            Play.Run(scene + "1200\n");
            Assert.Equal(2, Play.Count("audio play event:/BZFR/SFX/lightFlicker"));
            // The intercom's on sound comes before Edwin's first line, and its off sound before
            // Madeline's reply.
            Assert.True(Index("audio play event:/BZFR/SFX/intercom_on") < Index("dialog SiTM_east_factory_edwin_intercom: Edwin: Testing, testing! Can you hear me? The east wing is just ahead."));
            Assert.True(Index("audio play event:/BZFR/SFX/intercom_off") < Index("dialog SiTM_east_factory_edwin_intercom: Madeline: He hung up."));
            Assert.Contains("cutscene end CS_EastEdwinIntercom", Trace.Lines);
            Assert.True(Flag("BZFR_factory_east_edwin_intercom"));
            // The final lighting is 0.8, and the zoom is back to 1.
            Assert.Equal(0.8f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal(1f, Host.Level.Zoom);

            Play.Run(scene + "30\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EastEdwinIntercom", Trace.Lines);
            // A skip 30 frames in gives the same lighting and returns control to the player.
            Assert.Equal(0.8f, Host.Level.Lighting.Alpha, 3);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        [Fact]
        public void OshiroBreakdownReleasesTheDustOpensTheAtticAndASkipPutsTheDustHome() {
            // Five dust spinners are placed at the positions kept in `homes`. The breakdown
            // disturbs them, and both endings must put them back.
            string scene = Start + Room + "spawn 40 168\nentity SolvovanHelper/CustomFactoryNPC 200 168 scene=20\n" +
                "entity spinner 150 100 dust=true\nentity spinner 180 80 dust=true\nentity spinner 220 80 dust=true\n" +
                "entity spinner 250 100 dust=true\nentity spinner 280 120 dust=true\ninput\n";
            Vector2[] homes = { new(150, 100), new(180, 80), new(220, 80), new(250, 100), new(280, 120) };
            // Every dust spinner must be visible, and each home position must have a spinner
            // within 1 pixel of it.
            void AssertDustHome() {
                var dust = Host.Level.Entities.FindAll<DustStaticSpinner>();
                Assert.All(dust, d => Assert.True(d.Visible));
                Assert.All(homes, h => Assert.Contains(dust, d => Vector2.Distance(d.Position, h) < 1f));
            }

            Play.Run(scene + "3000\n");
            // The attic door flag is set before Edwin says he opened it.
            Assert.True(Index("flag BZFR_open_attic_door=true") < Index("dialog SiTM_oshiro_breakdown: Edwin: I opened the attic door for you."));
            Assert.Contains("audio play event:/game/03_resort/door_metal_open", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/intercom_off", Trace.Lines);
            Assert.True(Flag("BZFR_factory_oshiro_confront2"));
            // The full run and the skip both leave the player at x 176, with distortion anxiety
            // cleared to 0 in the full run.
            Assert.Equal(176f, Host.Player.X);
            Assert.Equal(0f, Distort.Anxiety);
            AssertDustHome();

            Play.Run(scene + "150\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_OshiroBreakdown", Trace.Lines);
            Assert.True(Flag("BZFR_open_attic_door"));
            Assert.Equal(176f, Host.Player.X);
            AssertDustHome();
        }

        /// <summary>
        /// The trigger at x 60 starts scene 22's cutscene. Thirty frames of walking right from x 40
        /// reach it.
        /// </summary>
        const string SmallDialog = Start + Room + "spawn 40 168\nentity SolvovanHelper/CustomFactoryNPC 120 150 scene=22\n" +
            "entity SolvovanHelper/MoveNPCTrigger 60 120 width=16 height=48 triggerCutscene=true\ninput\n30 right\n";

        [Fact]
        public void OshiroSmallDialogTalksThenOshiroFliesOffAndIsGoneOnTheNextVisit() {
            Play.Run(SmallDialog + "900\n");
            Assert.Contains("dialog SiTM_oshiro_mini_dialog_1: Oshiro: Mind the gears.", Trace.Lines);
            // The NPC is removed only after the cutscene has ended.
            Assert.True(Index("- CustomFactoryNPC") > Index("cutscene end CS_OshiroSmallDialogs"));
            Assert.Null(Npc(22));
            Assert.True(Flag("BZFR_factory_oshiro_small_dialog_22"));
            Assert.Equal(184f, Host.Player.X);
            // Reloads the room. The session flag must keep Oshiro away and keep the cutscene from
            // starting a second time.
            Host.Level.Reload();
            Host.Step(2);
            Assert.Null(Npc(22));
            // Counts `cutscene start` lines over both visits. There must be exactly one.
            Assert.Equal(1, Play.Count("cutscene start"));

            Play.Run(SmallDialog + "40\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_OshiroSmallDialogs", Trace.Lines);
            // A skip 40 frames in puts the player at x 184 within 1 pixel. The NPC is gone after
            // 300 more frames.
            Assert.Equal(184f, Host.Player.X, 1f);
            Host.Step(300);
            Assert.Null(Npc(22));
        }

        /// <summary>
        /// Three rooms. The suite holds NPC scenes 30 and 31, a bulb and a dash block with id 7.
        /// The collapse rooms follow: the next room after a full run, and the target of a skip.
        /// </summary>
        const string Suite = Start + "room h-10-suite 0 0 640 184\nsolid 0 168 640 16\nspawn 40 168\n" +
            "entity SolvovanHelper/CustomFactoryNPC 200 160 scene=30\nentity SolvovanHelper/CustomFactoryNPC 300 140 scene=31\n" +
            "entity SolvovanHelper/Lightbulb 260 120\nentity dashBlock 100 136 width=16 height=32 id=7\n" +
            "room h-11-in-mask-collapse 640 0 320 184\nsolid 0 168 320 16\nspawn 40 168\n" +
            "room i-00-collapse 960 0 320 184\nsolid 0 168 320 16\nspawn 40 168\ninput\n";

        [Fact]
        public void PresidentialSuitePlaysBothFlashbacksBreaksTheDashBlockAndFadesIntoTheCollapse() {
            Play.Run(Suite);
            StepUntil("room h-11-in-mask-collapse");
            Assert.Contains("dialog SiTM_flashback1: Every day there were papers to sign and orders to fill.", Trace.Lines);
            Assert.Contains("dialog SiTM_flashback2: And everything went wrong.", Trace.Lines);
            // Five Oshiro dialogue blips play across the flashbacks, along with each listed sound
            // effect.
            Assert.Equal(5, Play.Count("audio play event:/char/dialogue/oshiro"));
            foreach (string sfx in new[] { "paperShuffle", "woodDoorOpen", "deskSlam", "woodDoorSlam", "humBuzz", "bigClang", "snap" })
                Assert.Contains("audio play event:/BZFR/SFX/" + sfx, Trace.Lines);
            // The hide-screen flag is set twice, once for each flashback.
            Assert.Equal(2, Play.Count("flag SiTM_HideScreen=true"));
            Assert.Contains("audio music event:/BZFR/OST/SoftenedFilaments_2", Trace.Lines);
            Assert.Contains("+ ElectricBlast (160,160)", Trace.Lines);
            Assert.Contains("audio play event:/game/general/wall_break_stone", Trace.Lines);
            // The broken dash block's ID is added to the session's do-not-load list, so it stays
            // broken.
            Assert.Contains(new EntityID("h-10-suite", 7), Host.Level.Session.DoNotLoad);
            Host.Step();
            Assert.Equal("h-11-in-mask-collapse", Host.Level.Session.Level);
            // The next room opens with a 3-second fade-in wipe, and the hide-screen flag is
            // cleared.
            Assert.Contains(Host.Level.RendererList.Renderers, r => r is FadeWipe w && w.WipeIn && w.Duration == 3f);
            Assert.False(Flag("SiTM_HideScreen"));

            Play.Run(Suite);
            // Skips in the middle of the first flashback. The level must jump to i-00-collapse and
            // leave no textbox behind.
            StepUntil("dialog SiTM_flashback1: The factory was full of people, and the machines never stopped.");
            Host.Step(1, "esc");
            Host.Step();
            Assert.Contains("cutscene skip CS_PresidentialSuite", Trace.Lines);
            Assert.Equal("i-00-collapse", Host.Level.Session.Level);
            Assert.Empty(Host.Level.Tracker.GetEntities<TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx>());
            Assert.False(Flag("SiTM_HideScreen"));

            Play.Run(Suite);
            // A skip while the tinkering loop is playing must stop that loop.
            StepUntil("audio loop event:/BZFR/SFX/tinkeringLoop");
            Host.Step(1, "esc");
            Host.Step();
            Assert.Contains("audio stop event:/BZFR/SFX/tinkeringLoop", Trace.Lines);
        }

        /// <summary>
        /// A 2400-wide room with the player near its right end. Oshiro floats at x 2300, another
        /// NPC stands at 2100, and a bulb is between them.
        /// </summary>
        const string Collapse = Start + "room i-collapse 0 0 2400 184\nsolid 0 168 2400 16\nspawn 2250 168\n" +
            "entity SolvovanHelper/CustomFactoryNPC 2300 150 scene=32\nentity SolvovanHelper/CustomFactoryNPC 2100 168 scene=33\n" +
            "entity SolvovanHelper/Lightbulb 2150 120\nroom i-00-collapse 2400 0 320 184\nsolid 0 168 320 16\nspawn 40 168\ninput\n";

        [Fact]
        public void FactoryCollapseFreezesTimeAfterTheDashUntilTheExplosionButtonAndASkipLeavesForTheCollapse() {
            Play.Run(Collapse);
            StepUntil("+ ExplosionPromptUI (0,0)");
            // By the time the prompt appears, the clang has played four times, the bulb has been
            // recharged and time is frozen at rate 0.
            Assert.Equal(4, Play.Count("audio play event:/BZFR/SFX/bigClang"));
            Assert.Contains("audio play event:/BZFR/SFX/oshiroRecharge", Trace.Lines);
            Assert.Equal(0f, Engine.TimeRate);
            float x = Host.Player.X;
            // One frame of grab answers the prompt. Within 60 frames, time resumes and the blast
            // is added.
            Host.Step(1, "grab");
            Host.Step(60);
            Assert.Contains("audio play event:/BZFR/SFX/timeResume", Trace.Lines);
            Assert.Contains("cutscene end CS_FactoryCollapse", Trace.Lines);
            Assert.Contains(Trace.Lines, l => l.StartsWith("+ ElectricBlast"));
            Assert.Equal(1f, Engine.TimeRate);
            // The blast throws the player more than 100 pixels to the left of where they stood.
            Assert.True(Host.Player.X < x - 100);

            // A skip after 600 frames goes straight to i-00-collapse, with input enabled, normal
            // time rate and normal player state.
            Play.Run(Collapse + "600\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryCollapse", Trace.Lines);
            Assert.Equal("i-00-collapse", Host.Level.Session.Level);
            Assert.Equal(1f, Engine.TimeRate);
            Assert.False(MInput.Disabled);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
        }

        /// <summary>
        /// A 400-tall room: an upper ledge ends at x 140, where the collapsing metal begins, and a
        /// lower floor lies at y 380. Oshiro's node (156,370) is down by that floor.
        /// </summary>
        const string Fall = Start + "room i-04-fall 0 0 400 400\nsolid 0 168 140 16\nsolid 0 380 400 20\nspawn 20 168\n" +
            "entity SolvovanHelper/CustomFactoryNPC 60 168 scene=34\nentity SolvovanHelper/Lightbulb 100 160\n" +
            "entity SolvovanHelper/CollapsingMetal 140 168\nentity SolvovanHelper/RechargeOshiro 320 150\nnode 156 370\n" +
            "room i-05-transition2-in-mask-collapse 400 0 320 184\nsolid 0 168 320 16\nspawn 40 168\ninput\n";

        [Fact]
        public void FactoryCollapseFallBreaksThePlatformAndTheRechargedBulbLaunchesThePlayer() {
            Play.Run(Fall + "900\n");
            // The crack sound comes before the break sound.
            Assert.True(Index("audio play event:/BZFR/SFX/Collapse/metalPlatformCrack") < Index("audio play event:/BZFR/SFX/Collapse/metalPlatformBreak"));
            Assert.Contains("audio music event:/BZFR/OST/CorrodedAbsolution_2", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/oshiroRecharge", Trace.Lines);
            // After 900 frames, time is frozen and the bulb is lit, waiting for the grab.
            Assert.Equal(0f, Engine.TimeRate);
            Assert.True(Host.Level.Tracker.GetEntity<LightbulbFollower>().IsActivated);
            Host.Step(1, "grab");
            Host.Step(60);
            Assert.Contains("cutscene end CS_FactoryCollapseFall", Trace.Lines);
            Assert.Contains(Trace.Lines, l => l.StartsWith("+ ElectricBlast"));
            Assert.Equal(1f, Engine.TimeRate);
            // The launch carries the player left of x 100.
            Assert.True(Host.Player.X < 100);

            // A skip 60 frames in moves to the next room and sets the post-fall flag. The test
            // expects zoom 1.
            Play.Run(Fall + "60\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryCollapseFall", Trace.Lines);
            Assert.Equal("i-05-transition2-in-mask-collapse", Host.Level.Session.Level);
            Assert.True(Flag("BZFR_collapse_post_fall"));
            Assert.Equal(1f, Host.Level.Zoom);
        }

        [Fact]
        public void FactoryCollapsePostFallRunsTalksAndASkipMovesThePlayerThenFramesIt() {
            // A 1200-wide room with the player at x 1150 and NPC scene 35 at x 900.
            string scene = Start + "room i-05 0 0 1200 184\nsolid 0 168 1200 16\nspawn 1150 168\n" +
                "entity SolvovanHelper/CustomFactoryNPC 900 168 scene=35\ninput\n";
            Play.Run(scene);
            StepUntil("dialog SiTM_collapse_post_fall: Oshiro: We have to find Edwin. Hurry!");
            // At the dialog line, the NPC has run 56 pixels left to x 844.
            Assert.Equal(844f, Npc(35).X);
            StepUntil("cutscene end CS_FactoryCollapsePostFall");
            Host.Step();
            Assert.Null(Npc(35));
            Assert.True(Flag("BZFR_collapse_post_fall"));
            // After the end, the NPC is gone and the player stands at x 780.
            Assert.Equal(780f, Host.Player.X);

            // Escape on the third frame, with no frame stepped after it. The skip sets the
            // position right away: player near x 780 and camera x near 620.
            Play.Run(scene + "2\n1 esc\n");
            Assert.Contains("cutscene skip CS_FactoryCollapsePostFall", Trace.Lines);
            Assert.Equal(780f, Host.Player.X, 5f);
            Assert.Equal(620f, Host.Level.Camera.X, 5f);
            Host.Step();
            Assert.Null(Npc(35));
        }

        const string Reunite = Start + "room i-09-reunite 0 0 480 184\nsolid 0 168 480 16\nspawn 330 168\n" +
            "entity SolvovanHelper/CustomFactoryNPC 200 168 scene=36\nentity SolvovanHelper/CustomFactoryNPC 100 168 scene=37\n" +
            "entity SolvovanHelper/CollapseRoomEndBarrier 280 16 width=32 height=24 groupId=a\n" +
            "entity SolvovanHelper/Lightbulb 360 150\ninput\n";

        [Fact]
        public void FactoryCollapseReuniteDropsTheDebrisEdwinVanishesAndTheBarriersStayGone() {
            Play.Run(Reunite + "1500\n");
            // The barrier is removed only after the recharge sound.
            Assert.True(Index("audio play event:/BZFR/SFX/oshiroRecharge") < Index("- CollapseRoomEndBarrier"));
            Assert.Contains("audio play event:/game/03_resort/suite_bad_ceilingbreak", Trace.Lines);
            Assert.Contains("audio play event:/BZFR/SFX/edwinDisappear", Trace.Lines);
            Assert.True(Flag("BZFR_collapse_reunite"));
            Assert.Null(Npc(36));
            Assert.Null(Npc(37));
            Assert.Equal(296f, Host.Player.X);
            // After a reload, the session must keep both the barriers and Edwin from coming back.
            Host.Level.Reload();
            Host.Step(2);
            Assert.Empty(Host.Level.Tracker.GetEntities<CollapseRoomEndBarrier>());
            Assert.Null(Npc(36));

            // A skip 10 frames in gives the same end: player near x 296, no barriers, both NPCs
            // gone.
            Play.Run(Reunite + "10\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_FactoryCollapseReunite", Trace.Lines);
            Assert.Equal(296f, Host.Player.X, 1f);
            Assert.Empty(Host.Level.Tracker.GetEntities<CollapseRoomEndBarrier>());
            Assert.Null(Npc(36));
            Assert.Null(Npc(37));
        }

        /// <summary>
        /// Four tagged backdrops, three in the background and one in the foreground. The ending
        /// cutscene is expected to make each of them fall.
        /// </summary>
        const string Ending = Start + "room j-ending 0 0 640 400\nsolid 0 368 640 32\nspawn 300 368\n" +
            "entity SolvovanHelper/CustomFactoryNPC 360 368 scene=38\nentity SolvovanHelper/CustomFactoryNPC 250 368 scene=39\n" +
            "backdrop bg collapse_1\nbackdrop bg collapse_2\nbackdrop bg collapse_3\nbackdrop fg collapse_4\ninput\n";

        [Fact]
        public void EndingSceneCollapsesTheBackdropsRollsTheCreditsAndCompletesTheArea() {
            Play.Run(Ending + "20000\n");
            Assert.Contains("area complete", Trace.Lines);
            // One collapse controller is added for each of the four backdrops.
            Assert.Equal(4, Play.Count("+ BackdropCollapseController"));
            foreach (string tag in new[] { "collapse_1", "collapse_2", "collapse_3" })
                Assert.True(Host.Level.Background.GetEach<Backdrop>(tag).Single().Position.Y > 100f);
            Assert.True(Host.Level.Foreground.GetEach<Backdrop>("collapse_4").Single().Position.Y > 100f);
            // The smoke flag is cleared before Madeline's line.
            Assert.True(Index("flag collapse_smoke=false") < Index("dialog SiTM_ending_scene: Madeline: We made it."));
            Assert.Contains("dialog SiTM_ending_scene: Edwin: Together!", Trace.Lines);
            // Credits are added and later removed, and the credits music is set.
            Assert.True(Index("+ CreditsScroll (0,0)") < Index("- CreditsScroll"));
            Assert.Equal("event:/BZFR/OST/SoftenedFilaments_Credits", Host.Level.Session.Audio.Music.Event);
            // Once the area is complete, the scene is no longer a `Level`.
            Assert.False(Engine.Scene is Level);

            // A skip still completes the area but never adds the credits scroll.
            Play.Run(Ending + "300\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EndingScene", Trace.Lines);
            Assert.Contains("area complete", Trace.Lines);
            Assert.DoesNotContain("+ CreditsScroll (0,0)", Trace.Lines);
            Assert.False(Engine.Scene is Level);
        }

        /// <summary>
        /// Walks right for 60 frames, then talks to Edwin, NPC scene 40, at x 200.
        /// </summary>
        const string Optional = Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 200 160 scene=40\ninput\n60 right\n1 talk\n";

        [Fact]
        public void TalkingToTinkeringEdwinPlaysOnceAndLeavesHimTinkering() {
            Play.Run(Optional);
            StepUntil("dialog SiTM_edwin_wires_optional: Edwin: Oh! You scared me. Just fixing some wires.");
            // While the dialog runs, he plays `excited` with a horizontal scale of 1.
            Assert.Equal("excited", Npc(40).Sprite.CurrentAnimationID);
            Assert.Equal(1f, Npc(40).Sprite.Scale.X);
            Host.Step(600);
            // Talking again 600 frames later must not start the cutscene a second time, because
            // his talker has been disabled.
            Host.Step(1, "talk");
            Host.Step(60);
            Assert.Equal(1, Play.Count("cutscene start TS_EdwinOptional"));
            Assert.True(Flag("BZFR_edwin_optional_dialog"));
            // The player ends at x 216, facing left toward him, and he is back to `tinkering`.
            Assert.Equal(216f, Host.Player.X);
            Assert.Equal(Facings.Left, Host.Player.Facing);
            Assert.Equal("tinkering", Npc(40).Sprite.CurrentAnimationID);
            Assert.False(Npc(40).Talker.Enabled);
            Assert.Equal(1f, Host.Level.Zoom);

            Play.Run(Optional + "100\n1 esc\n1\n");
            Assert.Contains("cutscene skip TS_EdwinOptional", Trace.Lines);
            Assert.Equal(1f, Host.Level.Zoom);
            Assert.Equal("tinkering", Npc(40).Sprite.CurrentAnimationID);
            // After the skip he also tinkers, but with a scale of -1, and he still cannot be
            // talked to.
            Assert.Equal(-1f, Npc(40).Sprite.Scale.X);
            Assert.False(Npc(40).Talker.Enabled);
        }

        /// <summary>
        /// The player starts on a move block headed for the wall at x 560. NPC scene 41 stands on
        /// it, and its node (300,168) is where a skip puts the player.
        /// </summary>
        const string EastIntro = Start + Room + "solid 560 120 16 48\nspawn 372 152\n" +
            "entity SolvovanHelper/ConnectedMoveBlock 340 152 width=80 height=16 direction=right\n" +
            "entity SolvovanHelper/CustomFactoryNPC 372 152 scene=41\nnode 300 168\ninput\n";

        [Fact]
        public void EastIntroHoldsThePlayerUntilTheBlockBreaksAndASkipPutsThemAtTheNode() {
            Play.Run(EastIntro + "60\n");
            // The player is held in the dummy state while the block travels.
            Assert.Equal(Player.StDummy, Host.Player.StateMachine.State);
            Host.Step(540);
            // The block breaks and is removed before the cutscene ends. Control then returns and
            // the intro flag is set.
            Assert.True(Index("audio play event:/game/04_cliffside/arrowblock_break") < Index("cutscene end CS_EastIntro"));
            Assert.Contains("- ConnectedMoveBlock", Trace.Lines);
            Assert.True(Flag("BZFR_east_factory_intro"));
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);

            Play.Run(EastIntro + "10\n1 esc\n1\n");
            Assert.Contains("cutscene skip CS_EastIntro", Trace.Lines);
            Assert.Equal(new Vector2(300, 168), Host.Player.Position);
            Assert.Contains("- ConnectedMoveBlock", Trace.Lines);
        }

        [Fact]
        public void BlockCutscenesWaitForAConnectedMoveBlockInsteadOfThrowing() {
            // No move block is in this room. The elevator cutscene starts, and the level stays in
            // the cutscene without setting its gear flag and without throwing an exception.
            Play.Run(Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 300 160 scene=16\ninput\n120\n");
            Assert.Contains("cutscene start CS_EdwinElevator", Trace.Lines);
            Assert.False(Flag("hm_end_gear"));
            Assert.True(Host.Level.InCutscene);

            // The same holds for the east intro without a block: it starts, and the level stays in
            // the cutscene, while the player keeps normal state.
            Play.Run(Start + Room + "spawn 100 168\nentity SolvovanHelper/CustomFactoryNPC 100 160 scene=41\nnode 300 168\ninput\n120\n");
            Assert.Contains("cutscene start CS_EastIntro", Trace.Lines);
            Assert.Equal(Player.StNormal, Host.Player.StateMachine.State);
            Assert.True(Host.Level.InCutscene);
        }
    }
}

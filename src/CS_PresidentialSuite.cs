/*
 * Plays a scripted scene between the player and two CustomFactoryNPC actors, then teleports the
 * player to another room. The constructor receives one NPC and records its starting position,
 * which most later targets are measured from; OnBegin looks up the second NPC by its cutscene
 * value. The main coroutine runs three dialogues whose trigger callbacks are the private
 * coroutines, with two screen-hiding flashbacks between them that set and clear the
 * "SiTM_HideScreen" session flag. OnEnd gives control back and picks the destination room
 * depending on whether the scene was skipped.
 */
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
	public class CS_PresidentialSuite : CutsceneEntity
    {
		private Level level;

		private Player player;

		private CustomFactoryNPC edwin;
		private CustomFactoryNPC oshiro;

		/// <summary>
		/// Captured once, before anything moves, so positions set after edwin has walked around
		/// still come back to the same anchor.
		/// </summary>
		private Vector2 edwinOriginalPos;

		/// <summary>
		/// Overwritten by every wipe, so it only ever refers to the most recent one.
		/// </summary>
		private FadeWipe fade;

		/// <summary>
		/// Started when edwin begins tinkering and stopped in TinkerComplete; as a component it
		/// plays from this entity.
		/// </summary>
		private SoundSource tinkeringSfx;

		/// <summary>
		/// Started and stopped within FactoryRumble, three seconds apart.
		/// </summary>
		private SoundSource rumbleSfx;


		public CS_PresidentialSuite(CustomFactoryNPC npc)
			: base(true, false)
		{
			edwin = npc;
			// Read here, before any coroutine moves the NPC.
			edwinOriginalPos = edwin.Position;
			Add(tinkeringSfx = new SoundSource());
			Add(rumbleSfx = new SoundSource());
		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			level = SceneAs<Level>();
			// The player may not be tracked yet; Cutscene keeps polling until it is.
			player = scene.Tracker.GetEntity<Player>();
		}

		public override void OnBegin(Level level)
		{
			foreach (CustomFactoryNPC f in Scene.Entities.FindAll<CustomFactoryNPC>())
			{
				// If several NPCs carry cutscene 31, the last one found wins.
				if (f.cutscene == 31)
				{
					oshiro = f;
				}
			}
			// Without a second NPC no coroutine is added, so the scene never reaches EndCutscene
			// on its own.
			if (oshiro != null)
			{
				Add(new Coroutine(Cutscene()));
			}
		}

		private IEnumerator Cutscene()
		{
			while (player == null)
            {
				player = Scene.Tracker.GetEntity<Player>();
				yield return null;
            }
			// The dummy state stops player input so the script can drive movement.
			player.StateMachine.State = Player.StDummy;
			player.ForceCameraUpdate = true;
			player.DummyAutoAnimate = true;
			// Waits for a landing so the scripted walk does not start in mid-air.
			while (!player.OnGround() || player.Speed.Y < 0)
			{
				yield return null;
			}

			// madeline can walk right
			yield return player.DummyWalkToExact((int)edwin.Position.X + 160);
			yield return 1f;
			player.Facing = Facings.Right;
			yield return 1f;
			player.Facing = Facings.Left;
			yield return 0.5f;

			// general npc interactions before transitioning to flashback
			oshiro.Visible = true;
			// The callbacks are matched to the dialog's trigger markers by position, so reordering
			// this list changes which action each trigger fires.
			yield return Textbox.Say("SiTM_presidential_suite1", OshiroFloatsIn, OshiroTurnsAround, EdwinTurnsRight, MadelineStepsForward, OshiroMovesForward, EdwinTurnsLeft, EdwinMovesUp, MadelineMovesUpSlightly, MadelineTurnsRight, MadelineBacksOff, EdwinWanders);
			yield return TransitionToFlashback();

			// flashback 1
			// random event transpires
			yield return TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx.Say("SiTM_flashback1", PaperShuffleNoise);
			// transition back
			yield return TransitionBack();

			// general npc interactions
			yield return Textbox.Say("SiTM_presidential_suite2");
			// Unlike the first flashback this one has no fade-out; a flash and lightning cover the
			// cut instead.
			yield return TransitionToFlashback2();

			// flashback 2
			// door opens, desk slam
			yield return TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx.Say("SiTM_flashback2", DoorOpenClose, BigCrash);
			// transition back
			yield return TransitionBack2();

			// general npc interactions
			yield return Textbox.Say("SiTM_presidential_suite3", LookAtEachOther, WaitThenLightsFlicker, EdwinMovesAndStartsTinkering, TinkerComplete, EdwinBacksOff, FactoryRumble, BigClangPanic);
			player.Sprite.Play("idle");
			yield return 0.5f;
			// A negative X scale mirrors the sprite, turning edwin to face left.
			edwin.Sprite.Scale.X = -1f;
			yield return 1f;

			// edwin snaps, lightbulb appears and floats over, dash block breaks
			edwin.Sprite.Play("snap");
			Audio.Play("event:/BZFR/SFX/snap");
			yield return 1f;

			// With no LightbulbFollower in the level, the bulb, explosion and DashBlock break are
			// all skipped and only the one-second wait runs.
			LightbulbFollower lf = level.Entities.FindFirst<LightbulbFollower>();
			if (lf != null)
			{
				lf.Appear();
				yield return 0.5f;

				level.Flash(Color.White, false);
				lf.Activate();
				Audio.Play("event:/BZFR/SFX/lightbulbAppearFast");
				yield return 1f;

				edwin.Sprite.Play("point");
				yield return 0.4f;

				Vector2 lfTarget = edwinOriginalPos + new Vector2(-40f, 0);
				// The bulb moves at 50 pixels per second; a bulb starting 40 pixels from the
				// target takes about 0.8 seconds. The 0.1 tolerance avoids comparing floats
				// exactly.
				while (Vector2.Distance(lfTarget, lf.Position) > 0.1f)
				{
					lf.Position = Calc.Approach(lf.Position, lfTarget, Engine.DeltaTime * 50);
					yield return null;
				}

				yield return 0.7f;
				lf.FakeExplode();
				lf.RemoveSelf();
				// The break origin is the bulb's position, and only the first DashBlock found is
				// broken.
				level.Entities.FindFirst<DashBlock>()?.Break(lf.Position, Vector2.UnitX);
				// The rumble and shake run together with the break so the effect lands as one hit.
				Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
				level.DirectionalShake(Vector2.UnitX, 0.3f);
			}
			yield return 1f;


			// edwin resets, oshiro starts accelerating towards left, madeline starts moving left
			edwin.Sprite.Play("idle");
			yield return 0.5f;
			edwin.Sprite.Scale.X = 1f;
			yield return 1f;
			oshiro.Maxspeed = 60f;
			// Run as a separate coroutine so oshiro keeps moving while the script continues.
			Add(new Coroutine(oshiro.MoveTo(edwinOriginalPos + new Vector2(-120f, 0f))));
			yield return 0.5f;
			player.DummyAutoAnimate = true;
			// The walk also runs alongside the script, so the jump 0.8 seconds later happens while
			// she is still walking left toward the same spot oshiro heads for.
			Add(new Coroutine(player.DummyWalkToExact((int)edwinOriginalPos.X - 120)));
			yield return 0.8f;

			// jump! jump!
			JumpMadeline();
			// JumpMadeline's speed, sound and dust are applied first, then the engine's own jump.
			player.Jump(true, true);
			yield return 1f;

			// !!!
			edwin.Sprite.Scale.X = -1f;
			yield return 2f;
			yield return edwin.MoveTo(edwinOriginalPos - Vector2.UnitX * 32);
			yield return 1f;

			// boom?
			edwin.Sprite.Scale.X = 1f;
			yield return 2f;
			edwin.Sprite.Scale.X = -1f;
			yield return 0.8f;
			// Ends 120 pixels left of the anchor, the same X that oshiro and the player were sent
			// to.
			yield return edwin.MoveTo(edwinOriginalPos - Vector2.UnitX * 120);

			// fade to screen
			fade = new FadeWipe(Level, false)
			{
				Duration = 3f
			};
			// The wait matches the wipe's three-second duration so the scene ends on a covered
			// screen.
			yield return 3f;
			EndCutscene(level);
		}

		/// <summary>
		/// Gives a leftward and upward speed of 120 each; an angle of minus PiOver2 points the dust
		/// straight up in screen space.
		/// </summary>
		private void JumpMadeline()
        {
			player.Speed.X = -120f;
			player.Speed.Y = -120f;
			player.Play("event:/char/madeline/jump");
			Dust.Burst(player.BottomCenter, -MathHelper.PiOver2, 4);
		}

		private IEnumerator OshiroFloatsIn()
        {
			oshiro.Visible = true;
			oshiro.Maxspeed = 60f;
			// Each target is taken from the player's position at the moment of the call, so the
			// three stops are offsets around where she stands.
			yield return oshiro.MoveTo(player.Position + new Vector2(24f, 0));
			yield return 1f;

			yield return oshiro.MoveTo(player.Position + new Vector2(-40f, -24f));
			yield return 1f;

			yield return oshiro.MoveTo(player.Position + new Vector2(16f, -32f));
			yield return 1.2f;
		}

		private IEnumerator OshiroTurnsAround()
		{
			yield return 1f;
			// The move is started as a side coroutine, so the dialog resumes after one second
			// while oshiro moves 0.3 seconds later.
			Add(new Coroutine(delayOshiro()));
		}

		private IEnumerator delayOshiro()
        {
			yield return 0.3f;
			yield return oshiro.MoveTo(player.Position + new Vector2(16f, -32), faceDirection: -1);
		}

		private IEnumerator EdwinTurnsRight()
        {
			yield return 0.5f;
			// Moving to its own position with a face direction only turns the NPC around.
			yield return edwin.MoveTo(edwin.Position, faceDirection: 1);
			yield return 0.8f;
		}

		private IEnumerator MadelineStepsForward()
        {
			yield return 1f;
			yield return player.DummyWalkToExact((int)edwin.Position.X + 80);
			yield return 0.5f;
		}

		private IEnumerator OshiroMovesForward()
		{
			yield return 1.5f;
			yield return oshiro.MoveTo(player.Position + new Vector2(-24f, -8f));
			yield return 0.5f;

			// Zooms to 1.5 over half a second around that screen-space point.
			yield return level.ZoomTo(new Vector2(135f, 90f), 1.5f, 0.5f);
			yield return 0.5f;
		}

		private IEnumerator EdwinTurnsLeft()
        {
			yield return 0.5f;
			yield return edwin.MoveTo(edwin.Position, faceDirection: -1);
			yield return 0.8f;
		}

		private IEnumerator EdwinMovesUp()
        {
			// Edwin's 24-pixel step runs in parallel while oshiro moves without turning.
			Add(new Coroutine(edwin.MoveTo(edwin.Position + Vector2.UnitX * 24)));
			yield return 0.5f;
			yield return oshiro.MoveToWithoutTurning(player.Position + new Vector2(8, -8));
			yield return 0.5f;
		}

		private IEnumerator MadelineMovesUpSlightly()
        {
			yield return 1f;
			// Walks to 64 pixels right of the anchor at 0.3 times the normal speed.
			yield return player.DummyWalkToExact((int)edwinOriginalPos.X + 64, false, 0.3f);
			yield return 1f;
		}

		private IEnumerator MadelineTurnsRight()
        {
			yield return 1f;
			player.Facing = Facings.Right;
			yield return 1f;
		}

		private IEnumerator MadelineBacksOff()
        {
			// Walks backwards at half speed to 108 pixels right of the anchor, in parallel with
			// oshiro turning.
			Add(new Coroutine(player.DummyWalkToExact((int)edwinOriginalPos.X + 108, true, 0.5f)));
			yield return 1f;
			yield return oshiro.MoveTo(oshiro.Position, faceDirection: 1);
			yield return 1f;
		}

		private IEnumerator EdwinWanders()
        {
			yield return 3f;
			edwin.Sprite.Scale.X = -1;
			yield return 1f;
			// The lower speed makes the 8-pixel move to the left slow.
			edwin.Maxspeed = 20f;
			oshiro.Sprite.Scale.X = -1f;
			yield return edwin.MoveTo(edwinOriginalPos - Vector2.UnitX * 8);
			yield return 1f;
		}

		private IEnumerator TransitionToFlashback()
		{
			level.Session.Audio.Ambience.Event = "event:/BZFR/SFX/bird_amb_loop";
			level.Session.Audio.Music.Event = "event:/BZFR/OST/SoftenedFilaments_1";
			level.Session.Audio.Apply();
			// Audio is switched first so the new ambience and music play under the two-second
			// fade-out.
			fade = new FadeWipe(Level, false)
			{
				Duration = 2f
			};
			yield return 2f;
			// Set only after the wipe has finished.
			level.Session.SetFlag("SiTM_HideScreen", true);
			yield return 2f;
		}

		private IEnumerator PaperShuffleNoise()
        {
			yield return 0.5f;
			Audio.Play("event:/BZFR/SFX/paperShuffle");
			yield return 2f;
		}

		private IEnumerator TransitionBack()
		{
			level.Session.Audio.Ambience.Event = "event:/env/amb/03_interior";
			level.Session.Audio.Apply();
			// Both NPCs are repositioned while the screen is covered, so the fade-in reveals edwin
			// 32 and oshiro 80 pixels right of the anchor.
			edwin.Position.X = edwinOriginalPos.X + 32;
			edwin.Sprite.Scale.X = 1;
			oshiro.Position.X = edwinOriginalPos.X + 80;
			oshiro.Sprite.Scale.X = -1;
			// Cleared before the fade-in starts.
			level.Session.SetFlag("SiTM_HideScreen", false);
			fade = new FadeWipe(Level, true)
			{
				Duration = 2f
			};
			yield return 3f;
		}

		private IEnumerator TransitionToFlashback2()
        {
			level.Session.Audio.Music.Event = "event:/none";
			level.Session.Audio.Apply();
			yield return 1f;

			// The flash is queued for the end of the frame; the single frame yield lets it happen
			// before the flag is set.
			FlashLevel();
			yield return null;

			level.Session.SetFlag("SiTM_HideScreen", true);
			yield return 2.5f;
		}

		private void FlashLevel()
        {
			// The handler runs at the end of the current frame. Both strikes are placed relative
			// to edwin's X at that moment, 180 pixels above the room's bottom edge.
			level.OnEndOfFrame += delegate
			{
				level.Flash(Color.White, false);
				level.Shake(0.3f);
				Scene.Add(new LightningStrike(new Vector2(edwin.X + 60f, level.Bounds.Bottom - 180f), 10, 200f));
				Scene.Add(new LightningStrike(new Vector2(edwin.X + 220f, level.Bounds.Bottom - 180f), 40, 200f, 0.25f));
				Audio.Play("event:/new_content/game/10_farewell/lightning_strike");
				Session session = Level.Session;
				session.Audio.Ambience.Event = "event:/new_content/env/10_rain";
				session.Audio.Apply();
			};
		}

		private IEnumerator DoorOpenClose()
        {
			yield return 0.5f;
			Audio.Play("event:/BZFR/SFX/woodDoorOpen");
			yield return 3f;
		}

		private IEnumerator BigCrash()
        {
			Audio.Play("event:/BZFR/SFX/deskSlam");
			yield return 4f;
		}

		private IEnumerator TransitionBack2()
		{
			Audio.Play("event:/BZFR/SFX/woodDoorSlam");
			yield return 2f;

			// Same repositioning trick as TransitionBack, with new offsets and oshiro raised by 8
			// pixels.
			edwin.Position.X = edwinOriginalPos.X + 16f;
			edwin.Sprite.Scale.X = -1;
			oshiro.Position.X = edwinOriginalPos.X + 88f;
			oshiro.Position.Y -= 8f;
			oshiro.Sprite.Scale.X = 1f;
			Session session = Level.Session;
			session.Audio.Ambience.Event = "event:/env/amb/03_interior";
			session.Audio.Apply();
			level.Session.SetFlag("SiTM_HideScreen", false);

			fade = new FadeWipe(Level, true)
			{
				Duration = 2f
			};
			yield return 3f;
			// The new music only starts after the fade-in wait has passed.
			session.Audio.Music.Event = "event:/BZFR/OST/SoftenedFilaments_2";
			session.Audio.Apply();
		}

		private IEnumerator LookAtEachOther()
        {
			oshiro.Sprite.Scale.X = -1;
			yield return 0.2f;
			edwin.Sprite.Scale.X = 1;
			yield return 2f;
		}

		private IEnumerator WaitThenLightsFlicker()
        {
			yield return 2f;
			yield return flickerLight();
			yield return 1f;
		}

		/// <summary>
		/// Makes three pulses: each raises Lighting.Alpha to 0.5 and lowers it back to where it
		/// started, at 3 or 5 units per second. From zero, the slow rise takes about 0.17 seconds
		/// and the quick fall 0.1 seconds. If the alpha already starts at or above 0.5, the rising
		/// loops do nothing.
		/// </summary>
		private IEnumerator flickerLight()
		{
			float startLightAlpha = level.Lighting.Alpha;
			float targetLightAlpha = 0.5f;

			Audio.Play("event:/BZFR/SFX/lightFlicker");

			while (level.Lighting.Alpha < targetLightAlpha)
			{ // slow fade
				level.Lighting.Alpha += Engine.DeltaTime * 3;
				yield return null;
			}

			while (level.Lighting.Alpha > startLightAlpha)
			{ // quick un-fade
				level.Lighting.Alpha -= Engine.DeltaTime * 5;
				yield return null;
			}

			yield return 0.5f;

			// flicker
			while (level.Lighting.Alpha < targetLightAlpha)
			{ // slow fade
				level.Lighting.Alpha += Engine.DeltaTime * 3;
				yield return null;
			}

			while (level.Lighting.Alpha > startLightAlpha)
			{ // quick un-fade
				level.Lighting.Alpha -= Engine.DeltaTime * 5;
				yield return null;
			}

			Audio.Play("event:/BZFR/SFX/lightFlicker");

			while (level.Lighting.Alpha < targetLightAlpha)
			{ // quick fade
				level.Lighting.Alpha += Engine.DeltaTime * 5;
				yield return null;
			}

			while (level.Lighting.Alpha > startLightAlpha)
			{ // slow un-fade
				level.Lighting.Alpha -= Engine.DeltaTime * 3;
				yield return null;
			}

			// Each loop stops just past its bound, so this removes any overshoot.
			level.Lighting.Alpha = startLightAlpha;
		}

		private IEnumerator EdwinMovesAndStartsTinkering()
        {
			edwin.Maxspeed = 60f;
			// Returns edwin to the anchor at 60 before the tinkering animation and loop sound
			// start.
			yield return edwin.MoveTo(edwinOriginalPos);
			edwin.Sprite.Play("tinkeringB");
			tinkeringSfx.Play("event:/BZFR/SFX/tinkeringLoop");
			yield return 1f;
		}

		private IEnumerator TinkerComplete()
        {
			// oshiro moves to his desk
			oshiro.Maxspeed = 40f;
			// Oshiro's move runs alongside edwin's actions.
			Add(new Coroutine(oshiro.MoveTo(edwinOriginalPos + new Vector2(32, 16))));
			yield return 2.5f;

			edwin.Sprite.Play("idle");
			tinkeringSfx.Stop();
			yield return 0.5f;

			// edwin yanks out lightbulb
			edwin.ActivateGlow(Vector2.Zero);
			Audio.Play("event:/BZFR/SFX/humBuzz");
			yield return 3.5f;

			edwin.FadeOutGlow();
			yield return edwin.MoveTo(edwinOriginalPos + Vector2.UnitX * 20);
			yield return 0.5f;
		}

		private IEnumerator EdwinBacksOff()
        {
			yield return 0.5f;
			yield return ScoochEdwinTo(edwinOriginalPos);
			yield return 0.5f;
		}

		/// <summary>
		/// The exact comparison ends, because Calc.Approach lands on the target; from 20 pixels
		/// away at 20 pixels per second this takes one second.
		/// </summary>
		private IEnumerator ScoochEdwinTo(Vector2 target)
        {
			edwin.Sprite.Play("scooch");
			Vector2 currentPos = edwin.Position;

			while (edwin.Position != target)
			{
				edwin.Position = Calc.Approach(edwin.Position, target, 20f * Engine.DeltaTime);
				yield return null;
			}
			edwin.Sprite.Play("idle");
		}

		private IEnumerator FactoryRumble()
        {
			// cut music
			level.Session.Audio.Music.Event = "event:/none";
			level.Session.Audio.Apply();
			rumbleSfx.Play("event:/BZFR/SFX/distanceRumble");
			// The three-second shake matches the 0.2 and 2.8 second waits, which end when the
			// rumble sound stops.
			level.Shake(3f);
			yield return 0.2f;
			// Auto-animation is turned off first so the shaking animation is not replaced.
			player.DummyAutoAnimate = false;
			player.Sprite.Play("shaking");
			yield return 2.8f;
			rumbleSfx.Stop();
			yield return 1f;
		}

		private IEnumerator BigClangPanic()
        {
			Audio.Play("event:/BZFR/SFX/bigClang");
			yield return 3f;
			// Turned off again so the tired pose stays.
			player.DummyAutoAnimate = false;
			player.Sprite.Play("tired");
			yield return 3f;
		}

		public override void OnEnd(Level level)
		{
			// The flag is cleared here too, so a skip during a flashback does not leave it set.
			// The loop lifts the player one pixel at a time until she no longer overlaps a Solid.
			if (player != null)
			{
				level.Session.SetFlag("SiTM_HideScreen", false);
				player.StateMachine.State = Player.StNormal;
				player.Speed.Y = 0f;
				while (player.CollideCheck<Solid>())
				{
					player.Y--;
				}
				player.ForceCameraUpdate = false;
				player.DummyAutoAnimate = false;
				// A skip goes to a different room than a finished cutscene, and without the fadeIn
				// option.
				if (WasSkipped)
				{
					level.Camera.Position = player.CameraTarget;

					// Removes any portrait-less textboxes that a skip left on screen.
					foreach (Entity e in Scene.Tracker.GetEntities<TextboxThatHaveNoPortraitButStillHasWorkingSoundSfx>())
                    {
						e.RemoveSelf();
                    }

					AbandonedFactoryHelperModule.TeleportLevel("i-00-collapse", level, player);
				}
                else
                {
					AbandonedFactoryHelperModule.TeleportLevel("h-11-in-mask-collapse", level, player, fadeIn: true);
                }
			}
		}
	}
}

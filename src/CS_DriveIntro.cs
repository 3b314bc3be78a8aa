/*
 * Plays an intro cutscene in which the player rides hidden in a DummyIntroCar, then gets out and
 * walks about before a dialog. Cutscene runs as a coroutine started by OnBegin, so it relies on
 * Added having already set level and sfx. It spawns the car at the player's position, drives both
 * to the right while emitting dust, stops the engine, shows the player and walks them with
 * scripted moves. OnEnd runs whether the cutscene finishes or is skipped: it returns the player to
 * normal control at fixed coordinates and stops the sound.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.AbandonedFactoryHelper;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Celeste.Mod.Entities;
using FMOD.Studio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_DriveIntro : CutsceneEntity
	{
		private Level level;
		private Player player;
		private DummyIntroCar introCar;
        private SoundSource sfx;

		public override void Added(Scene scene)
		{
			base.Added(scene);
			level = base.SceneAs<Level>();
            sfx = new SoundSource();
		}
		public override void OnBegin(Level level)
		{
			base.Add(new Coroutine(Cutscene(), true));
		}

		private IEnumerator Cutscene()
		{
            // Polls once per frame until the tracker returns a Player, because the player may not
            // be in the scene yet; the car is created once, at the first position found.
            while (player == null)
			{
				player = base.Scene.Tracker.GetEntity<Player>();
				if (player != null)
				{
					level.Add(introCar = new DummyIntroCar(player.Position));
					player.Visible = false;
					break;
				}
				yield return null;
			}
			// The dummy state lets the scripted DummyWalkTo calls move the player without input.
			player.StateMachine.State = Player.StDummy;
			player.DummyAutoAnimate = true;
			player.ForceCameraUpdate = true;

			// Wait till player's on ground
			while (!player.OnGround() || player.Speed.Y < 0)	yield return null;

			// play sound
			sfx.Play("event:/game/00_prologue/intro_vignette");
			// MoveCar is yielded as a nested coroutine, so the waits below start only after the
			// car has fully stopped.
			yield return MoveCar();
			yield return 2.7f;

			introCar.StopEngine();

			// wait a bit, then player stand up
			yield return 6f;
			player.Visible = true;
			yield return 1f;

			// walkaround
			yield return player.DummyWalkTo(player.Position.X + 10,false,1f);
			yield return 0.5f;
			// Each target is computed from the position at the moment of the call, so the moves
			// are relative: +10, -5, then +48 leaves the player 53 pixels right of where walking
			// began.
			yield return player.DummyWalkTo(player.Position.X - 5,false,1f);
			yield return 1f;
			yield return player.DummyWalkTo(player.Position.X + 48,false,0.5f);
			yield return Textbox.Say("SiTM_driveWalkup", walkAround);
			EndCutscene(level);
		}

		public override void OnEnd(Level level)
		{
			if (player != null)
			{
				player.StateMachine.State = Player.StNormal;
				player.Speed.Y = 0f;
				// Raises the player one pixel at a time until no Solid overlaps, so a skip
				// mid-walk does not leave them inside terrain.
				while (player.CollideCheck<Solid>())
				{
					player.Y -= 1f;
				}
				player.DummyAutoAnimate = false;
				player.DummyGravity = true;
				player.ForceCameraUpdate = false;
				player.Visible = true;

				// These fixed positions are applied on both finish and skip, so the end state is
				// the same either way.
				player.Position = new Vector2(-13785,40);
				introCar.Position = new Vector2(-13842,40);
				introCar.StopEngine();

				if (WasSkipped)
				{
					// Only a skip snaps the camera, because skipping can leave it away from the
					// player's target.
					level.Camera.Position = player.CameraTarget;
				}
				sfx.Stop(true);
			}
		}

		private IEnumerator walkAround()
		{
			yield return player.DummyWalkTo(player.Position.X - 16, false, 0.8f);
			yield return 2f;
			yield return player.DummyWalkTo(player.Position.X + 24, false, 0.8f);
			yield return 1.5f;
		}

		private IEnumerator MoveCar()
		{
			// Player and car move by the same amount each frame so the hidden player stays with
			// the car: 180 frames at 3 pixels is 540 pixels, then slowing by 0.02 per frame adds
			// about 150 frames and roughly 226 pixels.
			float speedX = 3f;

			// Constant Speed
			for (int i = 0; i < 180; i++)
			{
				player.Position.X += speedX;
				introCar.Position.X += speedX;

				// Four dust bursts per frame around the player's feet, two in the background layer
				// and two in front.
				level.ParticlesBG.Emit(ParticleTypes.Dust, player.BottomLeft - Vector2.UnitX * 10, 0f);
				level.Particles.Emit(ParticleTypes.Dust, player.BottomLeft - Vector2.UnitX * 16, 0f);
				level.ParticlesBG.Emit(ParticleTypes.Dust, player.BottomRight + Vector2.UnitX * 6, 0f);
				level.Particles.Emit(ParticleTypes.Dust, player.BottomRight, 0f);

				yield return null;
			}

			// Deccelerate
			while (speedX > 0)
			{
				player.Position.X += speedX;
				introCar.Position.X += speedX;

				level.ParticlesBG.Emit(ParticleTypes.Dust, player.BottomLeft - Vector2.UnitX * 10, 0f);
				level.Particles.Emit(ParticleTypes.Dust, player.BottomLeft - Vector2.UnitX * 16, 0f);
				level.ParticlesBG.Emit(ParticleTypes.Dust, player.BottomRight + Vector2.UnitX * 6, 0f);
				level.Particles.Emit(ParticleTypes.Dust, player.BottomRight, 0f);

				speedX -= 0.02f;
				yield return null;
			}
		}
	}
}

/*
 * Minimal cutscene skeleton: it takes control of the player, waits until she stands on the ground
 * without rising, then ends at once. OnEnd gives normal control back.
 */
using Monocle;
using System.Collections;
using System.Collections.Generic;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
	public class CS_TEMPLATE : CutsceneEntity
	{
		private Level level;

		private Player player;

		public CS_TEMPLATE()
			: base(true, false)
		{

		}

		public override void Added(Scene scene)
		{
			base.Added(scene);
			level = SceneAs<Level>();
			player = scene.Tracker.GetEntity<Player>();
		}

		public override void OnBegin(Level level)
		{
			Add(new Coroutine(Cutscene()));
		}

		private IEnumerator Cutscene()
		{
			while (player == null)
			{
				player = Scene.Tracker.GetEntity<Player>();
				yield return null;
			}
			player.StateMachine.State = Player.StDummy;
			player.ForceCameraUpdate = true;
			player.DummyAutoAnimate = true;
			while (!player.OnGround() || player.Speed.Y < 0)
			{
				yield return null;
			}
			EndCutscene(level);
		}

		public override void OnEnd(Level level)
		{
			if (player != null)
			{
				player.StateMachine.State = Player.StNormal;
				player.Speed.Y = 0f;
				// Raises the player one pixel at a time until she is free of any Solid, so she
				// does not resume stuck inside terrain.
				while (player.CollideCheck<Solid>())
				{
					player.Y--;
				}
				player.ForceCameraUpdate = false;
				player.DummyAutoAnimate = false;
				if (WasSkipped)
				{
					level.Camera.Position = player.CameraTarget;
				}
			}
		}
	}
}

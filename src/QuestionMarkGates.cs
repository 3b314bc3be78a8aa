/*
 * A question-mark icon that waits for Switch.Check to pass in its scene. After its delay, it plays
 * a torch sound, bursts fire particles and flashes red before easing back to white.
 */
using System;
using System.Collections;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
    {

    [CustomEntity("SolvovanHelper/QuestionMarkGates")]
	[Tracked(true)]
	public class QuestionMarkGates : Entity
	{
		private float delay;
		private Image icon;
		public QuestionMarkGates(EntityData data, Vector2 offset) : base(data.Position + offset)
		{
			// Seconds from the switches completing to the flash. A delay of 2 waits 1.8 s, plays
			// torch sound _2, and flashes 0.2 s later; the sound name uses the truncated delay, so
			// 1.5 picks _1.
			this.delay = data.Float("delay", 0f);
			
			base.Add(this.icon = new Image(GFX.Game["objects/switchgate/factory/BZFR/questionMark"]));
			this.icon.CenterOrigin();
			base.Depth = -100;

		}
		public override void Awake(Scene scene)
		{
			base.Awake(scene);
			base.Add(new Coroutine(this.SwitchListener()));
		}
		public override void Update()
		{
			base.Update();
			// Eases 5% toward white each frame after the red flash; once a step rounds to nothing,
			// it snaps to white.
			if(this.icon.Color != Color.White) 
			{
				Color next = Color.Lerp(this.icon.Color, Color.White, 0.05f);
				this.icon.SetColor(next == this.icon.Color ? Color.White : next);
			}
		}
		private IEnumerator SwitchListener()
		{
			while (!Switch.Check(base.Scene))
			{
				yield return null;
			}
			yield return this.delay -0.2f;
			Audio.Play("event:/game/06_reflection/supersecret_torch_" + (int)this.delay, this.Position);
			yield return 0.2f;
			// Places 32 particles 4 pixels out in random directions, each moving outward along its
			// own angle.
			for (int i = 0; i < 32; i++)
			{
				float angle = Calc.Random.NextFloat(MathHelper.TwoPi);
				SceneAs<Level>().ParticlesFG.Emit(TouchSwitch.P_Fire, this.Position + Calc.AngleToVector(angle, 4f), angle);
			}
			this.icon.SetColor(Calc.HexToColor("ff2642"));
			yield break;
		}
	}
}

/*
 * Plays one of three short tutorial scenes chosen by phase: 1 turns the NPC around during a
 * dialog; 2 makes it reappear and speak once the player walks over; 3 does the same, then plays a
 * disappear animation and removes it. Cutscene and OnEnd switch on the same phase value, so OnEnd
 * sets the end state each phase would reach, both after a finish and after a skip. Any other phase
 * value goes straight to the end, with only the shared player reset and the NPC made visible.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinTutorials : CutsceneEntity
    {
        private Level level;
        private Player player;
        /// <summary>
        /// Selects the scene; only 1, 2 and 3 have steps.
        /// </summary>
        private int phase;
        private CustomFactoryNPC edwin;

        public CS_EdwinTutorials(int phase, CustomFactoryNPC edwin) : base(true, false)
        {
            this.phase = phase;
            this.edwin = edwin;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene(), true));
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

            while (!player.OnGround(1) || player.Speed.Y < 0f)
                yield return null;

            switch (phase)
            {
                case 1:
                    // flipAround runs when the dialog reaches its trigger.
                    yield return Textbox.Say("SiTM_edwin_tutorial4", flipAround);
                    break;
                case 2:
                    edwin.Sprite.Visible = true;
                    edwin.Light.Visible = true;
                    edwin.Sprite.Play("reappear");
                    Audio.Play("event:/BZFR/SFX/edwinReappear", edwin.Position);
                    // The player stops 24 units right of the NPC, then turns left to face it.
                    yield return player.DummyWalkToExact((int)edwin.Position.X + 24, false, 0.5f);
                    player.Facing = Facings.Left;
                    yield return 0.5f;

                    yield return Textbox.Say("SiTM_edwin_tutorial5");
                    break;
                case 3:
                    edwin.Sprite.Visible = true;
                    edwin.Light.Visible = true;
                    edwin.Sprite.Play("reappear");
                    Audio.Play("event:/BZFR/SFX/edwinReappear", edwin.Position);
                    yield return player.DummyWalkToExact((int)edwin.Position.X + 24, false, 0.5f);
                    player.Facing = Facings.Left;
                    yield return 0.5f;

                    yield return Textbox.Say("SiTM_edwin_tutorial6");

                    // The NPC is removed after the half-second wait that follows the disappear
                    // animation.
                    edwin.Sprite.Play("disappear");
                    Audio.Play("event:/BZFR/SFX/edwinDisappear", edwin.Position);
                    yield return 0.5f;
                    edwin.RemoveSelf();
                    break;
            }



            EndCutscene(level, true);
        }

        private IEnumerator flipAround()
        {
            edwin.Sprite.FlipX = true;
            yield return 0.5f;
        }

        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                while (player.CollideCheck<Solid>())
                    player.Y--;
                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                if (WasSkipped)
                    level.Camera.Position = player.CameraTarget;

                // Done for every phase, which covers a skip before the reappear step of phases 2
                // and 3.
                edwin.Sprite.Visible = true;
                edwin.Light.Visible = true;
                switch (phase)
                {
                    case 1:
                        // Repeats the turn made by flipAround, which a skip may have cut off.
                        edwin.Sprite.FlipX = true;
                        edwin.AddTalker(edwin.onTalkEdwinTut);
                        break;
                    case 2:
                        edwin.AddTalker(edwin.onTalkEdwinTut);
                        break;
                    case 3:
                        if (edwin != null)
                            edwin.RemoveSelf();
                        break;
                }
            }
        }
    }
}

/*
 * Plays a short scene in which an NPC reappears, speaks one dialog, walks 64 units left and is
 * removed. Cutscene waits until the player is tracked and standing on the ground before the NPC
 * shows up. OnEnd restores normal control, and because a skip can stop the scene before the
 * removal, it removes the NPC and every other tracked CustomFactoryNPC in the level.
 */
using System.Collections;
using System.Collections.Generic;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.Entities;
using Celeste;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinTutorial1b : CutsceneEntity
    {
        private Level level;
        /// <summary>
        /// Not set in Added here; Cutscene fills it by polling the tracker.
        /// </summary>
        private Player player;
        private CustomFactoryNPC edwin;

        public CS_EdwinTutorial1b(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = SceneAs<Level>();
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

            // Both the sprite and its light are switched on before the reappear animation and its
            // sound play at the NPC's position.
            edwin.Sprite.Visible = true;
            edwin.Light.Visible = true;
            edwin.Sprite.Play("reappear");
            Audio.Play("event:/BZFR/SFX/edwinReappear", edwin.Position);
            yield return 1f;

            yield return Textbox.Say("SiTM_edwin_tutorial3");

            yield return edwin.MoveTo(edwin.Position + new Vector2(-64, 0), false);
            yield return 0.5f;
            edwin.RemoveSelf();

            EndCutscene(level, true);
        }

        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
                // Lifts the player one unit at a time until it no longer overlaps a solid.
                while (player.CollideCheck<Solid>())
                    player.Y--;

                if (edwin != null)
                    edwin.RemoveSelf();
                // Removes every tracked NPC of this type, not only the one passed in.
                foreach (CustomFactoryNPC otherEdwin in level.Tracker.GetEntities<CustomFactoryNPC>())
                    otherEdwin.RemoveSelf();

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;

                // After a skip the camera jumps straight to the player's target.
                if (WasSkipped)
                    level.Camera.Position = player.CameraTarget;
            }
        }
    }
}

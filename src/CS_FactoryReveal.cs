/*
 * Stages a reveal. The player runs toward the NPC while the camera pans and zooms, then two
 * dialogs play with a second run between them. The second dialog drives four beats: the NPC turns,
 * floats down beside the player and starts music, floats off, and rushes back under a zoom. After
 * the dialog the zoom returns, and camera following comes back on partway through. OnEnd sets the
 * player at endX, sends the NPC off, resets the zoom and stops the music.
 */
using Celeste.Mod.AbandonedFactoryHelper.Controller;
using Microsoft.Xna.Framework;
using Monocle;
using System.Collections;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities {
    public class CS_FactoryReveal : CutsceneEntity {
        private Level level;

        private Player player;

        private CustomFactoryNPC oshiro;

        /// <summary>
        /// The player's final X, 64 pixels left of the NPC's placed X; it is computed once, so
        /// later NPC moves don't change it.
        /// </summary>
        private float endX;


        public CS_FactoryReveal(CustomFactoryNPC oshiro)
            : base(true, false) {
            this.oshiro = oshiro;
            endX = oshiro.Position.X - 64;
        }

        public override void Added(Scene scene) {
            base.Added(scene);
            level = SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level) {
            Add(new Coroutine(Cutscene(), true));
        }

        private IEnumerator Cutscene() {
            while (player == null)
            {
                player = Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.DummyAutoAnimate = true;

            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            // The run and the 2-second camera pan start together; the zoom below starts half a
            // second in.
            Add(new Coroutine(player.DummyRunTo(oshiro.Position.X - 200)));
            // Example: for an NPC at (600, 200) the camera target is (392, 88).
            Add(new Coroutine(CameraTo(oshiro.Position + new Vector2(0, 0) + new Vector2(-208, -112), 2)));

            yield return 0.5f;

            // Zooms to 1.5x around screen point (160, 92), near the middle of the 320 by 180 view,
            // over 1.5 seconds.
            yield return level.ZoomTo(new Vector2(160, 92), 1.5f, 1.5f);

            yield return 0.5f;
            yield return Textbox.Say("SiTM_oshiro_intro_1");

            // Uses the NPC's X at this moment; this equals endX only while the NPC is still at its
            // placed spot.
            yield return player.DummyRunTo(oshiro.Position.X - 64);

            yield return 0.5f;

            yield return Textbox.Say("SiTM_oshiro_intro_2", turnAround, floatDown, floatAway, rushBack);

            // fixCamera runs beside ZoomBack and turns camera following back on 0.3 seconds into
            // the 0.5-second zoom-out.
            Add(new Coroutine(fixCamera()));
            yield return level.ZoomBack(0.5f);

            EndCutscene(level);
        }

        private IEnumerator turnAround() {
            yield return 0.1f;

            oshiro.Sprite.Scale.X = -1;

            yield return 0.5f;
        }

        private IEnumerator fixCamera() {
            yield return 0.3f;

            player.ForceCameraUpdate = true;
        }

        private IEnumerator floatDown() {
            Audio.Play("event:/char/oshiro/move_04_pace_left");
            // The target comes from the player's position at trigger time, so the NPC lands 32
            // pixels to the player's right.
            yield return oshiro.MoveTo(player.Position + new Vector2(32, 0));

            yield return 0.5f;

            Audio.SetMusic("event:/music/lvl3/oshiro_theme");
        }

        private IEnumerator floatAway() {
            Audio.Play("event:/char/oshiro/move_04_pace_right");

            yield return oshiro.MoveTo(player.Position + new Vector2(64, -24));

            yield return 0.5f;
        }

        private IEnumerator rushBack() {

            Audio.Play("event:/char/oshiro/move_04_pace_right");

            Add(new Coroutine());

            oshiro.Sprite.Scale.X = -1;

            SoundEmitter.Play("event:/char/badeline/temple_move_first", oshiro);

            oshiro.RushToPos(player.Position + new Vector2(32, 0), 0.3f);

            // The zoom to 2x around (160, 104) over 0.3 seconds runs while the rush is underway.
            yield return level.ZoomAcross(new Vector2(160, 104), 2, 0.3f);

            yield return 0.5f;
        }

        public override void OnEnd(Level level) {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0;

                while (player.CollideCheck<Solid>())
                {
                    player.Y--;
                }

                player.DummyAutoAnimate = true;
                player.DummyGravity = true;
                player.ForceCameraUpdate = false;

                // Matches the run's end so that a skip places the player the same way.
                player.Position.X = endX;

                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }
            }

            Audio.Play("event:/char/oshiro/move_04_pace_right");
            // Sits outside the null check, so the NPC is always sent off.
            oshiro.oshiroFucksOff();

            level.ResetZoom();

            // Stops the theme started in floatDown, including after a skip that came before it
            // started.
            Audio.SetMusic("event:/none");
        }
    }
}

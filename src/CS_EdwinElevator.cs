/*
 * Plays the scene where the player walks to a spot beside an NPC and watches a connected move
 * block break, after which the room is lit, the music changes and a session flag is set. The
 * coroutine waits for a player and the first tracked ConnectedMoveBlock, sets a first flag, takes
 * control, waits for landing, switches music and walks the player to the spot. When the block
 * enters Breaking it flashes the screen, sets the lighting and music and sets a second flag. OnEnd
 * repeats the lighting, flag and music settings unconditionally, so a skip leaves the session in
 * the same state.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinElevator : CutsceneEntity
    {
        private Level level;
        private Player player;
        private CustomFactoryNPC edwin;
        private Vector2 endPos;
        private ConnectedMoveBlock cmb;

        public CS_EdwinElevator(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
            // Taken from the NPC's position at construction: 32 pixels to its left, the same X the
            // player walks to in the scene, so OnEnd's placement matches the unskipped result.
            this.endPos = edwin.Position - new Vector2(32, 0);
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = base.SceneAs<Level>();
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
            while (cmb == null)
            {
                // Same as in the intro: waits until a ConnectedMoveBlock is tracked.
                cmb = (ConnectedMoveBlock)level.Tracker.GetEntities<ConnectedMoveBlock>().FirstOrDefault();
                yield return null;
            }

            // Set before the player is taken over, so it is set on any run that gets past the two
            // waits, even one skipped later.
            level.Session.SetFlag("hm_end_gear");

            //init player state
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;

            //wait until player has landed
            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            //choose music
            level.Session.Audio.Music.Event = "event:/BZFR/SFX/variationsFinal";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();

            //move to endpos
            yield return player.DummyWalkToExact((int)endPos.X, false, 1f, false);
            player.DummyAutoAnimate = false;
            player.Sprite.Play("lookUp", false, false);

            //wait until block breaks
            while (!(cmb.State == ConnectedMoveBlock.MovementState.Breaking))
            {
                yield return null;
            }

            //loud boom, lights
            yield return 0.1f;

            player.Sprite.Play("idle", false, false);

            level.Flash(Color.White);

            Audio.Play("event:/BZFR/SFX/spotlightOn");
            Audio.Play("event:/BZFR/SFX/spotlightOn");

            level.Lighting.Alpha = 0.12f;
            // Stores the offset from the level's base alpha in the session, so the 0.12 lighting
            // is kept for the session rather than only set on the renderer; with a base of 0.5 the
            // stored add is -0.38.
            level.Session.LightingAlphaAdd = 0.12f - level.BaseLightingAlpha;

            level.Session.Audio.Music.Event = "event:/BZFR/OST/VariationsOnATheme_final";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();
            level.Session.SetFlag("hm_end_elevator");

            yield return 0.5f;

            EndCutscene(level);
        }

        public override void OnEnd(Level level)
        {
            //reset palyer state
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;

                while (player.CollideCheck<Solid>())
                {
                    player.Y -= 1;
                }

                player.ForceCameraUpdate = false;
                player.DummyAutoAnimate = false;
                // The player is always placed at endPos, then lowered one pixel at a time until
                // standing on ground.
                player.Position = endPos;
                while (!player.OnGround())
                {
                    player.Y++;
                }

                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;

                    // The spotlight sound is played here only on a skip, since the unskipped path
                    // already played it when the block broke.
                    Audio.Play("event:/BZFR/SFX/spotlightOn");
                    Audio.Play("event:/BZFR/SFX/spotlightOn");
                }
            }



            // Repeated on both paths so a skip before the block breaks still ends with this
            // lighting, flag and music.
            level.Lighting.Alpha = 0.12f;
            level.Session.LightingAlphaAdd = 0.12f - level.BaseLightingAlpha;

            level.Session.SetFlag("hm_end_elevator");

            level.Session.Audio.Music.Event = "event:/BZFR/OST/VariationsOnATheme_final";
            level.Session.Audio.Music.Param("fade", 1f);
            level.Session.Audio.Apply();
        }
    }
}

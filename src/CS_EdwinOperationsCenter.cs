/*
 * Has the player walk up beside an NPC, face it and hear a dialog whose one event hands over a key
 * that follows the player. The key is created with a fixed EntityID and recorded in the session
 * both as a held key and as one not to load. OnEnd restores player control and, if no unused key
 * with that ID follows the player, gives one silently, so a skip before the event still ends with
 * the key.
 */
using System.Collections;
using System.Collections.Generic;
using Celeste;
using Monocle;
using Microsoft.Xna.Framework;
using Celeste.Mod.AbandonedFactoryHelper;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_EdwinOperationsCenter : CutsceneEntity
    {
        private Level level;
        private Player player;

        private CustomFactoryNPC edwin;

        public CS_EdwinOperationsCenter(CustomFactoryNPC edwin) : base(true, false)
        {
            this.edwin = edwin;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            this.level = base.SceneAs<Level>();
            this.player = scene.Tracker.GetEntity<Player>();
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

            //wait until player has landed
            while (!player.OnGround() || player.Speed.Y < 0)
            {
                yield return null;
            }

            // The zoom runs in parallel with the walk; ZoomBack after the dialog undoes it, and
            // OnEnd resets zoom for a skip.
            Add(new Coroutine(level.ZoomTo(new Vector2(160, 116), 1.5f, 0.5f)));

            //point to player
            yield return player.DummyWalkToExact((int)edwin.Position.X - 24, false, 1f, false);
            player.Facing = Facings.Right;

            yield return Textbox.Say("SiTM_edwin_operations_center", giveKey);
            yield return level.ZoomBack(1f);
            EndCutscene(level);
        }

        /// <summary>
        /// Dialog event: half a second in, the key is given with its particles, sound and rumble.
        /// </summary>
        private IEnumerator giveKey()
        {
            yield return 0.5f;
            givePlayerKey(player);
            yield return 1f;
        }

        private void givePlayerKey(Player player, bool mute = false)
        {
            // Every call builds the same ID, so playerHasKey can recognise the key by its level
            // string.
            EntityID entityID = new EntityID("edwin_operations_center_custscene", 999999999);
            // Constructed with the player, so it is among the player's followers, which
            // playerHasKey checks.
            Key key = new Key(player, entityID);
            Scene.Add(key);
            // mute drops the particles, sound and rumble; OnEnd uses it when handing over the key
            // after a skip.
            if (!mute)
            {
                SceneAs<Level>().Particles.Emit(Key.P_Collect, 10, key.Position, Vector2.One * 3f);
                Audio.Play("event:/game/general/key_get", key.Position);
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);

            }
            
            Session session = SceneAs<Level>().Session;
            // Adding the ID to Keys records it in the session as a held key, and DoNotLoad marks
            // the ID as one not to load.
            session.DoNotLoad.Add(entityID);
            session.Keys.Add(entityID);
            session.UpdateLevelStartDashes();
        }

        /// <summary>
        /// Only this cutscene's key counts; keys already being used in a door do not count as held.
        /// </summary>
        private bool playerHasKey(Player player)
        {
            foreach (Follower follower in player.Leader.Followers)
            {
                if (follower.Entity is Key && (follower.Entity as Key).ID.Level == "edwin_operations_center_custscene" && !(follower.Entity as Key).StartedUsing)
                {
                    return true;
                }
            }
            return false;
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
                if (WasSkipped)
                {
                    level.Camera.Position = player.CameraTarget;
                }
                level.ResetZoom();

                // Checks the followers rather than whether the dialog event ran, so an unskipped
                // run that already gave the key does not get a second one.
                if (!playerHasKey(player))
                {
                    givePlayerKey(player,true);
                }
            }
        }
    }
}

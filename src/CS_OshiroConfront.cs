/*
 * Runs a scene in which the player walks up to Oshiro, he searches for a key and the player ends
 * holding it. Cutscene takes over the player, starts the zoom and the walk together, then passes
 * lookForKey and giveKey to Textbox.Say as dialog triggers. givePlayerKey builds a Key follower
 * under a fixed EntityID and records it in the session. OnEnd checks through playerHasKey whether
 * that key is already held and gives a silent one if not, so the player has it after a skip too.
 */
using System;
using System.Collections;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.Entities;
using Monocle;

using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    public class CS_OshiroConfront : CutsceneEntity
    {

        private Level level;
        private Player player;
        private CustomFactoryNPC oshiro;

        public CS_OshiroConfront(CustomFactoryNPC oshiro):base(true, false)
        {
            this.oshiro = oshiro;
        }

        public override void Added(Scene scene)
        {
            base.Added(scene);
            level = base.SceneAs<Level>();
            player = scene.Tracker.GetEntity<Player>();
        }

        public override void OnBegin(Level level)
        {
            Add(new Coroutine(Cutscene(), true));
        }
        private IEnumerator Cutscene()
        {
            while (player == null)
            {
                player = base.Scene.Tracker.GetEntity<Player>();
                yield return null;
            }

            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;
            player.DummyAutoAnimate = true;
            while (!player.OnGround(1) || player.Speed.Y < 0f)
            {
                yield return null;
            }
            
            // Zoom and walk are both started as separate coroutines and not awaited, so they run
            // together during the 2 s wait that follows.
            Add(new Coroutine(level.ZoomTo(new Vector2(120f, 120f), 1.5f, 0.5f), true));
            Add(new Coroutine(player.DummyWalkToExact((int)oshiro.Position.X + 48, false,1f, false), true));
            oshiro.Sprite.Play("surprised");
            yield return 2f;
            this.oshiro.Sprite.Scale.X = 1;
            yield return 1f;
            
            yield return Textbox.Say(
                "SiTM_oshiro_confront",
                new Func<IEnumerator>[] {
                    () => lookForKey(), () => giveKey()
                }
            );

            yield return level.ZoomBack(1f); 
            this.EndCutscene(level, true);
            yield break;
        }
        #region cutscene segments

        private IEnumerator lookForKey()
        {
            Vector2 startPos = this.oshiro.Position;
            // new Vector2(16f) sets both components, so Oshiro moves 16 pixels left and 16 up,
            // then back to where he started.
            yield return this.oshiro.MoveTo(startPos - new Vector2(16f), false);
            
            yield return 2.5f;

            yield return this.oshiro.MoveTo(startPos, false);
            yield return 0.5f;
            
            yield break;
        }

        private IEnumerator giveKey()
        {
            yield return 0.5f;
            givePlayerKey(this.player);
            yield return 1f;
            yield break;
        }

        private void givePlayerKey(Player player, bool mute = false)
        {
            // playerHasKey finds this key through the level string of the ID, so both must use the
            // same string.
            EntityID key_id = new EntityID("oshiro_key_cutscene", 999999998);
            Key key = new Key(player, key_id);
            base.Scene.Add(key);
            if (!mute)
            {
                base.SceneAs<Level>().Particles.Emit(Key.P_Collect, 10, key.Position, Vector2.One * 3f);
                Audio.Play("event:/game/general/key_get", key.Position);
                Input.Rumble(RumbleStrength.Medium, RumbleLength.Medium);
            }
            

            Session session = base.SceneAs<Level>().Session;
            // The key ID goes into Session.Keys and DoNotLoad so the session counts it as a
            // carried key rather than one to be spawned in the level.
            session.DoNotLoad.Add(key_id);
            session.Keys.Add(key_id);
            session.UpdateLevelStartDashes();
        }

        private bool playerHasKey(Player player)
        {
            foreach (Follower f in player.Leader.Followers)
            {
                // Only this cutscene's key counts; keys already being used on a door are not counted
                // as held.
                if (f.Entity is Key && (f.Entity as Key).ID.Level == "oshiro_key_cutscene" && !(f.Entity as Key).StartedUsing)
                {
                    return true;
                }
            }
            return false;
        }
        #endregion cutscene segments
    
        public override void OnEnd(Level level)
        {
            if (player != null)
            {
                player.StateMachine.State = Player.StNormal;
                player.Speed.Y = 0f;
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
            if (this.oshiro != null)
            {
                oshiro.Sprite.Play("idle", false, false);
                this.oshiro.Sprite.Scale.X = 1;
            }
            // A skip before giveKey ran leaves no matching follower, so a key is given here with
            // mute set; when giveKey already ran, no second key is added.
            if (playerHasKey(this.player) == false)
            {
                givePlayerKey(this.player, mute: true);
            }
        }

    }
}

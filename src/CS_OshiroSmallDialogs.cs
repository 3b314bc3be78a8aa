/*
 * Plays one of four short Oshiro dialogs, picked by the cutscene number passed in: 22, 24, 26 or
 * 27. The constructor saves Oshiro's position and depth before anything moves, and every player
 * walk target and skip position is measured from that saved position. Cutscene and OnEnd both
 * switch on the same number: the first runs the matching CutsceneNN coroutine, the second calls
 * the matching EndSceneNN, which snaps the player on a skip and sends Oshiro off with
 * oshiroMovesSomewhere. Any other number plays no segment and changes nothing in the end step.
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
    public class CS_OshiroSmallDialogs : CutsceneEntity
    {
        private Level level;
        private Player player;
        private CustomFactoryNPC oshiro;
        private int cutscene;

        private int origDepth;
        private Vector2 oshiroOriginalPos;

        public CS_OshiroSmallDialogs(CustomFactoryNPC oshiro, int cutscene) : base(true, false)
        {
            this.oshiro = oshiro;
            this.cutscene = cutscene;
            // Saved here because Oshiro's Position changes during the scene, while the walk
            // targets must stay fixed.
            this.oshiroOriginalPos = oshiro.Position;
            this.origDepth = oshiro.Depth;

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

            // Music progress is raised for the dialog and set back to 0 in OnEnd.
            this.level.Session.Audio.Music.SetProgress(1);
            this.level.Session.Audio.Apply(false);

            switch (cutscene)
            {
                case 22:
                    yield return Cutscene22();
                    break;
                case 24:
                    yield return Cutscene24();
                    break;
                case 26:
                    yield return Cutscene26();
                    break;
                case 27:
                    yield return Cutscene27();
                    break;
            }

            this.EndCutscene(level, true);
            yield break;
        }
        private IEnumerator Cutscene22()
        {
            // The player's walk runs as a separate coroutine while Oshiro's move is awaited; with
            // Oshiro starting at X = 200, the player heads to 264 while Oshiro stops at 296.
            Add(new Coroutine(player.DummyWalkToExact((int)oshiroOriginalPos.X + 64, false, 1f, false), true));
            yield return oshiro.MoveTo(this.oshiro.Position + Vector2.UnitX * 96f, false, -1, false);
            yield return Textbox.Say(
                "SiTM_oshiro_mini_dialog_1",
                new Func<IEnumerator>[] {
                    () => turnAround()
                }
            );
            yield return 0.5f;
            yield break;
        }
        private void EndScene22(bool wasSkipped)
        {
            if (wasSkipped)
            {
                // Matches the target of the walk in Cutscene22, so a skip leaves the player where
                // the finished walk would.
                this.player.Position.X = oshiroOriginalPos.X + 64;
            }
            // Oshiro's current Position is used here, so the target is offset from wherever he
            // stopped, not from his starting spot.
            this.oshiro.oshiroMovesSomewhere(this.oshiro.Position + new Vector2(100f, 180f), 1, removeSelf: true);
        }

        private IEnumerator Cutscene24()
        {
            Add(new Coroutine(player.DummyWalkToExact((int)oshiroOriginalPos.X + 64, false, 1f, false), true));
            yield return oshiro.MoveTo(this.oshiro.Position + Vector2.UnitX * 96f, false, -1, false);
            yield return Textbox.Say(
                "SiTM_oshiro_mini_dialog_2",
                new Func<IEnumerator>[] {
                () => turnAround()
                }
            );
            yield return 0.5f;
            yield break;
        }
        private void EndScene24(bool wasSkipped)
        {
            if (wasSkipped)
            {
                this.player.Position.X = oshiroOriginalPos.X + 64;
            }
            this.oshiro.oshiroMovesSomewhere(this.oshiro.Position + new Vector2(300f, -300f), 1, removeSelf: true);
        }

        private IEnumerator Cutscene26()
        {
            Add(new Coroutine(player.DummyWalkToExact((int)oshiroOriginalPos.X + 24, false, 1f, false), true));
            yield return oshiro.MoveTo(this.oshiro.Position + Vector2.UnitX * 48f, false, -1, false);
            yield return Textbox.Say(
                "SiTM_oshiro_mini_dialog_3",
                new Func<IEnumerator>[] {
                () => turnAround()
                }
            );
            yield return 0.5f;
            yield break;
        }
        private void EndScene26(bool wasSkipped)
        {
            if (wasSkipped)
            {
                this.player.Position.X = oshiroOriginalPos.X + 24;
            }
            this.oshiro.oshiroMovesSomewhere(this.oshiro.Position + new Vector2(400f, -300f), 1, removeSelf: true);
            
        }

        private IEnumerator Cutscene27()
        {
            // Unlike the other three, the player stops 48 pixels to the left of Oshiro's saved
            // position and Oshiro stays in place.
            Add(new Coroutine(player.DummyWalkToExact((int)oshiroOriginalPos.X - 48, false, 1f, false), true));
            yield return oshiro.MoveTo(this.oshiro.Position + Vector2.Zero, false, -1, false);
            yield return Textbox.Say(
                "SiTM_oshiro_mini_dialog_4",
                new Func<IEnumerator>[] {
                   () => OshiroCollapse(),
                   () => OshiroGetUp(),
                   () => OshiroHesitates()
                }
            );
            yield break;
        }
        private IEnumerator OshiroCollapse()
        {
            yield return 1f;
            oshiro.Sprite.Play("fall");
            //audio
            Audio.Play("event:/char/oshiro/chat_collapse", oshiro.Position);
            yield return 1f;
            // The player walks at half speed to 10 pixels left of where Oshiro fell.
            yield return player.DummyWalkToExact((int)this.oshiro.Position.X - 10, false, 0.5f, false);
            yield return 1f;
            // The depth saved at construction is restored in OshiroGetUp, or in EndScene27 on a skip.
            // Depth 100 draws Oshiro behind the player during the hug.
            oshiro.Depth = 100;
            // Auto-animation is turned off so the hug animation is not replaced by walk or idle
            // frames; OshiroGetUp turns it back on.
            player.DummyAutoAnimate = false;
            player.Sprite.Play("hug");
            yield return 0.5f;
        }
        private IEnumerator OshiroGetUp()
        {
            player.Sprite.Play("idle");
            player.DummyAutoAnimate = true;
            yield return 0.5f;
            oshiro.Sprite.Play("recover");
            //audio
            Audio.Play("event:/char/oshiro/chat_get_up", oshiro.Position);
            yield return 1.5f;
            // The second argument is walkBackwards, so the player steps back to 24 pixels left of
            // Oshiro's saved position while still facing him.
            yield return player.DummyWalkToExact((int)oshiroOriginalPos.X - 24, true, 0.5f);        
            oshiro.Depth = origDepth;
            yield return 0.5f;
        }
        private IEnumerator OshiroHesitates()
        {
            yield return 1.5f;
            // Three zero-distance moves that alternate the third argument between 1 and -1, with
            // pauses between them.
            yield return this.oshiro.MoveTo(this.oshiro.Position,false, 1);
            yield return 1.0f;
            yield return this.oshiro.MoveTo(this.oshiro.Position,false, -1);
            yield return 1.8f;
            yield return this.oshiro.MoveTo(this.oshiro.Position,false, 1);
            yield return 1.5f;
        }

        private void EndScene27(bool wasSkipped)
        {
            if (wasSkipped)
            {
                // Matches where OshiroGetUp leaves the player, so a skip and a full run end at the
                // same X.
                this.player.Position.X = oshiroOriginalPos.X - 24;
            }
            // A skip during the hug would otherwise leave Oshiro at depth 100.
            this.oshiro.Depth = origDepth;
            this.oshiro.oshiroMovesSomewhere(this.oshiro.Position + new Vector2(400f, -240f), 1, removeSelf: true);

        }

        #region generics 
        private IEnumerator turnAround()
        {
            // A 4-pixel step with null as the third argument, followed by a half-second pause.
            yield return this.oshiro.MoveTo(this.oshiro.Position + Vector2.UnitX * 4f, false, null);
            yield return 0.5f;
            yield break;
        }
        #endregion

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
                this.level.Session.Audio.Music.SetProgress(0);
                this.level.Session.Audio.Apply(false);
                // Runs only when the player was found, so the EndScene methods can use player
                // without a check.
                switch (cutscene)
                {
                    case 22:
                        this.EndScene22(WasSkipped);
                        break;
                    case 24:
                        this.EndScene24(WasSkipped);
                        break;
                    case 26:
                        this.EndScene26(WasSkipped);
                        break;
                    case 27:
                        this.EndScene27(WasSkipped);
                        break;
                }
            }
        }
    }
}

/*
 * One-shot trigger that fades the screen to white over four seconds and teleports the player to
 * the room named in its room setting. It then fades back in over three seconds while the player
 * stays frozen.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/FadeIntoWhiteThenTeleport")]
    public class FadeIntoWhiteThenTeleport : Trigger
    {
        private string room;
        private bool triggered;

        public FadeIntoWhiteThenTeleport(EntityData data, Vector2 offset, EntityID id) : base(data, offset)
        {
            room = data.Attr("room", "");
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);

            if (triggered)
            {
                return;
            }

            triggered = true;

            Level level = SceneAs<Level>();

            // The player is frozen in the dummy state until the fade-in ends.
            player.StateMachine.State = Player.StDummy;
            player.ForceCameraUpdate = true;

            // WipeColor is a static shared by all wipes, so the old value is kept and restored
            // only after the fade-in, leaving both wipes white.
            Color previousWipeColor = ScreenWipe.WipeColor;
            ScreenWipe.WipeColor = Color.White;

            new FadeWipe(level, false, () =>
            {
                AbandonedFactoryHelperModule.TeleportLevel(room, level, player, true, false);
                level.OnEndOfFrame += () =>
                {
                    new FadeWipe(level, true, () =>
                    {
                        ScreenWipe.WipeColor = previousWipeColor;
                        player.StateMachine.State = Player.StNormal;
                    })
                    {
                        Duration = 3f,
                    };
                };
            })
            {
                Duration = 4f,
            };
        }
    }
}

/*
 * Sets the player's lift-speed grace time to the trigger's "amount" while the player is inside it,
 * and sets it to 0.16 when the player leaves.
 */
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/ActorLiftSpeedGraceTimeTrigger")]
public class ActorLiftSpeedGraceTimeTrigger : Trigger {
    private readonly float amount;

    public ActorLiftSpeedGraceTimeTrigger(EntityData data, Vector2 offset, EntityID id) : base(data, offset) {
        amount = data.Float("amount");
    }

    public override void OnEnter(Player player) {
        base.OnEnter(player);
        player.LiftSpeedGraceTime    = amount;
    }

    public override void OnLeave(Player player) {
        base.OnLeave(player);
        // Leaving always writes the fixed 0.16, not whatever value the player had before entering.
        player.LiftSpeedGraceTime = 0.16f;
    }
}

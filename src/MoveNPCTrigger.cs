/*
 * One-shot trigger that, on the player's first entry, starts the move-to-targets routine of every
 * CustomFactoryNPC in the level, passing its triggerCutscene setting to each.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.AbandonedFactoryHelper.Entities;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/MoveNPCTrigger")]
    public class MoveNPCTrigger : Trigger
    {
        private bool triggerCutscene;
        private bool entered = false;

        public MoveNPCTrigger(EntityData data, Vector2 offset)
            : base(data, offset)
        {
            triggerCutscene = data.Bool("triggerCutscene", false);
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            if (entered) return;
            entered = true;

            Level level = SceneAs<Level>();
            var npcs = level.Tracker.GetEntities<CustomFactoryNPC>();

            // The coroutines are components of this trigger, so they advance on this trigger's
            // updates, and all NPCs start on the same frame.
            foreach (CustomFactoryNPC npc in npcs)
            {
                // Use Add(Coroutine) to let the entity manage its own coroutine lifecycle
                Add(new Coroutine(npc.MoveToTargets(triggerCutscene)));
            }
        }
    }
}

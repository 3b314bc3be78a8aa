/*
 * Map trigger that runs one VisualEventController effect at its first node when the player first
 * enters. Platform and scaffold objects are placed during Awake, so they sit in the level
 * beforehand and only fall on entry. Gear and debris bursts are created on entry itself.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.AbandonedFactoryHelper.Controller;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities
{
    [CustomEntity("SolvovanHelper/VisualEventTrigger")]
    public class VisualEventTrigger : Trigger
    {
        private enum EventType
        {
            Gear,
            Debris,
            Scaffold,
            Platform
        }

        private enum ScaffoldFallDirection
        {
            Left,
            Right
        }

        private EventType eventType;
        private ScaffoldFallDirection fallDirection;
        private bool isForeground;
        private Vector2 targetPosition;
        private Level level;
        private VisualEventController controller;
        private bool entered = false;

        public VisualEventTrigger(EntityData data, Vector2 offset)
            : base(data, offset)
        {
            // The integer follows the enum order: 0 Gear, 1 Debris, 2 Scaffold, 3 Platform; a
            // scaffold direction of 0 means Left.
            eventType = (EventType)data.Int("eventType", 0);
            fallDirection = (ScaffoldFallDirection)data.Int("scaffoldFallDirection", 0);
            isForeground = data.Bool("foreground", false);
            // The effect happens at the first node rather than at the trigger, so the map data
            // must give at least one node.
            targetPosition = data.Nodes[0] + offset;
        }

        public override void Awake(Scene scene)
        {
            base.Awake(scene);
            level = SceneAs<Level>();
            // One controller per trigger, so each trigger's Trigger call reaches the platform or
            // scaffold that the same trigger created.
            controller = new VisualEventController(level, isForeground);

            // Initialize requested events at awake
            switch (eventType)
            {
                case EventType.Scaffold:
                    controller.CreateFallingScaffoldEvent(targetPosition);
                    break;
                case EventType.Platform:
                    controller.CreateFallingPlatformEvent(targetPosition);
                    break;
            }
        }

        public override void OnEnter(Player player)
        {
            base.OnEnter(player);
            if (entered) return;
            // Set before dispatch, so the effect runs once even if the player leaves and
            // re-enters.
            entered = true;

            switch (eventType)
            {
                case EventType.Gear:
                    controller.TriggerGearEvent(targetPosition);
                    break;
                case EventType.Debris:
                    controller.TriggerDebrisEvent(targetPosition);
                    break;
                case EventType.Scaffold:
                    controller.TriggerFallingScaffold(fallDirection == ScaffoldFallDirection.Right);
                    break;
                case EventType.Platform:
                    controller.TriggerFallingPlatform();
                    break;
            }
        }
    }
}

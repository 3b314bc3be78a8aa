/*
 * Two triggers that tune movement while the player is inside them. ExtendInputBufferTrigger sets
 * the jump buffer, and optionally the dash buffer, to its amount on entry and writes 0.08 seconds
 * back on exit or scene end. LiftSpeedExtendTrigger saves the player's lift speed grace time on
 * entry, replaces it, and restores the saved value on exit unless persistent.
 */
using Celeste;
using Celeste.Mod;
using Celeste.Mod.AbandonedFactoryHelper;
using Celeste.Mod.Entities;
using Mono.Cecil.Cil;
using Microsoft.Xna.Framework;
using Monocle;
using FMOD.Studio;

namespace Celeste.Mod.AbandonedFactoryHelper.Triggers {
    [CustomEntity("SolvovanHelper/ExtendInputBufferTrigger")]
    public class ExtendInputBufferTrigger : Trigger {
        private float amount;
        private bool dash;

        public ExtendInputBufferTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            // Amount defaults to 0 when the map data lacks it.
            amount = data.Float("amount", 0f);
            dash = data.Bool("dash", false);
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            Input.Jump.BufferTime = amount;
            if (dash) Input.Dash.BufferTime = amount;
        }

        public override void OnLeave(Player player) {
            base.OnLeave(player);
            // Writes a fixed 0.08 back rather than the value seen on entry.
            Input.Jump.BufferTime = 0.08f;
            if (dash) Input.Dash.BufferTime = 0.08f;
        }

        public override void SceneEnd(Scene scene) {
            base.SceneEnd(scene);
            // The input buttons are static, so scene end also resets them; otherwise a buffer set
            // here would carry into the next scene.
            Input.Jump.BufferTime = 0.08f;
            if (dash) Input.Dash.BufferTime = 0.08f;
        }
    }
}

namespace Celeste.Mod.AbandonedFactoryHelper.Triggers {
    [CustomEntity("SolvovanHelper/LiftSpeedExtendTrigger")]
    public class LiftSpeedExtendTrigger : Trigger {
        private float amount;
        private bool persistent;

        /// <summary>
        /// Holds the grace time seen on entry; 0.16 is used only if a leave comes before any entry.
        /// </summary>
        private float prevAmount = 0.16f;

        public LiftSpeedExtendTrigger(EntityData data, Vector2 offset) : base(data, offset) {
            amount = data.Float("amount", 0f);
            persistent = data.Bool("persistent", false);
        }

        public override void OnEnter(Player player) {
            base.OnEnter(player);
            prevAmount = player.LiftSpeedGraceTime;
            player.LiftSpeedGraceTime = amount;
        }

        public override void OnLeave(Player player) {
            // With persistent set, the new grace time stays after leaving.
            if (persistent) return;
            base.OnLeave(player);
            player.LiftSpeedGraceTime = prevAmount;
        }
    }
}

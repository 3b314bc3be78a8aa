/*
 * When a DreamBounceManager is in the scene, each dream-dash update looks for solids overlapping
 * the player that expose a public Switch method taking a Vector2. It calls that method with the
 * direction from the solid to the player. A per-solid cooldown, counted down in Update, stops the
 * same solid from being switched again within 0.1 s.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.Entities;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/DreamBounceManager")]
[Tracked(true)]
public class DreamBounceManager : Entity
{
    /// <summary>
    /// Seconds left before each solid can be switched again. Entries are never removed, only
    /// counted down.
    /// </summary>
    Dictionary<Solid, float> cooldownSolidList = new Dictionary<Solid, float>();
    
    float cooldownTime = 0.1f;

    public override void Update()
    {
        base.Update();
        
        // Iterating a copy of the keys lets values be written during the loop.
        List<Solid> keys = new List<Solid>(cooldownSolidList.Keys);
        foreach (var s in keys)
        {
            // Countdown stops once at or below zero, so a value can end slightly negative.
            if (cooldownSolidList[s] > 0)
            {
                cooldownSolidList[s] -= Engine.DeltaTime;
            }
        }
    }
    
    public static void Load()
    {
        On.Celeste.Player.DreamDashUpdate += ActivateSwitchBlock;
    }

    public static void Unload()
    {
        On.Celeste.Player.DreamDashUpdate -= ActivateSwitchBlock;
    }

    private static int ActivateSwitchBlock(On.Celeste.Player.orig_DreamDashUpdate orig, Player self)
    {
        // With no manager tracked, the dream dash runs unchanged.
        var manager = self.Scene.Tracker.GetEntity<DreamBounceManager>();

        if (manager != null)
        {
            manager.HitSwitchBlockIfCollide(self);
        }
        
        return orig(self);
    }

    private void HitSwitchBlockIfCollide(Player player)
    {
        List<Entity> entitiesColliding = player.CollideAll<Solid>(player.Position);

        foreach (var entity in entitiesColliding)
        {
            if (entity != null)
            {
                // Found by reflection, so any overlapping solid type with a matching public
                // Switch(Vector2) qualifies; other solids are skipped.
                MethodInfo method = entity.GetType().GetMethod("Switch", new[] { typeof(Vector2) });
                
                if (method != null)
                {
                    if (cooldownSolidList.ContainsKey((Solid) entity) && cooldownSolidList[(Solid) entity] > 0)
                    {
                        continue;
                    }
                    
                    // Passes the unit vector from the solid's position to the player's.
                    // SafeNormalize yields zero when the two coincide.
                    method.Invoke(entity, new object[] { (player.Position - entity.Position).SafeNormalize() });
                    cooldownSolidList[(Solid) entity] = cooldownTime;
                }
            }
        }
    }
}

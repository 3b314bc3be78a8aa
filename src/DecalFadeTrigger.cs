/*
 * Fades named decals according to the player's horizontal position inside the trigger. As the
 * player moves left to right, fade-out decals go from opaque to transparent and fade-in decals do
 * the reverse. Awake collects the matching decals once by name, and OnStay recolors them every
 * frame the player stays inside.
 */
using System.Collections.Generic;
using Celeste.Mod.Entities;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.AbandonedFactoryHelper.Entities;

[CustomEntity("SolvovanHelper/DecalFadeTrigger")]
public class DecalFadeTrigger : Trigger {
    private List<string> fadeOutDecalNames, fadeInDecalNames;
    private List<Decal> fadeOutDecals, fadeInDecals;
    public DecalFadeTrigger(EntityData data, Vector2 offset) : base(data, offset) {
        // Names are split on commas without trimming, so spaces around commas become part of a
        // name.
        fadeOutDecalNames = [.. data.Attr("fadeOutDecalNames", "").Split(',')];
        fadeInDecalNames  = [.. data.Attr("fadeInDecalNames" , "").Split(',')];
        fadeOutDecals     = [];
        fadeInDecals      = [];
    }

    public override void Awake(Scene scene) {
        base.Awake(scene);
        List<Decal> decals = scene.Entities.FindAll<Decal>();
        foreach (Decal decal in decals) {
            // A decal named in both lists is treated only as fade-in.
            if (fadeInDecalNames.Contains(decal.Name)) {
                fadeInDecals.Add(decal);
            } else if (fadeOutDecalNames.Contains(decal.Name)) {
                fadeOutDecals.Add(decal);
            }
        }
    }

    public override void OnStay(Player player) {
        base.OnStay(player);
        foreach (Decal decal in fadeOutDecals) {
            // GetPositionLerp gives 0 at the left edge and 1 at the right, and Color.White * 0f is
            // fully transparent, so at the midpoint the alpha is 0.5.
            decal.Color = Color.Lerp(Color.White, Color.White * 0f, GetPositionLerp(player, PositionModes.LeftToRight));
        }
        foreach (Decal decal in fadeInDecals) {
            decal.Color = Color.Lerp(Color.White * 0f, Color.White, GetPositionLerp(player, PositionModes.LeftToRight));
        }
    }
}

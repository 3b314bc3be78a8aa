/*
 * Spawns falling-object effects for one level layer. Gear and debris bursts are created and
 * dropped at once, while a single platform or scaffold is placed first and made to fall later.
 * Each instance is tied to one Level and to either the foreground or the background, which picks
 * every texture path it uses. A platform or scaffold must be created with its Create method before
 * the matching Trigger method does anything, because the triggers act only on the stored event and
 * do nothing while it is null.
 */
using System;
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod.AbandonedFactoryHelper.Controller.Components;

namespace Celeste.Mod.AbandonedFactoryHelper.Controller
{
    public class VisualEventController
    {
        private Level level;
        /// <summary>
        /// Chooses between the foreground and bg-prefixed texture sets, and is passed on to each
        /// spawned object.
        /// </summary>
        private bool isForeground;
        /// <summary>
        /// Set by the Create methods; a second Create call replaces the reference, leaving the
        /// earlier object in the level but out of reach of the Trigger methods.
        /// </summary>
        private FallingPlatformEvent fallingPlatformEvent;
        private FallingScaffoldEvent fallingScaffoldEvent;

        public VisualEventController(Level level, bool isForeground)
        {
            this.level = level;
            this.isForeground = isForeground;
        }

        // Gear and debris events
        public void TriggerGearEvent(Vector2 position)
        {
            // Monocle's integer Range excludes the upper bound, so a burst holds 5 to 9 gears.
            int numberOfGears = Calc.Random.Range(5, 10);

            for (int i = 0; i < numberOfGears; i++)
            {
                // Pieces spread up to 48 pixels either side of the target and start with a
                // sideways speed of up to 60 in either direction. Their vertical speed runs from
                // -20 to 40, where positive is downward.
                Vector2 horizontalOffset = new Vector2(Calc.Random.Range(-48f, 48f), 0);
                Vector2 finalPosition = position + horizontalOffset;

                Vector2 initialVelocity = new Vector2(
                    Calc.Random.Range(-60f, 60f),
                    Calc.Random.Range(-20f, 40f)
                );

                float angularVelocity = Calc.Random.Range(-6f, 6f);
                // Delay grows with the index and staggers the pieces: the fifth gear (i = 4) with
                // a draw of 0.1 waits 0.4 seconds, while the first always starts at once.
                float delay = i * Calc.Random.Range(0.03f, 0.2f);

                MTexture gearTexture = GetRandomGearTexture();

                level.Add(new FallingGear(finalPosition, gearTexture, initialVelocity, angularVelocity, delay, isForeground));
            }

            // Shake and rumble run once per burst, right when the pieces are added.
            level.Shake(0.3f);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
        }

        public void TriggerDebrisEvent(Vector2 position)
        {
            // Same pattern as the gear burst, with 7 to 11 pieces and textures from the debris
            // sets.
            int numberOfDebris = Calc.Random.Range(7, 12);

            for (int i = 0; i < numberOfDebris; i++)
            {
                Vector2 horizontalOffset = new Vector2(Calc.Random.Range(-48f, 48f), 0);
                Vector2 finalPosition = position + horizontalOffset;

                Vector2 initialVelocity = new Vector2(
                    Calc.Random.Range(-60f, 60f),
                    Calc.Random.Range(-20f, 40f)
                );

                float angularVelocity = Calc.Random.Range(-6f, 6f);
                float delay = i * Calc.Random.Range(0.03f, 0.2f);

                MTexture debrisTexture = GetRandomDebrisTexture();

                level.Add(new FallingDebris(finalPosition, debrisTexture, initialVelocity, angularVelocity, delay, isForeground));
            }

            level.Shake(0.3f);
            Input.Rumble(RumbleStrength.Light, RumbleLength.Medium);
        }

        // Falling platforms and scaffolds

        /// <summary>
        /// Initializes the falling platform event and places it in the scene.
        /// </summary>
        /// <param name="position">The position where the platform will be placed.</param>
        public void CreateFallingPlatformEvent(Vector2 position)
        {
            // The texture depends on the position, so the same placement always gets the same
            // platform art.
            fallingPlatformEvent = new FallingPlatformEvent(position, GetPlatformTexture(position), isForeground);
            level.Add(fallingPlatformEvent);
        }

        /// <summary>
        /// Activates the falling platform to trigger its fall.
        /// </summary>
        public void TriggerFallingPlatform()
        {
            // Null-conditional: without an earlier CreateFallingPlatformEvent this is a no-op.
            fallingPlatformEvent?.Activate();
        }

        /// <summary>
        /// Initializes the falling scaffold event and places it in the scene.
        /// </summary>
        /// <param name="position">The position where the scaffold will be placed.</param>
        public void CreateFallingScaffoldEvent(Vector2 position)
        {
            fallingScaffoldEvent = new FallingScaffoldEvent(position, GetScaffoldTexture(), isForeground);
            level.Add(fallingScaffoldEvent);
        }

        /// <summary>
        /// Activates the falling scaffold in the specified direction.
        /// </summary>
        /// <param name="fallRight">If true, the scaffold falls to the right; otherwise, it falls to the left.</param>
        public void TriggerFallingScaffold(bool fallRight)
        {
            // Also a no-op until CreateFallingScaffoldEvent has run; the direction is chosen at
            // fall time, not at creation.
            fallingScaffoldEvent?.Activate(fallRight);
        }

        // Helper Methods for Textures

        /// <summary>
        /// Gets a random gear texture, distinguishing between foreground and background.
        /// </summary>
        private MTexture GetRandomGearTexture()
        {
            string[] gearFore = new[]
            {
                "objects/collapseObjects/BZFR/factory/gears/gearBig",
                "objects/collapseObjects/BZFR/factory/gears/gearMedium",
                "objects/collapseObjects/BZFR/factory/gears/gearSmall"
            };

            string[] gearBack = new[]
            {
                "objects/collapseObjects/BZFR/factory/gears/bgGearBig",
                "objects/collapseObjects/BZFR/factory/gears/bgGearMedium",
                "objects/collapseObjects/BZFR/factory/gears/bgGearSmall"
            };

            // Both arrays list the sizes in the same order, and one entry is picked uniformly from
            // whichever set the layer uses.
            string textureChoice = Calc.Random.Choose(isForeground ? gearFore : gearBack);
            return GFX.Game[textureChoice];
        }

        /// <summary>
        /// Gets a random debris texture, distinguishing between foreground and background.
        /// </summary>
        private MTexture GetRandomDebrisTexture()
        {
            string[] debrisFore = new[]
            {
                "objects/collapseObjects/BZFR/factory/debris/debris_a",
                "objects/collapseObjects/BZFR/factory/debris/debris_b",
                "objects/collapseObjects/BZFR/factory/debris/debris_c",
                "objects/collapseObjects/BZFR/factory/debris/debris_d",
                "objects/collapseObjects/BZFR/factory/debris/debris_e",
                "objects/collapseObjects/BZFR/factory/debris/debris_f",
                "objects/collapseObjects/BZFR/factory/debris/debris_g"
            };

            string[] debrisBack = new[]
            {
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_a",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_b",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_c",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_d",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_e",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_f",
                "objects/collapseObjects/BZFR/factory/debris/bgDebris_g"
            };

            // Seven variants per layer, picked uniformly.
            string textureChoice = Calc.Random.Choose(isForeground ? debrisFore : debrisBack);
            return GFX.Game[textureChoice];
        }

        /// <summary>
        /// Gets the appropriate platform texture based on its position.
        /// </summary>
        private MTexture GetPlatformTexture(Vector2 position)
        {
            string[] platformFore = new[]
            {
                "objects/collapseObjects/BZFR/factory/platform/platform_a",
                "objects/collapseObjects/BZFR/factory/platform/platform_b"
            };

            string[] platformBack = new[]
            {
                "objects/collapseObjects/BZFR/factory/platform/bgPlatform_a",
                "objects/collapseObjects/BZFR/factory/platform/bgPlatform_b"
            };

            // Column index in 8-pixel tiles, taken mod the two variants so that neighbouring tiles
            // alternate. For example, X = 24 gives 3 % 2 = 1 (the b texture), and X = -20 gives
            // 2.5, truncated to 2, so index 0. The fore and back arrays must stay the same length,
            // because the index is computed from platformFore and used in either.
            int index = (int)Math.Abs(position.X / 8f) % platformFore.Length;
            string textureChoice = isForeground ? platformFore[index] : platformBack[index];
            return GFX.Game[textureChoice];
        }

        /// <summary>
        /// Gets the scaffold's texture, distinguishing between foreground and background.
        /// </summary>
        private MTexture GetScaffoldTexture()
        {
            string foregroundTexture = "objects/collapseObjects/BZFR/factory/scaffold/scaffold";
            string backgroundTexture = "objects/collapseObjects/BZFR/factory/scaffold/bgScaffold";
            // Only one scaffold texture per layer, so no random choice is made.
            string selectedTexture = isForeground ? foregroundTexture : backgroundTexture;
            return GFX.Game[selectedTexture];
        }
    }
}

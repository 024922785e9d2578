/*
 * Checks the armor stand pieces the plugin adds to the Hammer piece table after the game loads. It
 * covers their order, cost, category and icon size, and a config switch that leaves one stand out.
 * It also checks the body material of wood and skin stands and what happens to a broken pose
 * effect list. Each test writes optional .cfg text, starts the plugin, loads the game, and reads
 * prefabs through Jotunn's managers; Dispose stops the host.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace BetterMan.Tests
{
    public class PieceTests : IDisposable
    {
        public void Dispose() => Host.Stop();

        /// <summary>
        /// ToArray gives a new array on each call; the tests read only names and components from
        /// it.
        /// </summary>
        private static GameObject[] Hammer() => PieceManager.Instance.GetPieceTable("Hammer").m_pieces.ToArray();

        [Fact]
        public void TheFourStandsAreInTheHammerWithTheirRequirementsAndRenderedIcons()
        {
            Host.Start();
            Host.LoadGame();

            // Assert.Equal on sequences checks both count and order, so the table must hold
            // exactly these four: skin before wood, and male before female within each.
            Assert.Equal(new[] { "BetterMan_ArmorStand_Male_Skin", "BetterMan_ArmorStand_Female_Skin", "BetterMan_ArmorStand_Male_Wood", "BetterMan_ArmorStand_Female_Wood" },
                Hammer().Select(stand => stand.name));
            foreach (Piece piece in Hammer().Select(stand => stand.GetComponent<Piece>()))
            {
                // Category, crafting station and each requirement as item and amount are joined
                // into one string, so a failure shows every part at once.
                Assert.Equal("Furniture piece_workbench FineWood 8, IronNails 4, LeatherScraps 2",
                    piece.m_category + " " + piece.m_craftingStation + " " + string.Join(", ", piece.m_resources.Select(requirement => requirement.m_resItem + " " + requirement.m_amount)));
                // The icon is checked only by its texture width.
                Assert.Equal(128, piece.m_icon.texture.width);
            }
        }

        [Fact]
        public void AStandTurnedOffInTheConfigIsNotAdded()
        {
            // The ## line gives the setting a description. Turning off Female Stand drops only the
            // female skin stand, leaving three pieces.
            Host.Start("[Armor Stands]\n\n## Off\nFemale Stand = false\n");
            Host.LoadGame();

            Assert.Equal(3, Hammer().Length);
            Assert.DoesNotContain(Hammer(), stand => stand.name == "BetterMan_ArmorStand_Female_Skin");
        }

        [Fact]
        public void AWoodenStandWearsThePlanksTextureAndHasNoAppearance()
        {
            Host.Start();
            Host.LoadGame();

            GameObject wood = PrefabManager.Instance.GetPrefab("BetterMan_ArmorStand_Male_Wood");
            Assert.Equal("Planks5c_low", Host.Body(wood).sharedMaterial.mainTexture.name);
            // Wood stands carry no appearance component, while the skin stand test below expects
            // one.
            Assert.Null(wood.GetComponent<BetterManArmorStandAppearance>());
        }

        /// <summary>
        /// Each InlineData row runs the test once. Brown expects (0.60, 0.41, 0.28) and Default
        /// expects white.
        /// </summary>
        [Theory]
        [InlineData("Brown", 0.60f, 0.41f, 0.28f)]
        [InlineData("Default", 1f, 1f, 1f)]
        public void ASkinStandWearsACopyOfThePlayersMaterialInTheConfiguredTone(string tone, float r, float g, float b)
        {
            Host.Start($"[Armor Stands]\n\n## Tone\nSkin Tone = {tone}\n");
            Host.LoadGame();

            GameObject skin = PrefabManager.Instance.GetPrefab("BetterMan_ArmorStand_Female_Skin");
            Material player = PrefabManager.Instance.GetPrefab("Player").transform.Find("Visual").Find("body").GetComponent<Renderer>().sharedMaterial;
            Material body = Host.Body(skin).sharedMaterial;
            // The stand's material is a separate object that shares the player's main texture, so
            // setting its _SkinColor cannot tint the player.
            Assert.NotSame(player, body);
            Assert.Same(player.mainTexture, body.mainTexture);
            // Assert.Equal uses Color.Equals, which compares each channel exactly, with alpha 1.
            Assert.Equal(new Color(r, g, b, 1f), body.GetColor(Shader.PropertyToID("_SkinColor")));
            Assert.NotNull(skin.GetComponent<BetterManArmorStandAppearance>());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ABrokenPoseEffectListTakesTheVanillaOneOrLosesItsBrokenEntries(bool vanillaBrokenToo)
        {
            EffectList vanilla = null;
            // Multicast event handlers run in the order they were added. Subscribing before
            // Host.Start means the vanilla list is captured, and broken if asked, before the
            // plugin reads it.
            Action breakVanilla = () =>
            {
                vanilla = PrefabManager.Instance.GetPrefab("ArmorStand").GetComponent<ArmorStand>().m_effects;
                // Clearing the second entry's prefab breaks the vanilla list as well; this needs
                // at least two entries.
                if (vanillaBrokenToo) vanilla.m_effectPrefabs[1].m_prefab = null;
            };
            PrefabManager.OnVanillaPrefabsAvailable += breakVanilla; // before the plugin's own handler
            try
            {
                Host.Start();
                Host.LoadGame();
            }
            finally
            {
                // Removing the handler in finally keeps it from running when a later test raises
                // the same static event, even if the start throws.
                PrefabManager.OnVanillaPrefabsAvailable -= breakVanilla;
            }

            EffectList effects = PrefabManager.Instance.GetPrefab("BetterMan_ArmorStand_Male_Skin").GetComponent<ArmorStand>().m_effects;
            if (vanillaBrokenToo)
            {
                Assert.NotSame(vanilla, effects);
                // The stand gets its own list. Reading m_prefab.name would throw on a null prefab,
                // so this also shows that no broken entry is left: only vfx_Place_wood remains.
                Assert.Equal(new[] { "vfx_Place_wood" }, effects.m_effectPrefabs.Select(effect => effect.m_prefab.name));
            }
            else
            {
                // With vanilla whole, the stand uses the vanilla list object itself.
                Assert.Same(vanilla, effects);
            }
        }
    }
}

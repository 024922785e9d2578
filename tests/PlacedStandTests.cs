/*
 * Places a male skin stand built from config text, advances simulated frames with PlayerLoop, and
 * reads the look its VisEquipment takes. The stand takes the configured tone, or copies a player
 * that appears later. With no player, it gives up after sixty seconds of game time. The last test
 * checks BepInEx's KeyboardShortcut against simulated keys.
 */
using System;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterMan.Tests
{
    public class PlacedStandTests : IDisposable
    {
        public void Dispose() => Host.Stop();

        private static VisEquipment PlaceSkinStand(string config)
        {
            // The setting needs a ## description line, because starting the plugin removes
            // settings that have none.
            Host.Start("[Armor Stands]\n\n## Set\n" + config + "\n");
            Host.LoadGame();
            return Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterMan_ArmorStand_Male_Skin")).GetComponentInChildren<VisEquipment>();
        }

        [Theory]
        [InlineData("Brown", "(0.60, 0.41, 0.28)")]
        [InlineData("Default", "(1.00, 1.00, 1.00)")]
        public void APlacedSkinStandTakesTheConfiguredTone(string tone, string skin)
        {
            VisEquipment stand = PlaceSkinStand("Skin Tone = " + tone);
            // Two frames let the stand apply its tone; Vector3.ToString prints two decimals.
            Host.Frames(2);

            Assert.Equal(skin, stand.m_skinColor.ToString());
        }

        [Fact]
        public void MatchMyCharacterWaitsForThePlayerThenCopiesTheLook()
        {
            VisEquipment stand = PlaceSkinStand("Match My Character = true");
            Host.Frames(5);
            // With no player yet, the stand stays at its white default.
            Assert.Equal("(1.00, 1.00, 1.00)", stand.m_skinColor.ToString());

            VisEquipment player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<VisEquipment>();
            player.SetSkinColor(new Vector3(0.5f, 0.4f, 0.3f));
            player.SetHairColor(new Vector3(0.2f, 0.1f, 0f));
            player.SetHairItem(7);
            player.SetBeardItem(2);
            // Two frames after the player appears, the stand has copied its skin color, hair
            // color, hair item and beard item.
            Host.Frames(2);

            Assert.Equal("(0.50, 0.40, 0.30) (0.20, 0.10, 0.00) 7 2", $"{stand.m_skinColor} {stand.m_hairColor} {stand.m_hairItem} {stand.m_beardItem}");
        }

        [Fact]
        public void WithNoPlayerAStandGivesUpAfterSixtySecondsOfGameTime()
        {
            VisEquipment stand = PlaceSkinStand("Match My Character = true");
            BetterManArmorStandAppearance appearance = stand.GetComponentInParent<BetterManArmorStandAppearance>();
            // The frame counts come from seconds divided by the step; the (int) cast rounds down.
            // After just under 59 seconds the stand is still waiting, and about two seconds more
            // take it past sixty.
            Host.Frames((int)(59f / PlayerLoop.Step));
            Assert.True(appearance.enabled);

            Host.Frames((int)(2f / PlayerLoop.Step));
            Assert.False(appearance.enabled);
        }

        [Fact]
        public void AShortcutIsDownOrHeldOnlyWithItsModifiersHeld()
        {
            KeyboardShortcut shortcut = new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl);
            // K alone, without LeftControl held, is neither down nor held.
            PlayerLoop.Frame(KeyCode.K);
            Assert.False(shortcut.IsKeyDown() || shortcut.IsKeyHeld());

            PlayerLoop.Frame(KeyCode.LeftControl, KeyCode.K);
            // K was already down in the previous frame, so it is held but not newly down.
            Assert.False(shortcut.IsKeyDown());
            Assert.True(shortcut.IsKeyHeld());

            // An empty frame releases every key, so the next frame's K counts as newly pressed.
            PlayerLoop.Frame();
            PlayerLoop.Frame(KeyCode.LeftControl, KeyCode.K);
            Assert.True(shortcut.IsKeyDown());
            Assert.True(shortcut.IsKeyHeld());
        }
    }
}

/*
 * Checks what starting the plugin does to its .cfg file and its ServerSync registration. It also
 * checks that a running plugin reloads a file edited from outside without rewriting it, and the
 * order in which Loc looks up text. The private static ConfigSync field is read by reflection.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using ServerSync;
using Xunit;

namespace BetterMan.Tests
{
    public class StartTests : IDisposable
    {
        public void Dispose() => Host.Stop();

        [Fact]
        public void StartWritesEachSettingWithItsDescriptionAndRegistersItForSync()
        {
            BetterManPlugin plugin = Host.Start();

            string text = File.ReadAllText(Host.ConfigFile);
            string[] expected =
            {
                "Lock Configuration Synced", "Male Stand Synced", "Female Stand Synced", "Wooden Male Stand Synced",
                "Wooden Female Stand Synced", "Match My Character Not Synced", "Skin Tone Not Synced",
            };
            // Each match is one setting block: a ## description ending in its sync tag, any #
            // lines, then "Key = ". Group 2 is the key and group 1 the tag, giving for example
            // "Skin Tone Not Synced".
            Assert.Equal(expected, Regex.Matches(text, @"## .+ \[(Not Synced|Synced) with Server\]\n(?:# .*\n)*(.+) = ")
                .Select(match => match.Groups[2].Value + " " + match.Groups[1].Value));
            Assert.Contains("## The skin tone of the male and female skin stands. Default keeps the stand's own. [Not Synced with Server]\n", text);

            ConfigSync sync = (ConfigSync)typeof(BetterManPlugin).GetField("ConfigSync", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            Assert.Equal("Lock Configuration", sync.LockingConfig.Definition.Key);
            // Only entries bound to this start's config file are compared; their keys, order and
            // sync flags must match the file.
            Assert.Equal(expected, sync.ConfigEntries.Where(entry => entry.BaseConfig.ConfigFile == plugin.Config)
                .Select(entry => entry.BaseConfig.Definition.Key + (entry.SynchronizedConfig ? " Synced" : " Not Synced")));
        }

        [Fact]
        public void StartRemovesASettingWithoutDescriptionAndKeepsTheBoundOnes()
        {
            // Old Setting has no description and is not bound by the plugin, so the start drops
            // it. Skin Tone keeps its Brown value.
            Host.Start("[Armor Stands]\n\n## Tone\nSkin Tone = Brown\n\nOld Setting = 1\n");

            string text = File.ReadAllText(Host.ConfigFile);
            Assert.DoesNotContain("Old Setting", text);
            Assert.Contains("Skin Tone = Brown", text);
            Assert.Equal("Brown", BetterManPlugin.SkinTone.Value);
        }

        [Fact]
        public void AnEditWhileRunningIsReloadedWithoutRewritingTheFile()
        {
            Host.Start();
            Thread.Sleep(1200); // the start's own write is within the watcher's one second

            // The appended comment line makes the file differ from anything the plugin would
            // write. The later equality check can then tell whether the reload rewrote it.
            string edited = File.ReadAllText(Host.ConfigFile).Replace("Skin Tone = Tan", "Skin Tone = Dark") + "# edited by hand\n";
            File.WriteAllText(Host.ConfigFile + ".edit", edited);
            File.Move(Host.ConfigFile + ".edit", Host.ConfigFile, true); // whole, as an editor saves it
            // Polls for up to 50 × 100 ms = 5 s. The extra 200 ms gives any rewrite time to land
            // before the file is compared.
            for (int i = 0; i < 50 && BetterManPlugin.SkinTone.Value != "Dark"; i++) Thread.Sleep(100);
            Thread.Sleep(200);

            Assert.Equal("Dark", BetterManPlugin.SkinTone.Value);
            Assert.Equal(edited, File.ReadAllText(Host.ConfigFile));
        }

        [Fact]
        public void LocResolvesThroughTheGameThenTheEmbeddedEnglishThenTheRawKey()
        {
            Host.Start();
            // After start, the game's Localization already holds the embedded English words.
            Assert.Equal("Male Armor Stand", Localization.instance.Localize("$piece_armorstand_male"));

            // A word the game itself holds wins over the embedded English.
            Localization.instance.AddWord("piece_armorstand_male", "Mannequin");
            Assert.Equal("Mannequin", BetterManPlugin.Loc("$piece_armorstand_male"));

            // A fresh Localization has no words. Loc then falls back to the embedded English, and
            // for an unknown key returns the key without its $.
            Localization.instance = new Localization();
            Assert.Equal("Male Armor Stand", BetterManPlugin.Loc("$piece_armorstand_male"));
            Assert.Equal("no_such_text", BetterManPlugin.Loc("$no_such_text"));
        }
    }
}

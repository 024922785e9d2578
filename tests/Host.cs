using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BetterMan.Tests
{
    // The host's part, as the example does it. The plugin's statics read the config path once, so
    // the whole test run shares one config folder.
    internal static class Host
    {
        internal static string ConfigFile => Path.Combine(Paths.ConfigPath, "IxriNor.BetterMan.cfg");

        private static BetterManPlugin _plugin;

        /// <summary>
        /// Runs before any test, so the path is set before the plugin's statics read it; the
        /// process id keeps concurrent runs apart.
        /// </summary>
        [ModuleInitializer]
        internal static void SetConfigPath()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "BetterMan.Tests." + Environment.ProcessId);
            Directory.CreateDirectory(Paths.ConfigPath);
        }

        // Starts the plugin on the given .cfg text, or on no file at all.
        internal static BetterManPlugin Start(string config = null)
        {
            // With no file the plugin writes every setting fresh at its default.
            if (config == null) File.Delete(ConfigFile);
            else File.WriteAllText(ConfigFile, config);
            return _plugin = new GameObject("BepInEx_Manager").AddComponent<BetterManPlugin>();
        }

        // Harmony patches once per process, so the next start may patch again.
        internal static void Stop()
        {
            if (Player.m_localPlayer != null) UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            if (_plugin != null) UnityEngine.Object.Destroy(_plugin.gameObject);
            _plugin = null;
            // Only this id's patches are removed, so a later Start patches cleanly.
            new Harmony("IxriNor.BetterMan").UnpatchAll("IxriNor.BetterMan");
        }

        // The game loads its prefabs, as a new game process would: no body material is built yet.
        internal static void LoadGame()
        {
            // Without this, a material cached by an earlier test would carry that test's tone into
            // the next.
            foreach (string cached in new[] { "_skinMaterial", "_woodMaterial" })
            {
                typeof(BetterManPlugin).GetField(cached, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            }
            new GameObject("_NetScene").AddComponent<ZNetScene>();
        }

        /// <summary>
        /// Throws if the stand lacks the Player Pose/Visual/body path.
        /// </summary>
        internal static Renderer Body(GameObject stand) => stand.transform.Find("Player Pose").Find("Visual").Find("body").GetComponent<Renderer>();

        internal static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Frame();
        }
    }
}

// The host's part, in the order the game does it: BepInEx adds the plugin to a GameObject, the
// game loads its prefabs, stands are placed in the world, the local player enters it, and a cape
// is hung on a stand and on the player.
// Usage: dotnet run --project example -- <config folder> [seconds] [skin r,g,b] [hair r,g,b] [hair style] [beard style]
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BetterMan;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Runs the mod in a console process: it points BepInEx's config path at the given folder and
    /// adds BetterManPlugin to a GameObject. If a number of seconds is given, it runs frames for
    /// that long and prints each setting change. It then creates the ZNetScene object and prints
    /// every piece in the Hammer's table. Next it places a copy of each piece as a stand, plus a
    /// Player styled from the arguments, and prints each stand's look. Last it hangs a cape on the
    /// first stand and on the player, then destroys the plugin's GameObject.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("usage: dotnet run --project example -- <config folder> [seconds] [skin r,g,b] [hair r,g,b] [hair style] [beard style]");
                return;
            }

            // Set before the plugin's type is touched: its statics read the path.
            Paths.ConfigPath = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(Paths.ConfigPath);
            Run(args);
        }

        private static void Run(string[] args)
        {
            GameObject host = new GameObject("BepInEx_Manager");
            BetterManPlugin plugin = host.AddComponent<BetterManPlugin>();
            // The base plugin constructor named this file after the GUID in the plugin's
            // BepInPlugin attribute, inside Paths.ConfigPath, so this prints <config
            // folder>/<GUID>.cfg.
            Console.WriteLine("Config file: " + plugin.Config.ConfigFilePath);
            Localization.instance.SetLanguage("English"); // the game sets up its language once the mods are loaded

            if (args.Length > 1)
            {
                // The event fires only when an entry's value really changes after clamping,
                // whether the value is set in code or read back by Reload.
                plugin.Config.SettingChanged += (_, changed) => Console.WriteLine($"Reloaded: {changed.ChangedSetting.Definition.Key} = {changed.ChangedSetting.BoxedValue}");
                Console.WriteLine($"The game runs for {args[1]} s: edit the config file to have it reloaded.");
                Stopwatch clock = Stopwatch.StartNew();
                // The limit is parsed with the invariant culture, so "2.5" means two and a half
                // seconds in any locale. Each pass adds 0.02 s to Time.time and then sleeps 20 ms,
                // so at most about 50 frames run per real second.
                while (clock.Elapsed.TotalSeconds < double.Parse(args[1], CultureInfo.InvariantCulture))
                {
                    PlayerLoop.Frame();
                    Thread.Sleep(20);
                }
            }

            // The Hammer's table is looked up through PrefabManager.GetPrefab, which falls back to
            // ZNetScene.instance, so the scene object is made first. A table that is not found
            // gives null, and the lookup below then throws.
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            Console.WriteLine("Pieces in the Hammer:");
            GameObject[] pieces = PieceManager.Instance.GetPieceTable("Hammer").m_pieces.ToArray();
            foreach (GameObject prefab in pieces)
            {
                Piece piece = prefab.GetComponent<Piece>();
                Material body = Body(prefab);
                Console.WriteLine($"  {prefab.name}: '{Localization.instance.Localize(piece.m_name)}', {piece.m_category}, at {piece.m_craftingStation}, needs " +
                    string.Join(", ", piece.m_resources.Select(requirement => requirement.m_resItem + " " + requirement.m_amount)) +
                    $"; icon '{piece.m_icon.name}' {piece.m_icon.texture.width}x{piece.m_icon.texture.height}; body '{body.name}' with texture '{body.mainTexture.name}'");
            }

            GameObject[] stands = pieces.Select(Object.Instantiate).ToArray();
            Frames(10);
            GameObject player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"));
            VisEquipment look = player.GetComponent<VisEquipment>();
            look.SetSkinColor(Colour(Arg(args, 2, "0.9,0.7,0.6")));
            look.SetHairColor(Colour(Arg(args, 3, "0.3,0.2,0.1")));
            look.SetHairItem(int.Parse(Arg(args, 4, "5")));
            look.SetBeardItem(int.Parse(Arg(args, 5, "3")));
            Console.WriteLine($"The local player entered the world: skin {look.m_skinColor}, hair {look.m_hairColor}, hair '{Player.m_localPlayer.GetHair()}', beard '{Player.m_localPlayer.GetBeard()}'");
            Frames(10);
            Console.WriteLine("Placed stands:");
            foreach (GameObject stand in stands)
            {
                VisEquipment vis = stand.GetComponentInChildren<VisEquipment>();
                // PropertyToID gives one ID per name, so this reads whatever was set under
                // "_SkinColor". A material never given that colour returns default, printed as
                // RGBA(0.000, 0.000, 0.000, 0.000).
                Console.WriteLine($"  {stand.name}: skin {vis.m_skinColor}, hair {vis.m_hairColor}, hair {vis.m_hairItem}, beard {vis.m_beardItem}; " +
                    $"body skin colour {Body(stand).GetColor(Shader.PropertyToID("_SkinColor"))}");
            }

            if (stands.Length > 0) HangCape(stands[0].GetComponentInChildren<VisEquipment>());
            HangCape(look);
            Object.Destroy(host);
        }

        private static void HangCape(VisEquipment wearer)
        {
            wearer.SetShoulderItem("CapeDeerHide");
            Console.WriteLine($"Cape on {wearer.GetComponentInParent<ArmorStand>()?.name ?? "the player"}: {wearer.m_shoulderItemInstance.GetComponent<Cloth>().capsuleColliders.Length} collider(s); " +
                $"its own list holds {wearer.m_clothColliders.Count} afterwards");
        }

        private static void Frames(int count)
        {
            for (int i = 0; i < count; i++) PlayerLoop.Frame();
        }

        /// <summary>
        /// Find matches only a direct child by exact name, so each piece must hold Player Pose,
        /// then Visual, then body. Any missing step gives null and throws.
        /// </summary>
        private static Material Body(GameObject stand) => stand.transform.Find("Player Pose").Find("Visual").Find("body").GetComponent<Renderer>().sharedMaterial;

        private static string Arg(string[] args, int index, string fallback) => args.Length > index ? args[index] : fallback;

        private static Vector3 Colour(string rgb)
        {
            // Parts are read with the invariant culture, so the decimal mark is a dot:
            // "0.3,0.2,0.1" gives (0.30, 0.20, 0.10). Parts past the third are ignored, and fewer
            // than three throw.
            float[] parts = rgb.Split(',').Select(part => float.Parse(part, CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(parts[0], parts[1], parts[2]);
        }
    }
}

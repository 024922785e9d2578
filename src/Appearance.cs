using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterMan
{
    internal static class Appearance
    {
        private static bool _loggedWiring;
        private static bool _probedHair;
        private static bool _reportedNoHair;
        private static bool _reportedApplied;

        /// <summary>
        /// Every name here except "Default" needs a matching SkinTones key. Otherwise choosing it
        /// behaves like "Default".
        /// </summary>
        internal static readonly string[] SkinToneNames =
        {
            "Default", "Light", "Fair", "Medium", "Tan", "Brown", "Dark", "Deep",
        };

        // Custom tones, keyed by the names offered in the config. "Default" is not in here:
        // it means "leave the built-in prefab untouched".
        private static readonly Dictionary<string, Vector3> SkinTones = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
        {
            { "Light",  new Vector3(1.00f, 0.90f, 0.82f) },
            { "Fair",   new Vector3(0.95f, 0.81f, 0.70f) },
            { "Medium", new Vector3(0.85f, 0.66f, 0.50f) },
            { "Tan",    new Vector3(0.76f, 0.55f, 0.39f) },
            { "Brown",  new Vector3(0.60f, 0.41f, 0.28f) },
            { "Dark",   new Vector3(0.45f, 0.29f, 0.19f) },
            { "Deep",   new Vector3(0.33f, 0.21f, 0.14f) },
        };

        /// <summary>
        /// Returns true only for a name present in the table. Null, empty, "Default" in any case,
        /// and unknown names all give false with colour zero, and callers then write nothing.
        /// </summary>
        private static bool TryTone(string name, Dictionary<string, Vector3> table, out Vector3 colour)
        {
            colour = Vector3.zero;
            if (string.IsNullOrEmpty(name))
            {
                return false; // not configured: leave the prefab's colour alone
            }
            if (name.Equals("Default", StringComparison.OrdinalIgnoreCase))
            {
                return false; // explicitly "no opinion": the prefab's own tint stands
            }
            // On a miss, TryGetValue leaves colour at its default, which is zero.
            return table.TryGetValue(name, out colour); // an unknown or mistyped name too
        }

        // The body material's colour properties are not called one fixed thing across the game's
        // shaders, so rather than assume a name, find them: the first colour property whose name
        // mentions skin, and the first mentioning hair. Cached after the first lookup.
        private static int _skinProperty = -2;
        private static int _hairProperty = -2;

        private static void ResolveProperties(Material material)
        {
            // -2 means never looked and -1 means looked and found nothing. The ids are static, so
            // they come from the first material ever passed in and are reused for every later
            // material, whatever its shader.
            if (_skinProperty != -2) return; // already resolved either way
            // The properties are marked resolved before any reading. A null shader or a thrown
            // exception therefore leaves both at -1 for the rest of the session, and the lookup is
            // never retried.
            _skinProperty = -1;
            _hairProperty = -1;

            Shader shader = material.shader;
            if (shader == null) return;

            try
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    string name = shader.GetPropertyName(i);

                    // Only the first match of each kind is kept. Because of the else, a name
                    // containing both "skin" and "hair" counts as skin only.
                    if (_skinProperty < 0 && name.IndexOf("skin", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _skinProperty = shader.GetPropertyNameId(i);
                    }
                    else if (_hairProperty < 0 && name.IndexOf("hair", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _hairProperty = shader.GetPropertyNameId(i);
                    }
                }
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not read the shader's colour properties: " + ex.Message);
            }
        }

        internal static void LogWiring(string prefabName, Renderer body, VisEquipment vis)
        {
            // This runs once per session, so only the first prefab passed in is described.
            if (_loggedWiring) return;
            _loggedWiring = true;

            try
            {
                // A null body throws here and is caught below, as is any other failure while
                // reading.
                Material material = body.sharedMaterial;
                if (material != null) ResolveProperties(material);

                BetterManPlugin.BetterManLogger.LogDebug(
                    prefabName + ": body shader '" + material?.shader?.name +
                    "' - skin colour property " + (_skinProperty >= 0 ? "found" : "NOT FOUND") +
                    ", hair colour property " + (_hairProperty >= 0 ? "found" : "NOT FOUND") + ".");
 
                if (vis == null)
                {
                    BetterManPlugin.BetterManLogger.LogWarning(prefabName +
                        ": no VisEquipment found, so only the material can be tinted and hair cannot be matched.");
                    return;
                }

                // A null model array is reported as zero models.
                int modelCount = vis.m_models?.Length ?? 0;
                BetterManPlugin.BetterManLogger.LogDebug(
                    prefabName + ": VisEquipment hair prefix '" + vis.m_hairPrefabPrefix +
                    "' count " + vis.m_hairPrefabCount + ", " +
                    "beard prefix '" + vis.m_beardPrefabPrefix + "' count " + vis.m_beardPrefabCount + ", " +
                    modelCount + " model(s), current " + vis.m_currentModelIndex + ", " +
                    "skin " + vis.m_skinColor + ", hair " + vis.m_hairColor + ".");

                // Styles can only be shown if the wiring names prefabs that exist.
                if (vis.m_hairPrefabCount == 0 && vis.m_beardPrefabCount == 0)
                {
                    BetterManPlugin.BetterManLogger.LogDebug(prefabName +
                        ": this VisEquipment has no hair or beard prefabs configured, so hair STYLES cannot" +
                        " be shown on it. Skin and hair COLOURS are unaffected and still apply.");
                }
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not read the appearance wiring on " + prefabName + ": " + ex.Message);
            }
        }

        // Borrows the hair and beard wiring from the Player prefab's VisEquipment when the
        // target has none of its own.
        internal static void CopyHairWiring(string prefabName, VisEquipment target)
        {
            if (target == null)
            {
                return;
            }

            // Existing wiring is never replaced on this path. Only targets with both counts at
            // zero borrow the Player prefab's wiring.
            if (target.m_hairPrefabCount > 0 || target.m_beardPrefabCount > 0)
            {
                BetterManPlugin.BetterManLogger.LogDebug(prefabName + ": already wired for hair (" + target.m_hairPrefabCount + ") and beard (" + target.m_beardPrefabCount + ").");
                return;
            }

            try
            {
                GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
                VisEquipment playerVis = playerPrefab != null
                    ? playerPrefab.GetComponentInChildren<VisEquipment>() : null;

                if (playerVis == null)
                {
                    BetterManPlugin.BetterManLogger.LogWarning(prefabName +
                        ": could not read the Player prefab's hair wiring, so hair styles stay unavailable.");
                    return;
                }

                CopyWiring(target, playerVis, prefabName);
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning(prefabName + ": could not copy the hair wiring: " + ex.Message);
            }
        }

        private static void CopyWiring(VisEquipment target, VisEquipment source, string label)
        {
            target.m_hairPrefabPrefix = source.m_hairPrefabPrefix;
            target.m_hairPrefabCount = source.m_hairPrefabCount;
            target.m_beardPrefabPrefix = source.m_beardPrefabPrefix;
            target.m_beardPrefabCount = source.m_beardPrefabCount;

            // The counts are checked after the copy, so this reports on what the source held. An
            // empty source leaves the target at zero.
            if (target.m_hairPrefabCount > 0 || target.m_beardPrefabCount > 0)
            {
                BetterManPlugin.BetterManLogger.LogDebug(
                    label + ": copied the hair wiring - prefix '" + target.m_hairPrefabPrefix + "' " +
                    "count " + target.m_hairPrefabCount + ", beard prefix '" + target.m_beardPrefabPrefix + "' " +
                    "count " + target.m_beardPrefabCount + ".");
                return;
            }

            // Reported once per session rather than once per stand.
            if (!_reportedNoHair)
            {
                _reportedNoHair = true;
                BetterManPlugin.BetterManLogger.LogDebug(
                    label + ": no hair prefab list to copy (the stands, the Player prefab and the " +
                    "live character all have an empty one). Hair styles are not available; skin and " +
                    "hair colours are.");
            }
        }

        // Applies the configured tone to the stand's VisEquipment. "Default" leaves the prefab's
        // own tint standing and still counts as settled, so this returns true without changing
        // anything. False means the stand's visuals are not ready yet and it should be polled again.
        internal static bool ApplyConfiguredColours(GameObject stand)
        {
            try
            {
                VisEquipment vis = stand.GetComponentInChildren<VisEquipment>();
                if (vis == null)
                {
                    // With no VisEquipment yet, this returns false so the stand is polled again.
                    return false;
                }

                bool overridden = TryTone(BetterManPlugin.SkinTone.Value, SkinTones, out Vector3 skin);

                // No opinion is still a settled state.
                if (!overridden)
                {
                    return true;
                }

                vis.SetSkinColor(skin);
                vis.UpdateColors();

                // This flag is shared with ApplyPlayerLook, so only the first successful pass of
                // either method logs. The other never does.
                if (!_reportedApplied)
                {
                    _reportedApplied = true;
                    BetterManPlugin.BetterManLogger.LogDebug(
                        "applied the configured skin tone (" + BetterManPlugin.SkinTone.Value + ").");
                }
                return true;
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not apply the configured colours to " + stand.name + ": " + ex.Message);
                return false;
            }
        }

        // Tints the body material itself to the configured tone, where its shader has a skin
        // colour property.
        internal static void ApplyConfiguredTone(string prefabName, Renderer body)
        {
            try
            {
                Material material = body.sharedMaterial;
                if (material == null)
                {
                    return;
                }

                ResolveProperties(material);
                if (_skinProperty < 0) return; // nothing in this shader named skin - leave it alone

                // Same "no opinion" handling as the VisEquipment pass above: an un-configured
                // tone writes nothing.
                if (!TryTone(BetterManPlugin.SkinTone.Value, SkinTones, out Vector3 tone))
                {
                    return;
                }

                // sharedMaterial is the material asset used by every renderer that references it,
                // so this tint reaches all of them and not just this body.
                material.SetColor(_skinProperty, ToColour(tone));
                BetterManPlugin.BetterManLogger.LogDebug(prefabName + ": body material tinted to skin tone '" + BetterManPlugin.SkinTone.Value + "'.");
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not tint " + prefabName + " from the config: " + ex.Message);
            }
        }

        // Returns true once the stand has been settled and false while it should still be
        // waited on, which is when the local player is not in the world yet.
        internal static bool ApplyPlayerLook(GameObject stand)
        {
            try
            {
                Player local = Player.m_localPlayer;
                if (local == null)
                {
                    return false; // not in-world yet
                }

                VisEquipment playerVis = local.m_visEquipment;
                VisEquipment standVis = stand.GetComponentInChildren<VisEquipment>();
                if (playerVis == null || standVis == null)
                {
                    BetterManPlugin.BetterManLogger.LogWarning(stand.name + ": could not match the player's look - no VisEquipment to read or write.");
                    // Unlike ApplyConfiguredColours, this returns true. A stand without
                    // VisEquipment is treated as settled and is not polled again.
                    return true;
                }

                // Any missing link in Player Pose/Visual/body gives null and skips the material
                // tint. The VisEquipment steps below still run.
                Material material = stand.transform.Find("Player Pose")?.Find("Visual")?.Find("body")?.GetComponent<Renderer>()?.sharedMaterial;
                if (material != null)
                {
                    // "skin"/"hair" by name - without guessing.
                    ResolveProperties(material);

                    if (_skinProperty >= 0)
                    {
                        material.SetColor(_skinProperty, ToColour(playerVis.m_skinColor));
                    }
                    if (_hairProperty >= 0)
                    {
                        material.SetColor(_hairProperty, ToColour(playerVis.m_hairColor));
                    }
                }

                // Style wiring and colours, then the styles themselves.
                CopyWiring(standVis, playerVis, stand.name);
                standVis.SetSkinColor(playerVis.m_skinColor);
                standVis.SetHairColor(playerVis.m_hairColor);
                standVis.UpdateColors();

                string hairResult = CopyHair(standVis, playerVis, local);

                if (!_reportedApplied)
                {
                    _reportedApplied = true;
                    BetterManPlugin.BetterManLogger.LogDebug(
                        "matched '" + local.GetPlayerName() + "' - skin " + playerVis.m_skinColor +
                        ", hair " + playerVis.m_hairColor + ", hair/beard: " + hairResult + ".");
                }
                return true;
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not match the player's look on " + stand.name + ": " + ex.Message);
                // Any exception returns false, so the caller polls this stand again.
                return false;
            }
        }

        // The player's hair and beard styles, through VisEquipment's own setters. The setters do
        // nothing unless the stand's VisEquipment is wired with a prefix and count, hence the
        // wiring copied above.
        private static string CopyHair(VisEquipment target, VisEquipment source, Humanoid owner)
        {
            // The name is used only for the probe and the log text. The value applied comes from
            // source.m_hairItem.
            string hairName = owner.GetHair();
            ProbeHairPrefab(hairName);

            string hair = CopyOne(source.m_hairItem, hairName, target, isHair: true);

            string beard = CopyOne(source.m_beardItem, owner.GetBeard(), target, isHair: false);

            // There is one refresh after both setters. A failure here is only logged, and the hair
            // and beard results are still returned.
            try
            {
                target.UpdateVisuals();
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not refresh the stand's visuals: " + ex.Message);
            }

            return "hair " + hair + ", beard " + beard;
        }

        // Once, the first time hair has to be applied: logs whether the hair prefab name can be
        // found in ZNetScene, and what it is made of.
        private static void ProbeHairPrefab(string name)
        {
            // The flag is set before the lookup. A miss, a missing ZNetScene or an exception all
            // still end probing for the session.
            if (_probedHair || string.IsNullOrEmpty(name)) return;
            _probedHair = true;

            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null)
                {
                    BetterManPlugin.BetterManLogger.LogDebug("hair prefab '" + name + "': no ZNetScene loaded yet to look it up in.");
                    return;
                }

                GameObject found = scene.GetPrefab(name);
                BetterManPlugin.BetterManLogger.LogDebug(
                    "hair prefab '" + name + "' in ZNetScene: " + (found != null ? "found" : "NOT FOUND") +
                    (found != null ? " (components: " + DescribeComponents(found) + ")" : ""));
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not look up hair prefab '" + name + "': " + ex.Message);
            }
        }

        private static string DescribeComponents(GameObject go)
        {
            try
            {
                // Passing true includes inactive children. Null entries are skipped, and each type
                // name is listed once, in first-seen order.
                Component[] components = go.GetComponentsInChildren<Component>(true);
                List<string> names = new List<string>();
                foreach (Component c in components)
                {
                    if (c == null) continue;
                    string n = c.GetType().Name;
                    if (!names.Contains(n)) names.Add(n);
                }
                return string.Join(", ", names);
            }
            catch (Exception)
            {
                return "unreadable";
            }
        }

        private static string CopyOne(int value, string name, VisEquipment target, bool isHair)
        {
            // Zero means no item. Nothing is set, so the stand keeps whatever style it already
            // had.
            if (value == 0)
            {
                return "none to copy";
            }

            try
            {
                if (isHair) target.SetHairItem(value); else target.SetBeardItem(value);
                // When the owner reports no style name, this falls back to the numeric value, e.g.
                // "style 3".
                return string.IsNullOrEmpty(name) ? ("style " + value) : name;
            }
            catch (Exception ex)
            {
                return "could not copy (" + ex.GetType().Name + ")";
            }
        }

        // The 0-1 vectors direct, never via a Color32 round trip.
        private static Color ToColour(Vector3 v) => new Color(v.x, v.y, v.z, 1f);
    }
}

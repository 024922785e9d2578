using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using JetBrains.Annotations;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using ServerSync;
using UnityEngine;
using YamlDotNet.Serialization;

namespace BetterMan;

[BepInPlugin(ModGUID, ModName, ModVersion)]
[BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.HardDependency)]
public class BetterManPlugin : BaseUnityPlugin
{
 internal const string ModName = "BetterMan";
 internal const string ModVersion = "1.0.5";
 internal const string Author = "IxriNor";
 private const string ModGUID = Author + "." + ModName;
 /// <summary>
 /// Both versions are the same, so ServerSync refuses a peer running any other version of this mod.
 /// </summary>
 private static readonly ConfigSync ConfigSync = new(ModGUID) { DisplayName = ModName, CurrentVersion = ModVersion, MinimumRequiredVersion = ModVersion };

 private static string ConfigFileName = ModGUID + ".cfg";
 private static string ConfigFileFullPath = BepInEx.Paths.ConfigPath + Path.DirectorySeparatorChar + ConfigFileName;

 internal static string ConnectionError = "";
 public static readonly BepInEx.Logging.ManualLogSource BetterManLogger = BepInEx.Logging.Logger.CreateLogSource(ModName);
 private readonly Harmony _harmony = new(ModGUID);
 private FileSystemWatcher _watcher;
 private readonly object _reloadLock = new();
 private DateTime _lastConfigReloadTime;
 private const long RELOAD_DELAY = TimeSpan.TicksPerSecond;

 public static BetterManPlugin context;

 // The vanilla armor stand poses the variants are cloned from.
 private const string MalePrefab = "ArmorStand_Male";
 private const string FemalePrefab = "ArmorStand_Female";
 private const string WoodMalePrefab = "BetterMan_ArmorStand_Male_Wood";
 private const string WoodFemalePrefab = "BetterMan_ArmorStand_Female_Wood";
 private const string SkinMalePrefab = "BetterMan_ArmorStand_Male_Skin";
 private const string SkinFemalePrefab = "BetterMan_ArmorStand_Female_Skin";
 public const string VanillaPrefab = "ArmorStand";
 private const string WoodTextureName = "Planks5c_low";
 private static Material _skinMaterial; // The body material every skin variant shares, built once from the player prefab.
 private static Material _woodMaterial; // The wooden variant body material, built the same way.
 private const string PieceCategory = "Furniture";

 internal static ConfigEntry<bool> MatchMyCharacter;
 internal static ConfigEntry<string> SkinTone;
 private static ConfigEntry<Toggle> _serverConfigLocked;
 private static ConfigEntry<bool> _enableMale;
 private static ConfigEntry<bool> _enableFemale;
 // The wooden pair is built from the same poses as the skin pair; only the body material changes.
 private static ConfigEntry<bool> _enableWoodMale;
 private static ConfigEntry<bool> _enableWoodFemale;
 // Mod display text, from the embedded translations/English.yml. Fallback only, used until the game's localization resolves it.
 private static readonly Dictionary<string, string> English = LoadEnglish();
 private static readonly List<(ConfigurationManagerAttributes Attrs, string NameKey, string CategoryKey)> ConfigDisplay = new();

 public void Awake()
 {
 // Saving is paused while entries are bound, so the file is written once by Config.Save below
 // rather than once per Bind.
 bool saveOnConfigSet = Config.SaveOnConfigSet;
 Config.SaveOnConfigSet = false;

 // Load the mod's translations before any config entry is bound, so its text resolves in the active language.
 LocalizationManager.Localizer.Load();
 try
 {
 if (Localization.instance != null)
 {
 LocalizationManager.Localizer.LoadLocalizationLater(Localization.instance);
 BetterManLogger.LogDebug("Translations loaded eagerly, so config text resolves as it is bound.");
 }
 else
 {
 // Probably won't happen, but just in case.
 BetterManLogger.LogWarning("No Localization instance yet, so config text falls back to English until the game loads its own.");
 }
 }
 catch (Exception exc)
 {
 // Something goes wrong while localizing, the config simply falls back to English.
 BetterManLogger.LogWarning("Eager localisation failed; config text falls back to English: " + exc.Message);
 }

 // Refresh the config text once translations finish loading or the language changes.
 LocalizationManager.Localizer.OnLocalizationComplete += RefreshConfigDisplayNames;

 context = this;
 _serverConfigLocked = config("Armor Stands", "Lock Configuration", Toggle.On, new ConfigDescription(Loc("$mod_armorstand_lock_configuration_desc"), null, Tracked("mod_armorstand_lock_configuration", "mod_armorstand_base_settings")));
 // ServerSync uses this entry as the lock for the synced entries bound below.
 ConfigSync.AddLockingConfigEntry(_serverConfigLocked);

 // Which stands get added; every stand is enabled by default.
 _enableMale = config("Armor Stands", "Male Stand", true, new ConfigDescription(Loc("$piece_armorstand_male_description"), null, Tracked("piece_armorstand_male", "mod_armorstand_base_settings")));
 _enableFemale = config("Armor Stands", "Female Stand", true, new ConfigDescription(Loc("$piece_armorstand_female_description"), null, Tracked("piece_armorstand_female", "mod_armorstand_base_settings")));
 _enableWoodMale = config("Armor Stands", "Wooden Male Stand", true, new ConfigDescription(Loc("$piece_armorstand_male_wood_description"), null, Tracked("piece_armorstand_male_wood", "mod_armorstand_base_settings")));
 _enableWoodFemale = config("Armor Stands", "Wooden Female Stand", true, new ConfigDescription(Loc("$piece_armorstand_female_wood_description"), null, Tracked("piece_armorstand_female_wood", "mod_armorstand_base_settings")));

 // Not synced, so each client keeps its own choice for this entry and the skin tone.
 MatchMyCharacter = config("Armor Stands", "Match My Character", false, new ConfigDescription(Loc("$mod_armorstand_match_character_desc"), null, Tracked("mod_armorstand_match_character", "mod_armorstand_base_settings")), false);
 SkinTone = config("Armor Stands", "Skin Tone", "Tan", new ConfigDescription(Loc("$mod_armorstand_skin_tone_desc"), new AcceptableValueList<string>(Appearance.SkinToneNames), Tracked("mod_armorstand_skin_tone", "mod_armorstand_base_settings")), false);

 // Pieces are registered once the vanilla prefabs are available.
 PrefabManager.OnVanillaPrefabsAvailable += RegisterArmorStands;

 _harmony.PatchAll(Assembly.GetExecutingAssembly());
 SetupWatcher();

 // CleanConfig relies on this save. Every bound entry is written here with its '##' description,
 // so only entries outside the bound set lack one.
 Config.Save();
 if (saveOnConfigSet)
 {
 Config.SaveOnConfigSet = saveOnConfigSet;
 }

 // Runs after the save and last in Awake, once the file holds every entry of this session.
 CleanConfig();
 }

 private void OnDestroy()
 {
 PrefabManager.OnVanillaPrefabsAvailable -= RegisterArmorStands;
 SaveWithRespectToConfigSet();
 // Disposes the configuration file watcher
 _watcher?.Dispose();
 }

 private void SetupWatcher()
 {
 _watcher = new FileSystemWatcher(BepInEx.Paths.ConfigPath, ConfigFileName);
 // Each kind of file event leads to the same debounced reload.
 _watcher.Changed += ReadConfigValues;
 _watcher.Created += ReadConfigValues;
 _watcher.Renamed += ReadConfigValues;
 _watcher.IncludeSubdirectories = true;
 // Event handlers are marshalled through BepInEx's synchronizing object instead of running on the
 // watcher's thread.
 _watcher.SynchronizingObject = BepInEx.ThreadingHelper.SynchronizingObject;
 _watcher.EnableRaisingEvents = true;
 }

 private void ReadConfigValues(object sender, FileSystemEventArgs e)
 {
 DateTime now = DateTime.Now;
 // RELOAD_DELAY is one second in ticks (10,000,000). An event 0.4 s after the last reload gives
 // 4,000,000 < 10,000,000 and is dropped, so the burst of Changed/Created/Renamed events from a
 // single save triggers one reload.
 if (now.Ticks - _lastConfigReloadTime.Ticks < RELOAD_DELAY)
 return;

 // 1 lock to prevent concurrent reloads
 // 2 Verify file existence
 lock (_reloadLock)
 {
 if (!File.Exists(ConfigFileFullPath))
 {
 BetterManLogger.LogWarning("Config file does not exist. Skipping reload.");
 return;
 }

 try
 {
 BetterManLogger.LogDebug("Reloading configuration...");
 ReloadWithoutSaving();
 BetterManLogger.LogInfo("Configuration reload complete.");
 }
 catch (Exception ex)
 {
 BetterManLogger.LogError($"Error reloading configuration: {ex.Message}");
 }
 }

 // Only set once the file was found. A missing file returns early and leaves the previous time in
 // place.
 _lastConfigReloadTime = now;
 }

 // A manual reload must never rewrite the .cfg and re-enter this watcher.
 private void ReloadWithoutSaving()
 {
 bool saveOnConfigSet = Config.SaveOnConfigSet;
 Config.SaveOnConfigSet = false;
 try
 {
 // With saving off, the values Reload assigns are not written back to the .cfg, so the watcher is
 // not fired again by its own reload. The finally restores the flag even if Reload throws.
 Config.Reload();
 }
 finally
 {
 Config.SaveOnConfigSet = saveOnConfigSet;
 }
 }

 // Strip config entries that lost their description.
 private void CleanConfig()
 {
 if (!File.Exists(ConfigFileFullPath)) return;

 try
 {
 string content = File.ReadAllText(ConfigFileFullPath);
 if (string.IsNullOrEmpty(content)) return;

 // Split on '\n' and strip '\r' per line, so files with either line ending parse the same.
 string[] lines = content.Split('\n');
 List<string> cleaned = new List<string>();
 bool lastLineWasComment = false;
 int orphanCount = 0;

 for (int i = 0; i < lines.Length; i++)
 {
 string line = lines[i];
 // Remove trailing \r
 if (line.EndsWith("\r"))
 line = line.Substring(0, line.Length - 1);
 
 string trimmed = line.Trim();
 
 // Empty lines, section headers and ';' comments - keep
 if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("[") || trimmed.StartsWith(";"))
 {
 cleaned.Add(line);
 lastLineWasComment = false;
 continue;
 }
 
 // Description lines
 if (trimmed.StartsWith("##"))
 {
 lastLineWasComment = true;
 cleaned.Add(line);
 continue;
 }
 
 // Other comment lines
 if (trimmed.StartsWith("#"))
 {
 cleaned.Add(line);
 continue;
 }
 
 // Key=Value lines
 if (trimmed.Contains("="))
 {
 // Only '#' lines leave the flag set, so "## desc", "# Setting type", "# Default value", "Key = x"
 // stays linked. A key after a blank line, a header or another key has no description and is
 // dropped.
 if (lastLineWasComment)
 {
 cleaned.Add(line);
 }
 else
 {
 // Orphaned config - skip it
 orphanCount++;
 BetterManLogger.LogInfo($"[BetterMan] Cleaned orphaned config: {trimmed}");
 }
 lastLineWasComment = false;
 continue;
 }
 
 // Anything else - keep it
 cleaned.Add(line);
 lastLineWasComment = false;
 }

 if (orphanCount > 0)
 {
 File.WriteAllLines(ConfigFileFullPath, cleaned);
 BetterManLogger.LogInfo($"[BetterMan] Cleaned {orphanCount} orphaned config entr(y/ies)");
 
 // Reload so BepInEx knows about the cleaned file
 Config.Reload();
 }
 }
 catch (Exception ex)
 {
 // Don't break the mod if cleanup fails.
 BetterManLogger.LogWarning($"[BetterMan] Config cleanup skipped ({ex.Message})");
 }
 }

 private static Dictionary<string, string> LoadEnglish()
 {
 Dictionary<string, string> entries = new();
 try
 {
 Assembly assembly = Assembly.GetExecutingAssembly();
 // Matched by suffix because embedded resource names carry the assembly's namespace and use dots
 // for folders.
 string resource = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith("translations.English.yml", StringComparison.Ordinal));
 if (resource == null)
 {
 BetterManLogger.LogWarning("No embedded translations/English.yml, so config text falls back to raw keys.");
 return entries;
 }

 using Stream stream = assembly.GetManifestResourceStream(resource);
 if (stream == null) return entries;
 using StreamReader reader = new(stream, System.Text.Encoding.UTF8);
 // An empty YAML document deserializes to null, which is why the empty dictionary is returned
 // instead.
 Dictionary<string, string> parsed = new DeserializerBuilder().IgnoreFields().Build()
 .Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
 return parsed ?? entries;
 }
 catch (Exception exception)
 {
 BetterManLogger.LogWarning($"Could not read the embedded English text; config text falls back to raw keys: {exception.Message}");
 return entries;
 }
 }

 public static string Loc(string key)
 {
 // Prefer the game's own localisation, from whatever language is active.
 string token = key.StartsWith("$", StringComparison.Ordinal) ? key.Substring(1) : key;
 if (Localization.instance != null)
 {
 string localized = Localization.instance.Localize(key);
 if (!string.Equals(localized, token, StringComparison.Ordinal)) return localized;
 }

 // English fallback, else raw keys.
 return English.TryGetValue(token, out string fallback) ? fallback : token;
 }

 // Creates display attributes whose text is refreshed when the language changes.
 private static ConfigurationManagerAttributes Tracked(string nameKey, string categoryKey)
 {
 // Keys are stored without '$' and the same attrs object goes into the description's Tags. That
 // lets the refresh below change the shown text in place without rebinding.
 ConfigurationManagerAttributes attrs = new() { DispName = Loc("$" + nameKey), Category = Loc("$" + categoryKey) };
 ConfigDisplay.Add((attrs, nameKey, categoryKey));
 return attrs;
 }

 // Re-resolves the tracked display names and categories.
 private static void RefreshConfigDisplayNames()
 {
 // Assigns to the stored attrs objects only. Entries bound without Tracked never change language.
 foreach ((ConfigurationManagerAttributes attrs, string nameKey, string categoryKey) in ConfigDisplay)
 {
 attrs.DispName = Loc("$" + nameKey);
 attrs.Category = Loc("$" + categoryKey);
 }
 BetterManLogger.LogDebug($"Config display text refreshed for {ConfigDisplay.Count} entries.");
 }

 private void SaveWithRespectToConfigSet()
 {
 bool saveOnConfigSet = Config.SaveOnConfigSet;
 Config.SaveOnConfigSet = false;
 Config.Save();
 if (saveOnConfigSet)
 {
 Config.SaveOnConfigSet = saveOnConfigSet;
 }
 }

 // ============================================================================
 // Armor stand registration.
 // ============================================================================
 private void RegisterArmorStands()
 {
 AddArmorStand(SkinMalePrefab, MalePrefab, "$piece_armorstand_male", "$piece_armorstand_male_description", wooden: false, _enableMale);
 AddArmorStand(SkinFemalePrefab, FemalePrefab, "$piece_armorstand_female", "$piece_armorstand_female_description", wooden: false, _enableFemale);
 AddArmorStand(WoodMalePrefab, MalePrefab, "$piece_armorstand_male_wood", "$piece_armorstand_male_wood_description", wooden: true, _enableWoodMale);
 AddArmorStand(WoodFemalePrefab, FemalePrefab, "$piece_armorstand_female_wood", "$piece_armorstand_female_wood_description", wooden: true, _enableWoodFemale);
 }

 private static void AddArmorStand(string prefabName, string sourcePrefab, string nameToken, string descriptionToken, bool wooden, ConfigEntry<bool> enabled)
 {
 // A turned-off stand is never registered, so it is neither buildable nor in the Hammer.
 if (!enabled.Value)
 {
 BetterManLogger.LogInfo($"{prefabName} is disabled in the config; not adding it.");
 return;
 }

 // Variants with their own name are cloned from the vanilla pose; otherwise the existing prefab is used as is.
 bool cloned = prefabName != sourcePrefab;
 GameObject prefab;
 if (cloned)
 {
 prefab = PrefabManager.Instance.CreateClonedPrefab(prefabName, sourcePrefab);
 if (prefab == null)
 {
 BetterManLogger.LogError($"Could not clone '{sourcePrefab}' as '{prefabName}', so it was not added to the build menu.");
 return;
 }
 }
 else
 {
 prefab = PrefabManager.Instance.GetPrefab(prefabName);
 if (prefab == null)
 {
 BetterManLogger.LogError($"Could not find '{prefabName}' in ZNetScene, so it was not added to the build menu.");
 return;
 }
 }

 // The same icon the vanilla stand uses, if there is one.
 Sprite sourceIcon = RepairVariant(prefab, wooden);

 if (wooden)
 {
 // The appearance component would reapply the configured skin tone over the wooden material.
 BetterManArmorStandAppearance skinPoseComponent = prefab.GetComponent<BetterManArmorStandAppearance>();
 if (skinPoseComponent != null)
 {
 UnityEngine.Object.Destroy(skinPoseComponent);
 BetterManLogger.LogDebug($"{prefabName}: removed the inherited appearance component so the wooden stand stays wood.");
 }
 }
 else
 {
 ApplyAppearance(prefab);
 }

 PieceConfig pieceConfig = new PieceConfig
 {
 Name = nameToken,
 Description = descriptionToken,
 PieceTable = "Hammer",
 Category = PieceCategory,
 CraftingStation = "piece_workbench"
 };
 if (sourceIcon != null)
 pieceConfig.Icon = sourceIcon;
 // Amount, amount per upgrade level, and whether the item comes back when the piece is removed.
 // Only FineWood adds per level.
 pieceConfig.AddRequirement(new RequirementConfig("FineWood", 8, 1, true));
 pieceConfig.AddRequirement(new RequirementConfig("IronNails", 4, 0, true));
 pieceConfig.AddRequirement(new RequirementConfig("LeatherScraps", 2, 0, true));

 // fixReference follows cloned, so it is set only for prefabs made by CreateClonedPrefab.
 CustomPiece customPiece = new CustomPiece(prefab, fixReference: cloned, pieceConfig);
 if (!PieceManager.Instance.AddPiece(customPiece))
 {
 BetterManLogger.LogError($"Jotunn rejected the piece for '{prefabName}'.");
 return;
 }

 // Rendered after the piece is added, so the icon reflects the prefab's final look.
 RenderIcon(prefab);
 BetterManLogger.LogDebug($"Added {prefabName} to the Hammer.");
 }

 private static void RenderIcon(GameObject prefab)
 {
 try
 {
 RenderManager.RenderRequest renderRequest = new RenderManager.RenderRequest(prefab)
 {
 Rotation = RenderManager.IsometricRotation,
 Width = 128,
 Height = 128,
 UseCache = false
 };

 Sprite icon = RenderManager.Instance.Render(renderRequest);
 if (icon == null)
 {
 BetterManLogger.LogWarning($"{prefab.name}: the renderer returned no icon, so the copied vanilla icon stays in place.");
 return;
 }

 Piece piece = prefab.GetComponent<Piece>();
 if (piece == null)
 return;

 piece.m_icon = icon;
 BetterManLogger.LogDebug($"{prefab.name}: rendered a build-menu icon.");
 }
 catch (Exception exception)
 {
 BetterManLogger.LogWarning($"Could not render an icon for {prefab.name}: {exception.Message}");
 }
 }

 // Applies the skin and hair settings to a skin stand and attaches the appearance component.
 private static void ApplyAppearance(GameObject prefab)
 {
 Transform bodyTransform = prefab.transform.Find("Player Pose")?.Find("Visual")?.Find("body");
 Renderer bodyRenderer = bodyTransform != null ? bodyTransform.GetComponent<Renderer>() : null;
 if (bodyRenderer == null)
 {
 BetterManLogger.LogWarning($"{prefab.name}: no body renderer, so skin and hair settings were not applied.");
 return;
 }

 VisEquipment visEquipment = prefab.GetComponentInChildren<VisEquipment>();
 Appearance.LogWiring(prefab.name, bodyRenderer, visEquipment);
 Appearance.CopyHairWiring(prefab.name, visEquipment);

 if (!MatchMyCharacter.Value)
 {
 // The configured skin tone applies only when the stand does not match the player's character.
 Appearance.ApplyConfiguredTone(prefab.name, bodyRenderer);
 }

 // Guarded so a prefab that already has the component does not get a second one.
 if (prefab.GetComponent<BetterManArmorStandAppearance>() == null)
 prefab.AddComponent<BetterManArmorStandAppearance>();
 }

 // Puts the skin or wooden body material on the stand's body renderer.
 private static void ApplyBodyMaterial(GameObject prefab, bool wooden)
 {
 try
 {
 Material bodyMaterial = GetBodyMaterial(wooden);
 if (bodyMaterial == null) return;

 Transform bodyTransform = prefab.transform.Find("Player Pose")?.Find("Visual")?.Find("body");
  if (bodyTransform == null)
  {
  BetterManLogger.LogWarning($"{prefab.name}: no 'Player Pose/Visual/body'. Child objects are: {DescribeChildren(prefab)}");
  return;
  }

 Renderer renderer = bodyTransform.GetComponent<Renderer>();
 if (renderer == null)
 {
  BetterManLogger.LogWarning($"{prefab.name}: 'Player Pose/Visual/body' has no Renderer.");
  return;
 } 

 // sharedMaterial, so every stand of the same kind points at the one cached material. Editing it
 // changes all of them.
 renderer.sharedMaterial = bodyMaterial;
 BetterManLogger.LogDebug($"{prefab.name}: applied the {(wooden ? "wooden" : "skin")} body material.");
 }
 catch (Exception exception)
 {
 // Does not brick the stand if this fails.
 BetterManLogger.LogWarning($"Could not apply the body material to {prefab.name}: {exception.Message}");
 }
 }

 // A copy of the player prefab's own body material; the wooden copy takes a wood texture that is already loaded in the game.
 // Each copy is built once and cached.
 private static Material GetBodyMaterial(bool wooden)
 {
 // A null result is never cached, so a failed lookup is tried again on the next call. A wood
 // material built without the wood texture is cached and kept.
 if (wooden && _woodMaterial != null) return _woodMaterial;
 if (!wooden && _skinMaterial != null) return _skinMaterial;

 GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
 if (playerPrefab == null)
 {
 BetterManLogger.LogWarning("Could not find the 'Player' prefab, so no body material could be copied.");
 return null;
 }

 Transform playerBody = playerPrefab.transform.Find("Visual")?.Find("body");
 Renderer playerRenderer = playerBody != null ? playerBody.GetComponent<Renderer>() : null;
 if (playerRenderer == null || playerRenderer.sharedMaterial == null)
 {
 BetterManLogger.LogWarning("The player prefab has no 'Visual/body' material to copy.");
 return null;
 }

 // The copy constructor takes over the player material's properties. Shader and main texture are
 // also set explicitly before the wood texture may replace the latter.
 Material copy = new Material(playerRenderer.sharedMaterial)
 {
 name = wooden ? "BetterManArmorStandWood" : "BetterManArmorStandSkin",
 shader = playerRenderer.sharedMaterial.shader,
 mainTexture = playerRenderer.sharedMaterial.mainTexture
 };
 if (wooden)
 {
 Texture2D wood = FindTexture(WoodTextureName);
 if (wood != null)
 {
     copy.mainTexture = wood;
 }
 else
 {
     BetterManLogger.LogWarning($"Could not find a texture named '{WoodTextureName}'; the wooden stand will use the player's skin instead.");
 }

 _woodMaterial = copy;
 BetterManLogger.LogDebug("Wooden body material built from the player's own.");
 return _woodMaterial;
 }

 _skinMaterial = copy;
 BetterManLogger.LogDebug("Skin body material built from the player's own.");
 return _skinMaterial;
 }

 // Resources.FindObjectsOfTypeAll finds it regardless of which bundle loaded it.
 private static Texture2D FindTexture(string name)
 {
 // Includes assets with no instance in the scene. Returns the first exact name match, or null if
 // no texture of that name is loaded yet.
 foreach (Texture2D texture in Resources.FindObjectsOfTypeAll<Texture2D>())
 {
 if (texture != null && texture.name == name) return texture;
 }
 return null;
 }

 // Lists a game object's children, so a failed lookup reports what is actually there.
 private static string DescribeChildren(GameObject root)
 {
 // Direct children only; deeper objects are not listed.
 string[] names = root.transform.Cast<Transform>().Select(child => child.name).ToArray();
 return names.Length > 0 ? string.Join(", ", names) : "(none)";
 }
 
 // Copies the vanilla stand's icon, repairs broken effect lists and applies the body material.
 private static Sprite RepairVariant(GameObject variant, bool wooden) {
 GameObject vanillaPrefab = PrefabManager.Instance.GetPrefab(VanillaPrefab);
 if (vanillaPrefab == null) {
 BetterManLogger.LogWarning($"Could not find '{VanillaPrefab}' to repair against; {variant.name} is left exactly as the game ships it.");
 return null;
 }

 Sprite vanillaIcon = null;
 Piece referencePiece = vanillaPrefab.GetComponent<Piece>();
 Piece variantPiece = variant.GetComponent<Piece>();
 // If the vanilla stand or the variant lacks a Piece, no icon is copied and null is returned, so
 // the piece keeps whatever icon it already has.
 if (referencePiece != null && variantPiece != null) {
 vanillaIcon = referencePiece.m_icon;
 if (vanillaIcon != null) {
 variantPiece.m_icon = vanillaIcon;
 BetterManLogger.LogDebug($"{variant.name}: took the icon from the vanilla stand.");
 }
 else {
 BetterManLogger.LogWarning($"{variant.name}: the vanilla stand has no icon set, so there is nothing to copy. Icons will be wrong for this piece.");
 }
 }

 ArmorStand referenceStand = vanillaPrefab.GetComponent<ArmorStand>();
 ArmorStand variantStand = variant.GetComponent<ArmorStand>();
 // Both must be ArmorStands; otherwise the effect lists are left as they are.
 if (referenceStand != null && variantStand != null) {
 variantStand.m_effects = RepairEffects(variantStand.m_effects, referenceStand.m_effects, variant.name + " pose");
 variantStand.m_destroyEffects = RepairEffects(variantStand.m_destroyEffects, referenceStand.m_destroyEffects, variant.name + " destroy");
 }

 ApplyBodyMaterial(variant, wooden);

 return vanillaIcon;
 }

 // A list with a missing prefab is replaced by the vanilla stand's list if that one is intact;
 // otherwise the entries with a missing prefab are dropped.
 private static EffectList RepairEffects(EffectList current, EffectList reference, string label) {
 // A null list, or one whose array is null, counts as intact and is returned unchanged, so the
 // filter below never sees a null array.
 if (current == null || !HasNullPrefab(current))
 return current;

 if (reference != null && !HasNullPrefab(reference)) {
 BetterManLogger.LogDebug($"Replaced the broken {label} effect list with the vanilla stand's.");
 return reference;
 }

 // Example: 3 entries with one missing prefab, and a broken vanilla list as well, leaves 2 entries
 // and reports 1 dropped.
 EffectList.EffectData[] usable = current.m_effectPrefabs
 .Where(entry => entry != null && entry.m_prefab != null)
 .ToArray();

 int dropped = current.m_effectPrefabs.Length - usable.Length;
 current.m_effectPrefabs = usable;
 BetterManLogger.LogWarning($"Dropped {dropped} unusable entry/entries from the {label} effect list.");
 return current;
 }

 private static bool HasNullPrefab(EffectList list) {
 if (list == null || list.m_effectPrefabs == null)
 return false;

 foreach (EffectList.EffectData entry in list.m_effectPrefabs) {
 if (entry == null || entry.m_prefab == null)
 return true;
 }
 return false;
 }

 internal ConfigEntry<T> config<T>(string group, string name, T value, ConfigDescription description, bool synchronizedSetting = true)
 {
 // The sync suffix is appended to the description text shown for the entry, alongside the
 // translated description.
 ConfigDescription extendedDescription = new ConfigDescription(description.Description + (synchronizedSetting ? " [Synced with Server]" : " [Not Synced with Server]"), description.AcceptableValues, description.Tags);
 ConfigEntry<T> configEntry = Config.Bind(group, name, value, extendedDescription);
 SyncedConfigEntry<T> syncedConfigEntry = ConfigSync.AddConfigEntry(configEntry);
 // Set after AddConfigEntry, so unsynced entries are still registered with ServerSync but keep
 // their local value.
 syncedConfigEntry.SynchronizedConfig = synchronizedSetting;

 return configEntry;
 }

 internal ConfigEntry<T> config<T>(string group, string name, T value, string description, bool synchronizedSetting = true) => config(group, name, value, new ConfigDescription(description), synchronizedSetting);

 private class ConfigurationManagerAttributes
 {
 [UsedImplicitly] public int? Order = null;
 [UsedImplicitly] public bool? Browsable = null;
 [UsedImplicitly] public string Category = null;
 [UsedImplicitly] public string DispName = null;
 [UsedImplicitly] public Action<ConfigEntryBase> CustomDrawer = null;
 }

 private class AcceptableShortcuts : AcceptableValueBase
 {
 public AcceptableShortcuts() : base(typeof(KeyboardShortcut)) {
 }

 /// <summary>
 /// Accepts any value unchanged. Only the description string lists the supported key codes.
 /// </summary>
 public override object Clamp(object value) => value;
 public override bool IsValid(object value) => true;

 public override string ToDescriptionString() =>
 "# Acceptable values: " + string.Join(", ", BepInEx.UnityInput.Current.SupportedKeyCodes);
 }

 public enum Toggle
 {
 /// <summary>
 /// The numeric values are explicit, so On stays 1 and Off stays 0 however the members are ordered.
 /// </summary>
 On = 1,
 Off = 0
 }

}

public static class KeyboardExtensions
{
 /// <summary>
 /// True only on the frame the main key goes down while every listed modifier is held. Keys outside
 /// the shortcut are not checked, and KeyCode.None never triggers.
 /// </summary>
 public static bool IsKeyDown(this KeyboardShortcut shortcut) => shortcut.MainKey != KeyCode.None && Input.GetKeyDown(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
 /// <summary>
 /// Like IsKeyDown, but true on every frame the main key stays held.
 /// </summary>
 public static bool IsKeyHeld(this KeyboardShortcut shortcut) => shortcut.MainKey != KeyCode.None && Input.GetKey(shortcut.MainKey) && shortcut.Modifiers.All(Input.GetKey);
}

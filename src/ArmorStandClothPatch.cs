using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterMan
{
    // While VisEquipment.SetupCloth builds cloth on an armour stand, the VisEquipment's own
    // cloth collider list is swapped for an empty instance of the same list type and put back
    // afterwards. Only armour stands are affected, and only for that one call.
    [HarmonyPatch(typeof(VisEquipment), "SetupCloth")]
    internal static class ArmorStandClothPatch
    {
        private static readonly FieldInfo ClothColliders =
            typeof(VisEquipment).GetField("m_clothColliders",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static readonly FieldInfo IsArmorStandFlag =
            typeof(VisEquipment).GetField("m_isArmorStand",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        private static bool _reported;

        // The Prefix runs first, the Postfix last.
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix]
        private static void Prefix(VisEquipment __instance, ref object __state)
        {
            try
            {
                if (ClothColliders == null || !IsArmorStand(__instance)) return;

                object original = ClothColliders.GetValue(__instance);
                if (original == null) return;

                __state = original; // remembered for the Postfix
                ClothColliders.SetValue(__instance, Activator.CreateInstance(original.GetType()));

                if (!_reported)
                {
                    _reported = true;
                    BetterManPlugin.BetterManLogger.LogInfo(
                        "A cape was hung on an armour stand: the cloth collider list was emptied for the build, which is what a stand cannot carry.");
                }
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not empty the cloth colliders: " + ex.Message);
            }
        }

        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        private static void Postfix(VisEquipment __instance, object __state)
        {
            if (__state == null || ClothColliders == null) return;
            try
            {
                ClothColliders.SetValue(__instance, __state);
            }
            catch (Exception ex)
            {
                BetterManPlugin.BetterManLogger.LogWarning("Could not restore the cloth colliders: " + ex.Message);
            }
        }

        // By component first, then by the VisEquipment's own flag.
        private static bool IsArmorStand(VisEquipment vis)
        {
            if (vis.GetComponentInParent<ArmorStand>() != null) return true;
            try
            {
                if (IsArmorStandFlag != null)
                {
                    object value = IsArmorStandFlag.GetValue(vis);
                    if (value is bool b && b) return true;
                }
                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

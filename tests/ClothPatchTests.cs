/*
 * Tests how the plugin handles a cape's cloth colliders. A cape on a wooden armor stand gets no
 * capsule colliders, and the stand's own collider list is left as it was. The same cape on a
 * player gets two. Each test starts the plugin through Host and loads the game, and Dispose stops
 * it again.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace BetterMan.Tests
{
    public class ClothPatchTests : IDisposable
    {
        public void Dispose() => Host.Stop();

        /// <summary>
        /// Equips the deer-hide cape and counts the capsule colliders its Cloth holds afterwards.
        /// </summary>
        private static int CapeColliders(VisEquipment wearer)
        {
            wearer.SetShoulderItem("CapeDeerHide");
            return wearer.m_shoulderItemInstance.GetComponent<Cloth>().capsuleColliders.Length;
        }

        [Fact]
        public void ACapeOnAStandGetsNoCollidersAndOnAPlayerItGetsThePlayers()
        {
            Host.Start();
            Host.LoadGame();
            VisEquipment stand = Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterMan_ArmorStand_Male_Wood")).GetComponentInChildren<VisEquipment>();
            List<CapsuleCollider> standColliders = stand.m_clothColliders;
            VisEquipment player = Object.Instantiate(ZNetScene.instance.GetPrefab("Player")).GetComponent<VisEquipment>();

            Assert.Equal(0, CapeColliders(stand));
            // The stand keeps the same list object with its one collider, so the zero above does
            // not come from the stand's list being replaced or cleared.
            Assert.Same(standColliders, stand.m_clothColliders);
            Assert.Single(standColliders);
            Assert.Equal(2, CapeColliders(player));
        }
    }
}

/*
 * Runs the plugin's ward gating through a simulated game host. Each test starts the host, spawns a
 * ward owned by player 200 and checks whether the local player 100 may damage, build, craft,
 * upgrade, demolish or open containers near it. Targets sit along the x axis, where x from 3 to 6
 * is inside the ward's default 32 m round area and x = 40 is outside it. Host.SetState swaps the
 * stored state mid-test, so one test sees a right refused and then granted. Objects whose creator
 * is 0 belong to nobody and stay ungated.
 */
using UnityEngine;
using Xunit;

namespace AdvancedWard.Tests
{
    /// <summary>Player 200's Ward at the origin; the local player 100 may be permitted with rights.</summary>
    internal static class Gate
    {
        /// <summary>
        /// With rights, player 100 is both listed in the state's members and added as permitted.
        /// With none, the ward has no members and 100 is not permitted, so every gated action near
        /// it is refused.
        /// </summary>
        internal static PrivateArea Ward(MemberPermission rights = null, bool protect = false)
        {
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 200L, State(rights, protect));
            if (rights != null) ward.AddPermitted(100L, "Player100");
            return ward;
        }

        internal static WardState State(MemberPermission rights, bool protect = false)
        {
            // This overwrites the given permission's playerId, so the object passed in is changed
            // and always describes player 100.
            if (rights != null) rights.playerId = 100L;
            return new WardState { protectStructures = protect, members = rights != null ? new[] { rights } : new MemberPermission[0] };
        }

        /// <summary>
        /// The creator defaults to 200, the ward's owner, so spawned objects belong to that player
        /// unless a test passes another id; 0 marks an object nobody built.
        /// </summary>
        internal static T At<T>(string prefab, float x, long creator = 200L) where T : Component
        {
            GameObject go = Host.Spawn(prefab, new Vector3(x, 0f, 0f));
            Host.Zdo(go.transform).Set(ZDOVars.s_creator, creator);
            return go.GetComponent<T>();
        }

        /// <summary>
        /// Counts every Piece in the scene, so Place can detect a placement from the difference
        /// before and after.
        /// </summary>
        internal static int Pieces() => Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Length;
    }

    public class StructureProtectionTests
    {
        /// <summary>
        /// Each hit deals 4, so when damage goes through a 100-health wall drops to 96 and a
        /// 10-health rock drops to 6.
        /// </summary>
        private static HitData Hit => new HitData { m_damage = 4f };

        private static WearNTear Wall(float x) => Gate.At<WearNTear>("woodwall", x);

        [Fact]
        public void PiecesAndPlayerBuiltRocksTakeNoDamageInsideProtectingWard()
        {
            Host.Start();
            Gate.Ward(protect: true);
            WearNTear wall = Wall(5f);
            Destructible rock = Gate.At<Destructible>("Rock", 6f);
            wall.RPC_Damage(0L, Hit);
            wall.ApplyDamage(4f, Hit);
            rock.RPC_Damage(0L, Hit);
            Assert.Equal(100f, wall.GetHealth());
            Assert.Equal(10f, rock.GetHealth());
        }

        [Fact]
        public void DamageLandsOutsideTheWard()
        {
            Host.Start();
            Gate.Ward(protect: true);
            WearNTear wall = Wall(40f);
            wall.RPC_Damage(0L, Hit);
            Assert.Equal(96f, wall.GetHealth());
        }

        [Fact]
        public void DamageLandsOnceTheCreatorSwitchesTheWardOff()
        {
            Player me = Host.Start();
            // Here the local player 100 owns the ward, and its Interact switches the ward off
            // before the wall is hit.
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 100L, new WardState { protectStructures = true });
            ward.Interact(me, false, false);
            WearNTear wall = Wall(5f);
            wall.RPC_Damage(0L, Hit);
            Assert.Equal(96f, wall.GetHealth());
        }

        [Fact]
        public void DamageLandsWithTheProtectionSettingOff()
        {
            Host.Start();
            Gate.Ward(protect: true);
            WearNTear wall = Wall(5f);
            // The setting is static, so it is restored in finally; without that, later tests would
            // run with protection disabled.
            Plugin.EnableWardProtection.Value = false;
            try { wall.ApplyDamage(4f, Hit); }
            finally { Plugin.EnableWardProtection.Value = true; }
            Assert.Equal(96f, wall.GetHealth());
        }

        [Fact]
        public void WardWithoutStructureProtectionLetsDamageThrough()
        {
            Host.Start();
            Gate.Ward(protect: false);
            Destructible rock = Gate.At<Destructible>("Rock", 6f);
            rock.RPC_Damage(0L, Hit);
            Assert.Equal(6f, rock.GetHealth());
        }

        [Fact]
        public void RockNobodyBuiltIsDamagedInsideProtectingWard()
        {
            Host.Start();
            Gate.Ward(protect: true);
            // Creator 0 makes the rock nobody's, so the 4 damage lands and its health goes from 10
            // to 6.
            Destructible rock = Gate.At<Destructible>("Rock", 6f, creator: 0L);
            rock.RPC_Damage(0L, Hit);
            Assert.Equal(6f, rock.GetHealth());
        }

        [Fact]
        public void UnsupportedPieceStillWearsInsideProtectingWard()
        {
            Host.Start();
            Gate.Ward(protect: true);
            WearNTear wall = Wall(5f);
            // With no support the wall wears, and UpdateWear over one second takes 10 of its 100
            // health; the protecting ward does not stop this wear.
            wall.m_support = 0f;
            wall.UpdateWear(1f);
            Assert.Equal(90f, wall.GetHealth());
        }
    }

    public class BuildGatingTests
    {
        // Places the prefab 2 m ahead of the player with a left click; returns how many pieces appeared.
        private static int Place(Player player, string prefab)
        {
            int before = Gate.Pieces();
            player.SetSelectedPiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>());
            // Time.Step advances one frame so the player's update handles the simulated left click
            // and places the piece.
            Input.Press(KeyCode.Mouse0);
            Time.Step();
            return Gate.Pieces() - before;
        }

        [Fact]
        public void InsideAnotherPlayersWardBuildingNeedsTheBuildRight()
        {
            Player me = Host.Start();
            PrivateArea ward = Gate.Ward(new MemberPermission { build = false });
            Assert.Equal(0, Place(me, "woodwall"));
            Assert.Contains(me.m_messages, m => m.StartsWith("Advanced Ward"));
            Host.SetState(ward, 200L, Gate.State(new MemberPermission { build = true }));
            Assert.Equal(1, Place(me, "woodwall"));
        }

        [Fact]
        public void PlayerNotPermittedOnTheWardCannotBuild()
        {
            Player me = Host.Start();
            Gate.Ward();
            Assert.Equal(0, Place(me, "woodwall"));
        }

        [Fact]
        public void EveryWardCoveringTheSpotMustGrantTheRight()
        {
            Player me = Host.Start();
            // Player 100 may build on the first ward, but the second ward at x = 10, owned by 300
            // with no members, also covers the spot and grants nothing, so placement fails.
            Gate.Ward(new MemberPermission { build = true });
            Host.SpawnWard(new Vector3(10f, 0f, 0f), 300L);
            Assert.Equal(0, Place(me, "woodwall"));
        }

        [Fact]
        public void PlacingAWardOverlappingAnotherPlayersWardIsRefused()
        {
            Player me = Host.Start();
            // The other player's ward is centred 40 m along z. The new guard stone's area meeting
            // that ward is enough for a refusal with a plugin message.
            Host.SpawnWard(new Vector3(0f, 0f, 40f), 200L);
            Assert.Equal(0, Place(me, "guard_stone"));
            Assert.Contains(me.m_messages, m => m.StartsWith("Advanced Ward"));
        }

        [Fact]
        public void PlayerPermittedOnTheOtherWardMayPlaceAnOverlappingWard()
        {
            Player me = Host.Start();
            Host.SpawnWard(new Vector3(0f, 0f, 40f), 200L).AddPermitted(100L, "Player100");
            Assert.Equal(1, Place(me, "guard_stone"));
        }
    }

    public class CraftGatingTests
    {
        private static bool Crafts(Player me, float stationX = 3f) => Run(me, null, stationX);

        private static bool Upgrades(Player me) => Run(me, Host.Item("Resin", 1), 3f);

        // Crafts wood from stone at a forge; with an item, upgrades it. True when it went through.
        private static bool Run(Player me, ItemDrop.ItemData upgrade, float stationX)
        {
            // Each call spawns another forge at stationX and adds another stone, so calls within
            // one test stack up inventory rather than starting fresh.
            me.SetCraftingStation(Host.Spawn("forge", new Vector3(stationX, 0f, 0f)).GetComponent<CraftingStation>());
            me.GetInventory().AddItem(Host.Item("Stone", 1));
            if (upgrade != null) me.GetInventory().AddItem(upgrade);
            InventoryGui gui = InventoryGui.instance;
            gui.m_craftRecipe = new Recipe { m_item = ZNetScene.instance.GetPrefab("Wood").GetComponent<ItemDrop>(), m_resources = new[] { Host.Needs("Stone", 1) } };
            gui.m_craftUpgradeItem = upgrade;
            int wood = me.GetInventory().CountItems("$item_wood");
            gui.DoCrafting(me);
            // An upgrade counts as done when the item's quality reaches 2. A craft counts when the
            // wood count rose above what was held before DoCrafting.
            return upgrade != null ? upgrade.m_quality == 2 : me.GetInventory().CountItems("$item_wood") > wood;
        }

        [Fact]
        public void CraftRightGatesCraftingAndUpgradeRightGatesUpgrading()
        {
            Player me = Host.Start();
            PrivateArea ward = Gate.Ward(new MemberPermission { craft = true });
            Assert.True(Crafts(me));
            Assert.False(Upgrades(me));
            // Now only upgrade is granted and craft is left unset, so the two rights are checked
            // separately: crafting is refused and upgrading is allowed.
            Host.SetState(ward, 200L, Gate.State(new MemberPermission { upgrade = true }));
            Assert.False(Crafts(me));
            Assert.True(Upgrades(me));
            Assert.Contains("Advanced Ward: you are not allowed to craft here", me.m_messages);
        }

        [Fact]
        public void StationOutsideTheWardIsNotGated()
        {
            Player me = Host.Start();
            // An empty MemberPermission permits player 100 with no rights, yet crafting at a forge
            // 40 m away, outside the ward, still goes through.
            Gate.Ward(new MemberPermission());
            Assert.True(Crafts(me, stationX: 40f));
        }
    }

    public class DemolishGatingTests
    {
        private static bool Removed(ZNetPeer from, WearNTear wall)
        {
            // Sends RPC_Remove to the wall's ZDO as if it came from that peer. A removed wall is
            // destroyed, and Unity's destroyed objects compare equal to null.
            Host.Receive(from, from.m_uid, Host.Zdo(wall).m_uid, "RPC_Remove", false);
            return wall == null;
        }

        [Fact]
        public void RemovalCheckNeedsTheDemolishRight()
        {
            Player me = Host.Start();
            PrivateArea ward = Gate.Ward(new MemberPermission { build = true });
            Piece wall = Gate.At<Piece>("woodwall", 5f);
            Assert.False(me.CheckCanRemovePiece(wall));
            Assert.Contains("Advanced Ward: you are not allowed to demolish here", me.m_messages);
            Host.SetState(ward, 200L, Gate.State(new MemberPermission { demolish = true }));
            Assert.True(me.CheckCanRemovePiece(wall));
        }

        [Fact]
        public void RemoveRpcNeedsTheSendersDemolishRight()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 200L, new WardState
            {
                members = new[] { new MemberPermission { playerId = 300L }, new MemberPermission { playerId = 400L, demolish = true } }
            });
            // Both players are permitted, but only 400's member entry grants demolish, so the
            // server must judge by the sending peer's player.
            ward.AddPermitted(300L, "Player300");
            ward.AddPermitted(400L, "Player400");
            WearNTear wall = Gate.At<WearNTear>("woodwall", 5f);
            // Order matters: the same wall is reused, so the refused removal has to leave it in
            // place for 400's removal to succeed.
            Assert.False(Removed(Host.PeerOf(300L), wall));
            Assert.True(Removed(Host.PeerOf(400L), wall));
        }

        [Fact]
        public void RemoveRpcFromUnknownPeerIsRefusedOnlyInsideWards()
        {
            Host.Start();
            Gate.Ward();
            // A peer with no known player is refused at x = 5 inside the ward, but may remove a
            // wall at x = 40 outside it.
            ZNetPeer stranger = ZNet.instance.AddPeer(7777L);
            Assert.False(Removed(stranger, Gate.At<WearNTear>("woodwall", 5f)));
            Assert.True(Removed(stranger, Gate.At<WearNTear>("woodwall", 40f)));
        }
    }

    public class ContainerAccessTests
    {
        [Fact]
        public void OpeningAChestInsideAWardNeedsTheOpenContainersRight()
        {
            Host.Start();
            PrivateArea ward = Gate.Ward(new MemberPermission { openContainers = false });
            Container chest = Gate.At<Container>("piece_chest_wood", 3f);
            // Player 100 is permitted without openContainers, so access is denied until the
            // creator's state grants it.
            Assert.False(chest.CheckAccess(100L));
            Host.SetState(ward, 200L, Gate.State(new MemberPermission { openContainers = true }));
            Assert.True(chest.CheckAccess(100L));
        }

        [Fact]
        public void ChestNobodyBuiltIsNotGated()
        {
            Host.Start();
            Gate.Ward(new MemberPermission());
            Assert.True(Gate.At<Container>("piece_chest_wood", 3f, creator: 0L).CheckAccess(100L));
        }
    }
}

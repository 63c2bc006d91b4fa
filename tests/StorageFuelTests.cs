/*
 * Tests three Ward features end to end through the Host harness: members paying build and craft
 * costs from chests in a sharing Ward, the server's handling of chest ownership requests, and
 * refilling of listed fuel burners. Each test starts a fresh session with Host.Start and spawns
 * the Ward and pieces. It then advances frames or injects RPCs and asserts on inventories, ZDO
 * values, owners and the recorded lists m_sent and m_forceSent. Setup and Serve build the shared
 * scenarios, and their arguments change only the one condition a test is about.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedWard.Tests
{
    public class SharedStorageTests
    {
        /// <summary>
        /// Full rights for player 100. AMemberWithoutUseMaterialsIsNotServed swaps this for rights
        /// with build only, so the difference between those tests is the useMaterials flag.
        /// </summary>
        private static MemberPermission Member => new MemberPermission { playerId = 100, build = true, craft = true, useMaterials = true };

        // Player 100 (4 Wood) is a member of player 200's sharing Ward; 200's public chest in it holds 10 Wood.
        private static (Player, Container) Setup(MemberPermission rights, System.Action<Container, WardState> adjust = null)
        {
            Player player = Host.Start();
            player.GetInventory().AddItem(Host.Item("Wood", 4));
            Container chest = Host.Spawn("piece_chest_wood", new Vector3(4f, 0f, 4f)).GetComponent<Container>();
            chest.GetComponent<Piece>().SetCreator(200);
            chest.GetInventory().AddItem(Host.Item("Wood", 10));
            var state = new WardState { sharedStorage = true, members = new[] { rights } };
            // The hook runs after the chest and state exist but before the Ward is spawned with
            // that state, so exclusions and privacy are in place from the start.
            adjust?.Invoke(chest, state);
            Host.SpawnWard(Vector3.zero, 200, state).AddPermitted(100, "Player100");
            // Frames are advanced before returning, so every test asserts only after 1.1 seconds
            // of updates with the Ward and chest in place.
            Host.Frames(1.1f);
            return (player, chest);
        }

        private static Piece Wall()
        {
            Piece wall = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            // The wall's cost is replaced with 12 Wood, so the player's 4 fall short and only the
            // chest's 10 can cover the gap.
            wall.m_resources = new[] { Host.Needs("Wood", 12) };
            return wall;
        }

        private static bool CanBuild(Player player) => player.HaveRequirements(Wall(), Player.RequirementMode.CanBuild);

        /// <summary>
        /// Counts by the item's shared name token, not by prefab name.
        /// </summary>
        private static int Wood(Inventory inventory) => inventory.CountItems("$item_wood");

        [Fact]
        public void BuildingCountsShowsAndPaysTheShortfallFromTheWardChest()
        {
            var (player, chest) = Setup(Member);
            Assert.True(CanBuild(player));
            Text text = new GameObject("requirement").AddComponent<Text>();
            InventoryGui.SetupRequirement(text.transform, Host.Needs("Wood", 12), player, false, 0);
            // 4 carried plus 10 in the chest gives 14 available against 12 needed, so the label
            // shows the combined count rather than 4/12.
            Assert.Equal("14/12", text.text);

            player.SetSelectedPiece(Wall());
            Input.Press(KeyCode.Mouse0);
            Time.Step();
            Assert.Single(Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None));
            // Exactly one wall was placed. The player's 4 Wood went first and the other 8 came
            // from the chest, which leaves 0 carried and 10 - 8 = 2 in the chest.
            Assert.Equal(0, Wood(player.GetInventory()));
            Assert.Equal(2, Wood(chest.GetInventory()));
        }

        [Fact]
        public void CraftingAtAStationInTheWardPaysTheShortfallFromTheWardChest()
        {
            var (player, chest) = Setup(Member);
            // The forge stands at (2, 0, 2), inside the Ward.
            player.SetCraftingStation(Host.Spawn("forge", new Vector3(2f, 0f, 2f)).GetComponent<CraftingStation>());
            InventoryGui.instance.m_craftRecipe = new Recipe
            {
                m_item = ZNetScene.instance.GetPrefab("Resin").GetComponent<ItemDrop>(),
                m_resources = new[] { Host.Needs("Wood", 12) }
            };
            // Crafting Resin for 12 Wood takes the same 4 + 8 split, so the chest again ends with
            // 2.
            InventoryGui.instance.DoCrafting(player);
            Assert.Equal(1, player.GetInventory().CountItems("$item_resin"));
            Assert.Equal(2, Wood(chest.GetInventory()));
        }

        [Fact]
        public void AnExcludedChestIsNotUsed()
        {
            var (player, _) = Setup(Member, (chest, state) =>
                state.excludedContainers = new[] { SharedStorage.Key(Host.Zdo(chest)) });
            Assert.False(CanBuild(player));
        }

        [Fact]
        public void APrivateChestOfAnotherPlayerIsNotUsed()
        {
            // The chest's creator is 200 and the builder is 100, so a private setting hides it
            // from the member.
            var (player, _) = Setup(Member, (chest, state) => chest.m_privacy = Container.PrivacySetting.Private);
            Assert.False(CanBuild(player));
        }

        [Fact]
        public void AMemberWithoutUseMaterialsIsNotServed()
        {
            // The member may build but lacks useMaterials, so only the carried 4 Wood count.
            var (player, _) = Setup(new MemberPermission { playerId = 100, build = true });
            Assert.False(CanBuild(player));
        }
    }

    public class ContainerHandOverTests
    {
        private static readonly Vector3 ChestAt = new Vector3(4f, 0f, 4f);

        /// <summary>
        /// RPCs are matched by the stable hash of the method name, which is what m_methodHash
        /// holds.
        /// </summary>
        private static bool Is(ZRoutedRpc.RoutedRPCData data, string method) => data.m_methodHash == method.GetStableHashCode();

        private static ZDO Chest()
        {
            ZDO chest = Host.Zdo(Host.Spawn("piece_chest_wood", ChestAt).GetComponent<Container>());
            // Creator 100 matches the Ward's creator in every test here that spawns a Ward.
            chest.Set(ZDOVars.s_creator, 100L);
            return chest;
        }

        [Fact]
        public void TheBuilderAsksTheServerForAChestInTheWardItDoesNotOwn()
        {
            Player player = Host.Start(server: false);
            // The Ward's settings as the server stored them on its ZDO.
            Host.Zdo(Host.SpawnWard(Vector3.zero, 100)).Set("AdvancedWard.state", JsonUtility.ToJson(new WardState { sharedStorage = true }));
            ZDO chest = Chest();
            // Another peer, 7777, owns the chest, so the local client cannot change its inventory.
            chest.SetOwner(7777L);
            Host.Frames(2f);
            // With no piece selected, no ownership request is sent even after two seconds.
            Assert.DoesNotContain(ZRoutedRpc.instance.m_sent, d => Is(d, Net.RpcRequestContainer));

            player.SetSelectedPiece(ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>());
            Host.Frames(2f);
            // Selecting a building piece triggers exactly one request. It goes to peer 9999, not
            // to the owner 7777, and carries the chest's ZDOID.
            var request = Assert.Single(ZRoutedRpc.instance.m_sent, d => Is(d, Net.RpcRequestContainer));
            Assert.Equal(9999L, request.m_targetPeerID);
            Assert.Equal(chest.m_uid, request.m_parameters.Read<ZDOID>());
        }

        // Server session: player 200, a member with "use materials" of host 100's sharing Ward,
        // stands at playerAt; host 100's public chest in the Ward is owned by owner.
        private static (ZNetPeer, ZDO) Serve(long owner, Vector3 playerAt)
        {
            Host.Start();
            var state = new WardState { sharedStorage = true, members = new[] { new MemberPermission { playerId = 200, useMaterials = true } } };
            Host.SpawnWard(Vector3.zero, 100, state).AddPermitted(200, "Player200");
            ZNetPeer peer = Host.PeerOf(200);
            // The peer's character ZDO is placed at playerAt. This gives the session player 200's
            // position, which is what decides inside or outside the Ward.
            peer.m_characterID = ZDOMan.instance.CreateNewZDO(playerAt, "Player".GetStableHashCode()).m_uid;
            ZDO chest = Chest();
            chest.SetOwner(owner);
            return (peer, chest);
        }

        [Theory]
        [InlineData(4242L)] // owner offline
        [InlineData(1L)]    // owner is the server itself
        public void TheServerHandsTheChestToAMemberInTheWard(long owner)
        {
            var (peer, chest) = Serve(owner, new Vector3(2f, 0f, 0f));
            // With the owner offline or the server itself, the server gives ownership straight to
            // the requester and force-sends the chest ZDO to that peer.
            Host.Receive(peer, Net.RpcRequestContainer, chest.m_uid);
            Assert.Equal(peer.m_uid, chest.GetOwner());
            Assert.Contains(new KeyValuePair<long, ZDOID>(peer.m_uid, chest.m_uid), ZDOMan.instance.m_forceSent);
        }

        [Fact]
        public void TheServerOrdersAConnectedOwnerToHandTheChestOver()
        {
            var (peer, chest) = Serve(5300L, new Vector3(2f, 0f, 0f));
            // Registering peer 5300 makes the chest's owner a connected client.
            ZNet.instance.AddPeer(5300L, 300L);
            Host.Receive(peer, Net.RpcRequestContainer, chest.m_uid);
            // A connected owner keeps the chest for now. The server sends one hand-over order to
            // 5300, aimed at the chest ZDO, and names the requesting peer as the new owner.
            Assert.Equal(5300L, chest.GetOwner());
            var order = Assert.Single(ZRoutedRpc.instance.m_sent, d => Is(d, Net.RpcHandOverContainer));
            Assert.Equal(5300L, order.m_targetPeerID);
            Assert.Equal(chest.m_uid, order.m_targetZDO);
            Assert.Equal(peer.m_uid, order.m_parameters.Read<long>());
        }

        [Theory]
        [InlineData(true, false)]  // player outside the Ward
        [InlineData(false, true)]  // chest open
        public void ARequestFromOutsideTheWardOrForAnOpenChestChangesNothing(bool outside, bool inUse)
        {
            // (60, 0, 60) is far outside the Ward. The second case keeps the player inside but
            // marks the chest as in use.
            var (peer, chest) = Serve(4242L, outside ? new Vector3(60f, 0f, 60f) : new Vector3(2f, 0f, 0f));
            if (inUse) chest.Set(ZDOVars.s_inUse, 1);
            Host.Receive(peer, Net.RpcRequestContainer, chest.m_uid);
            // Either refusal leaves the owner as 4242, force-sends nothing and orders no
            // hand-over.
            Assert.Equal(4242L, chest.GetOwner());
            Assert.Empty(ZDOMan.instance.m_forceSent);
            Assert.DoesNotContain(ZRoutedRpc.instance.m_sent, d => Is(d, Net.RpcHandOverContainer));
        }

        [Fact]
        public void TheOwnerHandsOverOnlyOnTheServersOrder()
        {
            Host.Start(server: false);
            ZDO chest = Chest();
            ZNetPeer other = ZNet.instance.AddPeer(5555L);
            Host.Receive(other, other.m_uid, chest.m_uid, Net.RpcHandOverContainer, other.m_uid);
            // A hand-over order from an ordinary peer is ignored and the chest stays with owner 1.
            Assert.Equal(1L, chest.GetOwner());
            // The same order arriving through the server peer is obeyed.
            Host.Receive(ZNet.instance.GetServerPeer(), 9999L, chest.m_uid, Net.RpcHandOverContainer, other.m_uid);
            Assert.Equal(other.m_uid, chest.GetOwner());
        }
    }

    public class InfiniteFuelTests
    {
        private static readonly Vector3 Inside = new Vector3(3f, 0f, 3f), Outside = new Vector3(80f, 0f, 0f);

        private static void WardListing(string prefab)
        {
            Host.Start();
            // The Ward lists burner prefabs by name, and only those get fuel.
            Host.SpawnWard(Vector3.zero, 100, new WardState { infiniteFuelStructures = new[] { prefab } });
        }

        private static ZDO Burner(string prefab, Vector3 at) => Host.Zdo(Host.Spawn(prefab, at).GetComponent<ZNetView>());

        private static ItemDrop[] Drops() => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None);

        [Fact]
        public void AListedFirePitInTheWardIsKeptFullAndOneOutsideIsNot()
        {
            WardListing("fire_pit");
            ZDO inside = Burner("fire_pit", Inside), outside = Burner("fire_pit", Outside);
            Host.Frames(2.5f);
            // Within 2.5 seconds the listed pit in the Ward reaches 10 fuel, while the identical
            // pit at (80, 0, 0) stays at 0.
            Assert.Equal(10f, inside.GetFloat(ZDOVars.s_fuel));
            Assert.Equal(0f, outside.GetFloat(ZDOVars.s_fuel));
        }

        [Fact]
        public void AnUnlistedFirePitInTheWardIsNotRefilled()
        {
            WardListing("smelter");
            ZDO pit = Burner("fire_pit", Inside);
            Host.Frames(2.5f);
            // A Ward listing only smelter leaves an unlisted fire pit at 0 fuel.
            Assert.Equal(0f, pit.GetFloat(ZDOVars.s_fuel));
        }

        [Fact]
        public void ASmelterInTheWardDropsNoSuppliedFuel()
        {
            WardListing("smelter");
            Smelter smelter = Host.Spawn("smelter", Inside).GetComponent<Smelter>();
            Host.Frames(2.5f);
            // The refilled smelter holds 20 fuel, yet dropping its items spawns nothing, so fuel
            // supplied by the Ward cannot be turned into items.
            Assert.Equal(20f, Host.Zdo(smelter).GetFloat(ZDOVars.s_fuel));
            smelter.DropAllItems();
            Assert.Empty(Drops());
        }

        [Fact]
        public void ASmelterOutsideTheWardDropsItsFuel()
        {
            WardListing("smelter");
            Smelter smelter = Host.Spawn("smelter", Outside).GetComponent<Smelter>();
            Host.Zdo(smelter).Set(ZDOVars.s_fuel, 5f);
            smelter.DropAllItems();
            // Outside the Ward, 5 stored fuel drops as a single stack of 5.
            Assert.Equal(5, Assert.Single(Drops()).m_itemData.m_stack);
        }
    }
}

/*
 * Lets the local player's builds and crafts draw missing materials from containers inside a Ward.
 * Containers are gathered by a throttled scene scan, then filtered by being a candidate, by Ward
 * coverage, by the Ward rules and privacy, and by being owned here and not open.
 * RequestNearbyOwnership grows that owned set by sending requests that OnServerRequestContainer
 * checks again from ZDO data. The server then ends each request in Transfer, either directly or
 * through HandOver on the current owner. Plan records per-item shortfalls against the player's own
 * inventory, and Pay later removes them from whatever is usable at that moment, stamping
 * LastLocalUse so HandOver declines to give those containers away for a while. Snapshot builds a
 * cached per-Ward list and item totals for display, and Invalidate drops both that cache and the
 * UsableNow cache.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace AdvancedWard
{
    /// <summary>
    /// Shared storage: containers protected by the Ward (they physically exist
    /// inside its area) count, to the player who is served by it, as part of the
    /// material supply.
    ///
    /// Items can only be taken from a container that is loaded and owned by this
    /// client. So a container inside an enabled Ward that the player may use is
    /// handed over: the builder asks the server for it
    /// (AdvancedWard_RequestContainer), the server checks the Ward, that the
    /// player is inside it, the Ward rules and the container privacy, and the
    /// current owner passes ownership on (AdvancedWard_HandOverContainer). The
    /// owner refuses the hand-over while the container is open or was just used.
    ///
    /// Shortfalls are planned once per action and paid from the containers that
    /// are usable at payment time.
    /// </summary>
    internal static class SharedStorage
    {
        /// <summary>
        /// ZDO string key holding each container's own identifier; Ward exclusion lists are matched
        /// against this value.
        /// </summary>
        private const string ContainerIdKey = "AdvancedWard.cid";
        /// <summary>
        /// Seconds between full scene scans in AllContainers.
        /// </summary>
        private const float RescanInterval = 1f;
        /// <summary>
        /// Minimum seconds between two ownership requests for the same container from this client:
        /// a request sent at t=10 blocks the next until t=14.
        /// </summary>
        private const float OwnershipRequestCooldown = 4f;
        /// <summary>
        /// Seconds after this client last removed items from a container during which HandOver
        /// refuses to give it away.
        /// </summary>
        private const float LocalUseGrace = 6f;
        /// <summary>
        /// Metres added to a Ward's extents when the server checks that the requesting player
        /// stands inside it.
        /// </summary>
        private const float PlayerInsideMargin = 4f;

        /// <summary>
        /// Reused by AllContainers: refilled on each scan, and only pruned between scans.
        /// </summary>
        private static readonly List<Container> Containers = new List<Container>();
        /// <summary>
        /// Unscaled time from which the next scan is allowed.
        /// </summary>
        private static float nextScan;

        /// <summary>
        /// Per container ZDO id, the unscaled time this client last removed items from it; written
        /// by RemoveFromContainers, read by HandOver.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastLocalUse = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Per container ZDO id, the unscaled time this client last sent an ownership request for
        /// it.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> LastRequest = new Dictionary<ZDOID, float>();

        // Usable-now cache: the hammer screen asks these questions many times
        // a frame and must not allocate.
        private static int usableFrame = -1;
        /// <summary>
        /// UsableCache is valid only while both the frame and this operation match the current
        /// call.
        /// </summary>
        private static ResourceOperation usableOperation;
        /// <summary>
        /// UsableNow hands out this same instance, so callers that keep the list while other calls
        /// may refill it take a copy first, as RecheckWithSharedStock and Pay do.
        /// </summary>
        private static readonly List<Container> UsableCache = new List<Container>();

        /// <summary>
        /// Snapshot fills this list and TotalsCache and returns both instances directly; totalsWard
        /// and totalsUntil decide when they are rebuilt.
        /// </summary>
        private static readonly List<StorageSource> SourcesCache = new List<StorageSource>();
        private static readonly Dictionary<string, int> TotalsCache = new Dictionary<string, int>(StringComparer.Ordinal);
        private static PrivateArea totalsWard;
        private static float totalsUntil;

        /// <summary>
        /// Enabled stays false until this is true.
        /// </summary>
        internal static bool PatchesReady;

        // Which resource operation the current planning serves.
        internal static ResourceOperation CurrentOperation = ResourceOperation.None;

        /// <summary>
        /// Icon per item shared name, filled lazily by Snapshot; a null entry records an icon
        /// lookup that threw, so it is not tried again.
        /// </summary>
        internal static readonly Dictionary<string, Sprite> Icons = new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// Context published through Active while RecheckWithSharedStock re-runs the original
        /// check: the player's inventory and a copy of the containers usable at that moment.
        /// </summary>
        internal sealed class CountContext
        {
            internal Inventory PlayerInventory;
            internal List<Container> Sources;
        }

        /// <summary>
        /// True only when the patches are ready, the config entry exists and its value is on.
        /// </summary>
        internal static bool Enabled
        {
            get
            {
                return PatchesReady && Plugin.EnableSharedStorage != null && Plugin.EnableSharedStorage.Value;
            }
        }

        /// <summary>
        /// Null outside a recheck; RecheckWithSharedStock sets it and restores the previous value
        /// afterwards.
        /// </summary>
        internal static CountContext Active { get; set; }
        /// <summary>
        /// True while RecheckWithSharedStock is invoking the original method, so a nested call
        /// returns false at once instead of recursing.
        /// </summary>
        internal static bool Reentrant { get; private set; }

        internal static ResourceOperationScope Enter(ResourceOperation operation)
        {
            return new ResourceOperationScope(operation);
        }

        // ------------------------------------------------------- data which exists

        private static List<Container> AllContainers()
        {
            // Unscaled time keeps the one-second rescan independent of Time.timeScale.
            float time = UnityEngine.Time.unscaledTime;
            if (time >= nextScan)
            {
                nextScan = time + RescanInterval;
                Containers.Clear();
                // An unsorted search over the whole scene, which is why it runs at most once per
                // RescanInterval.
                Container[] found = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None);
                for (int i = 0; i < found.Length; i++)
                {
                    Containers.Add(found[i]);
                }
            }
            // Destroyed Unity objects compare equal to null, so containers unloaded since the last
            // scan are dropped on every call, not only on rescans.
            Containers.RemoveAll(delegate (Container container) { return container == null; });
            return Containers;
        }

        internal static void Invalidate()
        {
            // Zero makes the next Snapshot rebuild whatever the current time, and -1 never equals
            // a frame count, so the next UsableNow rebuilds too.
            totalsUntil = 0f;
            usableFrame = -1;
        }

        private static long CreatorOf(ZDO zdo)
        {
            // 0 stands both for a missing ZDO and for a container with no recorded creator;
            // callers treat it as "not player-built".
            return zdo == null ? 0L : zdo.GetLong(ZDOVars.s_creator, 0L);
        }

        internal static bool IsCandidate(Container container)
        {
            // A container qualifies only when active, with an inventory, a valid network view and
            // a non-zero creator, and carrying a Piece but no Ship; ship storage and other storage
            // without a Piece never join.
            if (container == null || !container.isActiveAndEnabled || container.GetInventory() == null)
            {
                return false;
            }
            ZNetView view = GameAccess.ContainerView(container);
            if (view == null || !view.IsValid() || CreatorOf(view.GetZDO()) == 0L)
            {
                return false;
            }
            return view.GetComponent<Ship>() == null && view.GetComponent<Piece>() != null;
        }

        // ------------------------------------------------------- identity per container

        // A key of our own, written once into the container's own persistent
        // data.
        internal static string Key(ZDO zdo)
        {
            // An empty string means the container has not been keyed yet.
            return zdo == null ? string.Empty : zdo.GetString(ContainerIdKey, string.Empty);
        }

        internal static void EnsureKey(Container container)
        {
            ZNetView view = GameAccess.ContainerView(container);
            // Only the owner may write the ZDO, so this does nothing on other clients; an existing
            // key is never replaced, keeping exclusions stable.
            if (view == null || !view.IsValid() || !view.IsOwner() || !string.IsNullOrEmpty(Key(view.GetZDO())))
            {
                return;
            }
            // "N" format gives 32 hex digits without dashes.
            view.GetZDO().Set(ContainerIdKey, Guid.NewGuid().ToString("N"));
        }

        // The policy, from the rules the wardholder wrote.
        internal static bool RuleAllows(
            List<WardInfo> coveringWards,
            ZDO containerZdo,
            Container.PrivacySetting privacy,
            long playerId,
            ResourceOperation operation)
        {
            // Shared by the client checks and the server check; any missing input, or no covering
            // Ward at all, denies.
            if (playerId == 0L || containerZdo == null || coveringWards == null || coveringWards.Count == 0)
            {
                return false;
            }
            long creator = CreatorOf(containerZdo);
            if (creator == 0L)
            {
                return false;
            }
            string key = Key(containerZdo);
            // Every covering Ward must share its storage, keep this container in,
            // and let the player use materials for this operation.
            foreach (WardInfo ward in coveringWards)
            {
                WardState state = ward.State;
                if (!state.sharedStorage || state.IsContainerExcluded(key))
                {
                    return false;
                }
                if (!WardAccess.Has(ward, playerId, p =>
                    p.useMaterials && WardAccess.OperationAllowed(p, operation)))
                {
                    return false;
                }
            }
            // Private containers serve only their creator, Public ones anyone who passed the Ward
            // checks, and every other privacy value is refused.
            switch (privacy)
            {
                case Container.PrivacySetting.Private:
                    return (creator == playerId);
                case Container.PrivacySetting.Public:
                    return true;
                default:
                    return false;
            }
        }

        internal static bool CanPlayerUseContainer(Container container, long playerId, ResourceOperation operation)
        {
            if (!Enabled || playerId == 0L || !IsCandidate(container))
            {
                return false;
            }
            ZNetView view = GameAccess.ContainerView(container);
            // Every active Ward over the container's own position is collected, and RuleAllows
            // requires all of them to agree.
            IEnumerable<WardInfo> wards = WardAccess.ActiveWardsAt(container.transform.position);
            return RuleAllows(new List<WardInfo>(wards), view.GetZDO(),
                container.m_privacy, playerId, operation);
        }

        private static List<WardInfo> WardsServingPlayer(Player player, ResourceOperation operation)
        {
            // All-or-nothing: if any Ward over the player does not share storage or lacks the
            // permission, the player is treated as served by no Ward.
            long playerId = player.GetPlayerID();
            var wards = new List<WardInfo>(WardAccess.ActiveWardsAt(player.transform.position));
            foreach (WardInfo ward in wards)
            {
                if (!ward.State.sharedStorage || !WardAccess.Has(ward, playerId,
                    p => p.useMaterials && WardAccess.OperationAllowed(p, operation)))
                {
                    // A fresh empty list, which callers read as "no serving Ward".
                    return new List<WardInfo>();
                }
            }
            return wards;
        }

        // Containers we may really draw from at this moment: loaded by this very
        // client, owned here so the game may write to them, not held open. The
        // first two are physical facts; the rest are policy.
        internal static List<Container> UsableNow(Player player, ResourceOperation operation)
        {
            // One fill per frame and operation; a call in the same frame with another operation
            // rebuilds and replaces the cached list.
            if (usableFrame == UnityEngine.Time.frameCount && usableOperation == operation)
            {
                return UsableCache;
            }
            usableFrame = UnityEngine.Time.frameCount;
            usableOperation = operation;
            UsableCache.Clear();
            // The frame and operation are stored before these early exits, so an empty result is
            // also cached for the rest of the frame.
            if (!Enabled || player == null || operation == ResourceOperation.None)
            {
                return UsableCache;
            }
            List<WardInfo> wards = WardsServingPlayer(player, operation);
            if (wards.Count == 0)
            {
                return UsableCache;
            }
            long playerId = player.GetPlayerID();
            foreach (Container container in AllContainers())
            {
                // The container must lie inside at least one Ward that serves the player;
                // CanPlayerUseContainer then checks every Ward over the container itself.
                if (!wards.Any(ward => ward.Covers(container.transform.position)))
                {
                    continue;
                }
                ZNetView view = GameAccess.ContainerView(container);
                // Ownership and open state are tested before the policy check, which builds a new
                // Ward list per container.
                if (view == null || !view.IsValid() || !view.IsOwner() || GameAccess.ContainerInUse(container)
                    || !CanPlayerUseContainer(container, playerId, operation))
                {
                    continue;
                }
                GameAccess.RefreshContainer(container); // fresh truth only when used
                UsableCache.Add(container);
            }
            return UsableCache;
        }

        // ----------------------------------------------------------- the mechanism

        // Called on the builder's client: ask for ownership of every nearby
        // container this player is allowed to use, asynchronously.
        internal static void RequestNearbyOwnership(Player player)
        {
            if (!Enabled || player == null)
            {
                return;
            }
            // ResourceOperation.None is passed for the Ward check here, as on the server, since
            // the request is not tied to one action.
            List<WardInfo> wards = WardsServingPlayer(player, ResourceOperation.None);
            if (wards.Count == 0)
            {
                return;
            }
            long playerId = player.GetPlayerID();
            float now = UnityEngine.Time.unscaledTime;
            foreach (Container container in AllContainers())
            {
                if (!wards.Any(ward => ward.Covers(container.transform.position)))
                {
                    continue;
                }
                ZNetView view = GameAccess.ContainerView(container);
                if (view == null || !view.IsValid())
                {
                    continue;
                }
                // A container already owned here needs no request; it only gets its key.
                if (view.IsOwner())
                {
                    // Ours: name it now, while the player is here, so it can
                    // still be handed over after it is left.
                    EnsureKey(container);
                    continue;
                }
                ZDOID id = view.GetZDO().m_uid;
                // Example: last request at t=20.0, now t=22.5, difference 2.5 < 4, so skipped.
                if (LastRequest.TryGetValue(id, out float last) && now - last < OwnershipRequestCooldown)
                {
                    continue;
                }
                // Open containers are skipped here; the server and the owner refuse them as well.
                if (GameAccess.ContainerInUse(container))
                {
                    continue;
                }
                // May the player use this container? The server checks again with
                // its own data before giving anything away.
                if (!CanPlayerUseContainer(container, playerId, ResourceOperation.None))
                {
                    continue;
                }
                // The time is stored before sending, so a request the server refuses without reply
                // is still rate limited.
                LastRequest[id] = now;
                Net.SendToServer(Net.RpcRequestContainer, id);
            }
        }

        // Server side: a client asked for the owner of container X.
        internal static void OnServerRequestContainer(long sender, ZDOID containerId)
        {
            // Works from the ZDO and the prefab, so the container needs no loaded instance on the
            // server.
            if (!Net.IsServer || !Enabled || ZDOMan.instance == null || ZNetScene.instance == null)
            {
                return;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(containerId);
            if (zdo == null || !zdo.IsValid())
            {
                return;
            }
            long currentOwner = zdo.GetOwner();
            // The requester already owns it; nothing to do.
            if (currentOwner == sender)
            {
                return;
            }
            // The sender is a peer id; the player id and position are looked up from it, and
            // either missing refuses the request.
            long playerId = Net.PlayerIdOf(sender);
            Vector3? playerPosition = Net.PositionOf(sender);
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
            // The privacy passed to RuleAllows below is taken from this prefab's Container
            // component.
            Container container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
            if (playerId == 0L || playerPosition == null || container == null
                || prefab.GetComponent<Ship>() != null || prefab.GetComponent<Piece>() == null)
            {
                Plugin.LogDebug($"Container request from peer {sender} refused: unknown player or not a player-built container.");
                return;
            }
            // The player must stand inside a Ward covering the container, and
            // the Ward rules and the container privacy must allow the use.
            var wards = new List<WardInfo>(WardAccess.ActiveWardsFromZdos(zdo.GetPosition()));
            // Example: a circular Ward of radius 10 accepts a player less than 14 m from its
            // centre, measured horizontally.
            if (!wards.Any(ward => ward.Covers(playerPosition.Value, PlayerInsideMargin)))
            {
                Plugin.LogDebug($"Container request from player {playerId} refused: player is not inside the Ward.");
                return;
            }
            if (!RuleAllows(wards, zdo, container.m_privacy, playerId, ResourceOperation.None))
            {
                Plugin.LogDebug($"Container request from player {playerId} refused by Ward rules.");
                return;
            }
            // The shared in-use flag set to 1 means someone has the container open.
            if (zdo.GetInt(ZDOVars.s_inUse, 0) == 1)
            {
                return; // somebody is looking at it right now; try again later
            }
            // Without an online owner the server transfers directly; otherwise
            // the current owner performs the hand-over.
            bool ownerOnline = currentOwner != 0L
                && (currentOwner == ZNet.GetUID() || ZNet.instance.IsConnected(currentOwner));
            // The owner counts as online when it is the server itself or a connected peer; owner 0
            // counts as offline.
            if (!ownerOnline)
            {
                Transfer(zdo, sender); // nobody to hand over from
                return;
            }
            // The server owns the container: hand it over locally if an instance is loaded here,
            // otherwise transfer the ZDO directly.
            if (currentOwner == ZNet.GetUID())
            {
                GameObject instance = ZNetScene.instance.FindInstance(containerId);
                Container local = instance != null ? instance.GetComponentInChildren<Container>() : null;
                if (local == null)
                {
                    Transfer(zdo, sender);
                    return;
                }
                HandOver(local, sender);
                return;
            }
            // Ask the current owner to hand the container over
            // (HandOverContainer, on the owner's machine).
            ZRoutedRpc.instance.InvokeRoutedRPC(currentOwner, containerId,
                Net.RpcHandOverContainer, sender);
        }

        // Registers the hand-over RPC on a container; only the server may order it.
        internal static void RegisterContainer(Container container)
        {
            // The handler is registered per network view and captures this container for the
            // hand-over.
            ZNetView view = GameAccess.ContainerView(container);
            if (view == null || view.GetZDO() == null)
            {
                return;
            }
            view.Register<long>(Net.RpcHandOverContainer, delegate (long sender, long requester)
            {
                // Any sender other than the server is refused and logged.
                if (sender != Net.ServerUid())
                {
                    Plugin.LogWarning($"Ignored container hand-over ordered by peer {sender} (not the server).");
                    return;
                }
                HandOver(container, requester);
            });
            // Keys the container on registration too, which takes effect only where this client
            // owns it.
            EnsureKey(container);
        }

        // Only the container owner executes this.
        private static void HandOver(Container container, long requester)
        {
            ZNetView view = GameAccess.ContainerView(container);
            // Runs only on the owner; a request naming this very client is ignored.
            if (view == null || !view.IsValid() || !view.IsOwner() || requester == ZNet.GetUID())
            {
                return;
            }
            // A wagon in use counts as the container being open.
            if (container.IsInUse() || (container.m_wagon != null && container.m_wagon.InUse()))
            {
                return; // somebody opened it since the request left
            }
            // Example: items removed at t=100 mean hand-overs are refused until t=106.
            if (LastLocalUse.TryGetValue(view.GetZDO().m_uid, out float lastUse)
                && UnityEngine.Time.unscaledTime - lastUse < LocalUseGrace)
            {
                return;
            }
            // Keys the container before ownership leaves, while this client can still write it.
            EnsureKey(container);
            Transfer(view.GetZDO(), requester);
        }

        private static void Transfer(ZDO zdo, long peer)
        {
            // Pushes the ZDO to the peer, then makes that peer its owner.
            ZDOMan.instance.ForceSendZDO(peer, zdo.m_uid);
            zdo.SetOwner(peer);
            Plugin.LogDebug($"Container {zdo.m_uid} handed to peer {peer} for shared Ward materials.");
        }

        // -------------------------------------------------------- bulk amounts

        // Runs the original check with the planning context (the player's own
        // inventory plus the containers usable now) set.
        internal static bool RecheckWithSharedStock(
            MethodBase original, Player player, object[] args, ResourceOperation operation)
        {
            // Returns false whenever the shared stock is not applied: nested call, disabled, not
            // the local player, or no usable container.
            if (Reentrant || !Enabled || original == null || player == null
                || player != Player.m_localPlayer)
            {
                return false;
            }
            List<Container> sources = UsableNow(player, operation);
            if (sources.Count == 0)
            {
                return false;
            }
            CountContext previous = Active;
            // Sources are copied so that any UsableNow refill during the original call cannot
            // change this context.
            Active = new CountContext { PlayerInventory = player.GetInventory(), Sources = new List<Container>(sources) };
            Reentrant = true;
            try
            {
                // A result that is not a bool counts as false.
                return original.Invoke(player, args) is bool result && result;
            }
            catch (Exception e)
            {
                Plugin.LogWarning("Shared requirement check failed: " + e.GetBaseException().Message);
                return false;
            }
            finally
            {
                // Runs even after an exception: Active gets its previous value back and Reentrant
                // is cleared.
                Active = previous;
                Reentrant = false;
            }
        }

        // One action, planned once: what the player's own inventory lacks.
        internal static ShortfallPlan Plan(
            Player player, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
        {
            // Needs CurrentOperation to be set for the action; with None nothing is planned.
            ResourceOperation operation = CurrentOperation;
            if (!Enabled || operation == ResourceOperation.None || player == null || player != Player.m_localPlayer
                || requirements == null || player.NoCostCheat())
            {
                return null;
            }
            CraftingStation station = player.GetCurrentCraftingStation();
            Inventory inventory = player.GetInventory();
            var needed = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (Piece.Requirement req in requirements)
            {
                if (req == null || req.m_resItem == null || req.m_resItem.m_itemData?.m_shared == null
                    || (station != null ? station.m_upgrader != req.m_upgraderResource : req.m_upgraderResource))
                {
                    continue;
                }
                // Example: 3 per craft at this quality with multiplier 2 gives 6.
                int amount = req.GetAmount(qualityLevel) * multiplier;
                if (amount <= 0)
                {
                    continue;
                }
                string key = req.m_resItem.m_itemData.m_shared.m_name;
                // The same item listed by several requirements is summed under one name.
                int have; needed.TryGetValue(key, out have);
                needed[key] = have + amount;
            }
            var plan = new ShortfallPlan { Operation = operation };
            foreach (KeyValuePair<string, int> want in needed)
            {
                int local = inventory.CountItems(want.Key, itemQuality, true);
                if (local < want.Value)
                {
                    // Example: 10 needed and 4 in the inventory gives a shortfall of 6.
                    plan.Items.Add(new Shortfall { Name = want.Key, Amount = want.Value - local, ItemQuality = itemQuality });
                }
            }
            // Null means the player's own inventory covers everything.
            return plan.Items.Count > 0 ? plan : null;
        }

        // Pays one action's plan. Containers are asked again at payment time:
        // the user may have opened one between planning and payment.
        internal static void Pay(Player player, ShortfallPlan plan)
        {
            if (plan == null || player == null)
            {
                return;
            }
            // Copied because UsableNow returns the shared cache list.
            var sources = new List<Container>(UsableNow(player, plan.Operation));
            foreach (Shortfall shortfall in plan.Items)
            {
                // A remainder is only logged; the action is not undone here.
                int rest = RemoveFromContainers(sources, shortfall.Name, shortfall.Amount, shortfall.ItemQuality);
                if (rest > 0)
                {
                    Plugin.LogWarning($"Shared Ward storage was {rest} x {shortfall.Name} short when paying ({plan.Operation}).");
                }
            }
            // Drops the caches so displays and checks see the removal.
            Invalidate();
        }

        /// <summary>
        /// Takes greedily in list order and returns how many could not be found, 0 when the amount
        /// was fully paid.
        /// </summary>
        private static int RemoveFromContainers(List<Container> sources, string name, int amount, int itemQuality)
        {
            foreach (Container source in sources)
            {
                if (amount <= 0)
                {
                    break;
                }
                Inventory inventory = source != null ? source.GetInventory() : null;
                ZNetView view = GameAccess.ContainerView(source);
                if (inventory == null || view == null || !view.IsValid() || !view.IsOwner()
                    || GameAccess.ContainerInUse(source))
                {
                    continue;
                }
                bool removed = false;
                // Iterates a copy because RemoveItem changes the inventory's list.
                foreach (ItemDrop.ItemData item in inventory.GetAllItems().ToArray())
                {
                    if (amount <= 0)
                    {
                        break;
                    }
                    if (item?.m_shared == null || item.m_stack <= 0 || !string.Equals(item.m_shared.m_name, name, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // A negative itemQuality matches any quality.
                    if (itemQuality >= 0 && item.m_quality != itemQuality)
                    {
                        continue;
                    }
                    // Items from a lower world level are skipped, the same rule Snapshot applies
                    // to its totals.
                    if (item.m_worldLevel < Game.m_worldLevel)
                    {
                        continue;
                    }
                    // Example: 7 needed from a stack of 5 takes 5, and the remaining 2 come from
                    // later stacks or containers.
                    int take = Math.Min(amount, item.m_stack);
                    if (inventory.RemoveItem(item, take))
                    {
                        amount -= take;
                        removed = true;
                    }
                }
                if (removed)
                {
                    // Stamped only when something was taken, starting the LocalUseGrace window for
                    // HandOver.
                    LastLocalUse[view.GetZDO().m_uid] = UnityEngine.Time.unscaledTime;
                }
            }
            return amount;
        }

        // --------------------------------------------------------------- display

        // One Ward, one pass: sources and totals come from the same pass of
        // the same usability prediction.
        internal static void Snapshot(
            PrivateArea ward, long viewerId, out List<StorageSource> sources, out Dictionary<string, int> totals)
        {
            // Rebuilt when the Ward changes or 0.75 s have passed; otherwise the same cached
            // collections are returned.
            if (ward != totalsWard || UnityEngine.Time.unscaledTime >= totalsUntil)
            {
                totalsWard = ward;
                totalsUntil = UnityEngine.Time.unscaledTime + 0.75f;
                SourcesCache.Clear();
                TotalsCache.Clear();
                WardInfo info = WardAccess.Get(ward);
                if (info != null)
                {
                    WardState state = info.State;
                    foreach (Container container in AllContainers())
                    {
                        if (!IsCandidate(container) || !info.Covers(container.transform.position))
                        {
                            continue;
                        }
                        ZNetView view = GameAccess.ContainerView(container);
                        // Empty when the container was never keyed by an owner.
                        string key = Key(view.GetZDO());
                        var source = new StorageSource
                        {
                            Container = container,
                            Key = key,
                            Label = Label(container),
                            Excluded = state.IsContainerExcluded(key),
                            UsableByViewer = CanPlayerUseContainer(container, viewerId, ResourceOperation.None),
                            Ready = view.IsOwner() && !GameAccess.ContainerInUse(container)
                        };
                        SourcesCache.Add(source);
                        // Every covered candidate is listed; only usable, non-excluded ones add to
                        // the totals.
                        if (source.Excluded || !source.UsableByViewer)
                        {
                            continue; // listed, shown as unusable, but not counted for the viewer
                        }
                        foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                        {
                            // Empty stacks, nameless items and items from a lower world level are
                            // not counted.
                            if (item?.m_shared == null || item.m_stack <= 0
                                || string.IsNullOrEmpty(item.m_shared.m_name) || item.m_worldLevel < Game.m_worldLevel)
                            {
                                continue;
                            }
                            TotalsCache.TryGetValue(item.m_shared.m_name, out int existing);
                            TotalsCache[item.m_shared.m_name] = existing + item.m_stack;
                            if (!Icons.ContainsKey(item.m_shared.m_name))
                            {
                                // An icon lookup that throws is stored as null so it is not tried
                                // again.
                                try { Icons[item.m_shared.m_name] = item.GetIcon(); }
                                catch { Icons[item.m_shared.m_name] = null; }
                            }
                        }
                    }
                }
            }
            sources = SourcesCache;
            totals = TotalsCache;
        }

        private static string Label(Container container)
        {
            // Example: a cart named "Chest" at (12.4, 30.6, -5.2) gives "Chest (cart)  @ 12, 31,
            // -5"; invariant culture keeps the number format stable.
            string name = string.IsNullOrWhiteSpace(container.m_name) ? GameAccess.PrefabName(container) : GameAccess.Localize(container.m_name);
            if (container.m_wagon != null)
            {
                name += " (cart)";
            }
            Vector3 position = container.transform.position;
            return string.Format(CultureInfo.InvariantCulture, "{0}  @ {1:0}, {2:0}, {3:0}", name, position.x, position.y, position.z);
        }
    }
}

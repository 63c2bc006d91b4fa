using System;
using System.Linq;
using UnityEngine;

namespace AdvancedWard
{
    internal enum ResourceOperation
    {
        None,
        Build,
        Craft,
        Upgrade,
        Storage
    }

    /// <summary>
    /// Stored as an int in WardState.shape. Circle is the game's own round area.
    /// </summary>
    internal enum WardShape
    {
        Circle = 0,
        Square = 1,
        Rectangle = 2
    }

    /// <summary>The rights of one permitted player on a Ward.</summary>
    [Serializable]
    internal sealed class MemberPermission
    {
        public long playerId;
        public bool build;
        public bool demolish;
        public bool craft;
        public bool upgrade;
        public bool useMaterials;
        public bool openContainers;

        internal static MemberPermission None()
        {
            return new MemberPermission();
        }

        // The creator's rights.
        internal static MemberPermission All()
        {
            return new MemberPermission { build = true, demolish = true, craft = true, upgrade = true, useMaterials = true, openContainers = true };
        }
    }

    /// <summary>
    /// A Ward's settings, kept as JSON on its ZDO. Only the server writes them, through
    /// OnServerSetState.
    /// </summary>
    [Serializable]
    internal sealed class WardState
    {
        private const string StateKey = "AdvancedWard.state";

        public int shape;
        // Circle radius or half side of a square; 0 means the Ward's own radius.
        public float radius;
        // Half lengths of a rectangle; 0 means the Ward's own radius.
        public float sizeX;
        public float sizeZ;
        public bool protectStructures;
        public bool sharedStorage;
        public string[] infiniteFuelStructures = new string[0];
        public string[] excludedContainers = new string[0];
        public MemberPermission[] members = new MemberPermission[0];

        // 100 while the setting is not bound yet.
        internal static float MaxSize
        {
            get { return Plugin.MaxWardSize != null ? Plugin.MaxWardSize.Value : 100f; }
        }

        // A Ward with no state, or unreadable text, gets the defaults.
        internal static WardState Read(ZDO zdo)
        {
            string json = zdo != null && zdo.IsValid() ? zdo.GetString(StateKey, string.Empty) : string.Empty;
            if (string.IsNullOrEmpty(json)) return new WardState();
            try
            {
                return JsonUtility.FromJson<WardState>(json) ?? new WardState();
            }
            catch (Exception)
            {
                return new WardState();
            }
        }

        internal bool AnyInfiniteFuel
        {
            get { return infiniteFuelStructures != null && infiniteFuelStructures.Length > 0; }
        }

        // Case-insensitive, as FuelKeeper collects prefab names.
        internal bool HasInfiniteFuelFor(string prefab)
        {
            return infiniteFuelStructures != null
                && infiniteFuelStructures.Any(name => string.Equals(name, prefab, StringComparison.OrdinalIgnoreCase));
        }

        internal bool IsContainerExcluded(string key)
        {
            return !string.IsNullOrEmpty(key) && excludedContainers != null && excludedContainers.Contains(key);
        }

        // A permitted player with no entry of his own has the rights the game gives him; the
        // creator grants useMaterials.
        internal MemberPermission GetPermission(long playerId)
        {
            MemberPermission own = members?.FirstOrDefault(member => member != null && member.playerId == playerId);
            return own ?? new MemberPermission { playerId = playerId, build = true, demolish = true, craft = true, upgrade = true, openContainers = true };
        }

        // Server: the creator's new settings for his Ward. The sender hears the outcome.
        internal static void OnServerSetState(long sender, ZDOID ward, string json)
        {
            if (!Net.IsServer) return;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(ward) : null;
            if (zdo == null || !zdo.IsValid() || WardAccess.WardPrefabRadius(zdo.GetPrefab()) <= 0f)
            {
                Net.Notify(sender, "Advanced Ward: Ward not found");
                return;
            }
            long playerId = Net.PlayerIdOf(sender);
            if (playerId == 0L || zdo.GetLong(ZDOVars.s_creator, 0L) != playerId)
            {
                Net.Notify(sender, "Advanced Ward: only the creator can change this Ward");
                return;
            }
            WardState state;
            try { state = JsonUtility.FromJson<WardState>(json); }
            catch (Exception) { state = null; }
            if (state == null)
            {
                Net.Notify(sender, "Advanced Ward: unreadable settings");
                return;
            }
            state.shape = Mathf.Clamp(state.shape, (int)WardShape.Circle, (int)WardShape.Rectangle);
            state.radius = Mathf.Clamp(state.radius, 0f, MaxSize);
            state.sizeX = Mathf.Clamp(state.sizeX, 0f, MaxSize);
            state.sizeZ = Mathf.Clamp(state.sizeZ, 0f, MaxSize);
            WardInfo foreign = WardAccess.ForeignWardOverlapping(WardInfo.FromZdo(zdo, state), playerId);
            if (foreign != null)
            {
                Net.Notify(sender, "Advanced Ward: the area would overlap the Ward of " + foreign.CreatorName);
                return;
            }
            zdo.Set(StateKey, JsonUtility.ToJson(state));
            Net.Notify(sender, "Advanced Ward: settings saved");
        }
    }
}

/*
 * Tests how ward state is stored, checked by the server and turned into an area, and how wards are
 * tracked and drawn. Host.SetState sends a WardState on behalf of a player id. The server accepts
 * it only from the creator, refuses areas meeting another player's ward, cuts sizes to
 * Plugin.MaxWardSize and notifies a refused sender. A ward without usable state keeps a 32 m
 * circle, and IsInside's second argument widens any area by a margin.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace AdvancedWard.Tests
{
    internal static class Wards
    {
        /// <summary>
        /// radius is the circle's radius or the square's half side; sizeX and sizeZ are the
        /// rectangle's half extents along the ward's own x and z axes.
        /// </summary>
        internal static WardState Shape(WardShape shape, float radius, float sizeX = 0f, float sizeZ = 0f) =>
            new WardState { shape = (int)shape, radius = radius, sizeX = sizeX, sizeZ = sizeZ };

        internal static Vector3 At(float x, float z) => new Vector3(x, 0f, z);

        // The server sent AdvancedWard_Notice to this peer.
        internal static bool Noticed(long peer) =>
            ZRoutedRpc.instance.m_sent.Any(d => d.m_targetPeerID == peer && d.m_methodHash == Net.RpcNotice.GetStableHashCode());
    }

    public class WardSettingsTests
    {
        [Fact]
        public void CreatorsStateIsStoredAndShapesTheArea()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 100L);
            // Point (28, 28) is 39.6 m from the centre, so it lies outside the default 32 m circle
            // but inside a square of half side 30.
            Assert.False(ward.IsInside(Wards.At(28f, 28f), 0f));
            Host.SetState(ward, 100L, Wards.Shape(WardShape.Square, 30f));
            Assert.True(ward.IsInside(Wards.At(28f, 28f), 0f));
        }

        [Fact]
        public void ServerRefusesOthersAndOverlapsAndCutsSizes()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 100L);
            PrivateArea foreign = Host.SpawnWard(Wards.At(70f, 0f), 200L);

            // Player 300 is not the creator, so the state is refused, the area stays round and 300
            // gets a notice.
            Host.SetState(ward, 300L, Wards.Shape(WardShape.Square, 30f));
            Assert.False(ward.IsInside(Wards.At(28f, 28f), 0f));
            Assert.True(Wards.Noticed(Host.PeerOf(300L).m_uid));

            // A half side of 40 reaches the other player's round area, which starts at x = 38.
            Host.SetState(ward, 100L, Wards.Shape(WardShape.Square, 40f));
            Assert.False(ward.IsInside(Wards.At(28f, 28f), 0f));

            ZNetScene.instance.Destroy(foreign.gameObject);
            Plugin.MaxWardSize.Value = 50f;
            // With the foreign ward gone, a circle of radius 80 is cut to 50, so x = 49 is inside
            // and x = 51 is outside.
            try { Host.SetState(ward, 100L, Wards.Shape(WardShape.Circle, 80f)); }
            finally { Plugin.MaxWardSize.Value = 100f; }
            Assert.True(ward.IsInside(Wards.At(49f, 0f), 0f));
            Assert.False(ward.IsInside(Wards.At(51f, 0f), 0f));

            // A Ward left at its own 32 m radius reaches past a smaller MaxWardSize, and is found.
            Host.SpawnWard(Wards.At(50f, 0f), 200L);
            Plugin.MaxWardSize.Value = 20f;
            // The ward at x = 50 reaches in to x = 18 and the requested circle of 20 reaches out
            // to x = 20, so the request is refused and the 50 m radius remains.
            try { Host.SetState(ward, 100L, Wards.Shape(WardShape.Circle, 20f)); }
            finally { Plugin.MaxWardSize.Value = 100f; }
            Assert.True(ward.IsInside(Wards.At(49f, 0f), 0f));
        }

        [Fact]
        public void UnreadableStoredStateFallsBackToTheRoundArea()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 100L, Wards.Shape(WardShape.Square, 30f));
            // Corrupt JSON under the state key makes the ward fall back to its 32 m circle, so
            // (28, 28) drops out and (31, 0) is inside.
            Host.Zdo(ward).Set("AdvancedWard.state", "{ not json");
            Assert.False(ward.IsInside(Wards.At(28f, 28f), 0f));
            Assert.True(ward.IsInside(Wards.At(31f, 0f), 0f));
        }
    }

    public class WardTrackingTests
    {
        [Fact]
        public void WardIsForgottenWhenUnloadedAndFoundAgainFromItsZdo()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Wards.At(10f, 0f), 100L, Wards.Shape(WardShape.Square, 30f));
            Vector3 corner = Wards.At(38f, 28f);
            Assert.True(ward.IsInside(corner, 0f));
            Assert.Single(WardAccess.ActiveWardsAt(corner));

            Object.Destroy(ward.gameObject);
            Assert.Empty(WardAccess.ActiveWardsAt(corner));

            // After 2.5 simulated seconds the ward is tracked again from its ZDO with its square
            // area, and player 300 still may not build there.
            Host.Frames(2.5f);
            Assert.Single(WardAccess.ActiveWardsAt(corner));
            Assert.False(WardAccess.AllowedAt(corner, 300L, p => p.build));
        }
    }

    public class WardAreaTests
    {
        [Fact]
        public void AreaFollowsShapeYawAndMargin()
        {
            Host.Start();
            PrivateArea circle = Host.SpawnWard(Wards.At(-100f, 0f), 100L, Wards.Shape(WardShape.Circle, 20f));
            // x = -81 is 19 m from the centre, so it is inside; x = -79 is 21 m away and outside
            // until a 2 m margin takes it in.
            Assert.True(circle.IsInside(Wards.At(-81f, 0f), 0f));
            Assert.False(circle.IsInside(Wards.At(-79f, 0f), 0f));
            Assert.True(circle.IsInside(Wards.At(-79f, 0f), 2f));

            PrivateArea square = Host.SpawnWard(Vector3.zero, 100L, Wards.Shape(WardShape.Square, 20f), yaw: 45f);
            // Turned 45 degrees, the point (25, 0) is about 17.7 m off on both ward axes, which is
            // inside. The point (18, 18) is about 25.5 m off on one axis, which is outside.
            Assert.True(square.IsInside(Wards.At(25f, 0f), 0f));
            Assert.False(square.IsInside(Wards.At(18f, 18f), 0f));

            // Yaw 90 turns the Ward's x axis (30 m) onto the world z axis.
            PrivateArea rect = Host.SpawnWard(Wards.At(100f, 0f), 100L, Wards.Shape(WardShape.Rectangle, 0f, 30f, 10f), yaw: 90f);
            // (108, 28) is 8 m off across the narrow side and 28 m along the long one. (112, 0) is
            // 12 m across, past 10, until a 3 m margin admits it.
            Assert.True(rect.IsInside(Wards.At(108f, 28f), 0f));
            Assert.False(rect.IsInside(Wards.At(112f, 0f), 0f));
            Assert.True(rect.IsInside(Wards.At(112f, 0f), 3f));
        }
    }

    public class AreaMarkerTests
    {
        [Fact]
        public void CircleMarkerDrawsAtTheWardsRadius()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Wards.At(5f, 5f), 100L, Wards.Shape(WardShape.Circle, 20f));
            Host.Frames(0.3f);
            CircleProjector projector = ward.GetComponentInChildren<CircleProjector>();
            Assert.Equal(20f, projector.m_radius);
            Transform marker = projector.transform;
            Assert.True(marker.childCount >= 8);
            for (int i = 0; i < marker.childCount; i++)
                Assert.Equal(20f, Vector3.Distance(marker.GetChild(i).position, ward.transform.position), 3);
        }

        [Fact]
        public void RectangleMarkerLiesOnTheRotatedPerimeterOnTheGround()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(new Vector3(5f, 4f, 5f), 100L, Wards.Shape(WardShape.Rectangle, 0f, 30f, 10f), yaw: 30f);
            Host.Frames(0.3f);
            Transform marker = ward.GetComponentInChildren<CircleProjector>().transform;
            Assert.True(marker.childCount >= 8);
            Quaternion back = Quaternion.Inverse(Quaternion.Euler(0f, 30f, 0f));
            for (int i = 0; i < marker.childCount; i++)
            {
                Vector3 at = marker.GetChild(i).position;
                // The ward stands at y = 4, yet every marker point lies at y = 0. Undoing the 30
                // degree yaw and dividing by the half extents 30 and 10 must put each point on the
                // edge, at value 1.
                Assert.Equal(0f, at.y, 3);
                Vector3 local = back * (at - new Vector3(5f, 0f, 5f));
                float edge = Mathf.Max(Mathf.Abs(local.x) / 30f, Mathf.Abs(local.z) / 10f);
                Assert.Equal(1f, edge, 3);
            }
        }
    }

    public class RoutedSenderTests
    {
        [Fact]
        public void ServerTakesTheSenderFromTheConnection()
        {
            Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, 200L);
            ZNetPeer creator = Host.PeerOf(200L), other = Host.PeerOf(300L);
            // Peer 300 sends the request naming the creator's peer as sender. The server goes by
            // the connection instead, refuses the request and notifies 300.
            Host.Receive(other, creator.m_uid, ZDOID.None, Net.RpcSetWardState,
                Host.Zdo(ward).m_uid, JsonUtility.ToJson(Wards.Shape(WardShape.Square, 30f)));
            Assert.False(ward.IsInside(Wards.At(28f, 28f), 0f));
            Assert.True(Wards.Noticed(other.m_uid));
        }
    }

    public class NoticeTests
    {
        [Fact]
        public void ClientShowsOnlyTheServersNotices()
        {
            Player player = Host.Start(server: false);
            // Peer 9999 is the server's connection, while 7000, tied to player 300, is a player
            // whose notice the client ignores.
            Host.Receive(ZNet.instance.GetPeer(9999L), Net.RpcNotice, "from server");
            Host.Receive(ZNet.instance.AddPeer(7000L, 300L), Net.RpcNotice, "from a player");
            Assert.Equal(new[] { "from server" }, player.m_messages);
        }
    }
}

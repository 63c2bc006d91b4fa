/*
 * Drives the Ward settings panel through its Jotunn GUI widgets: opening it with Shift + E,
 * previewing a shape and radius change, saving it to the Ward's ZDO and closing it. A member with
 * useMaterials sees a read-only storage view, and the panel closes when that right is lost or the
 * player leaves the area. Widgets are found by GameObject name under GUIManager.CustomGUIFront,
 * and an open panel is detected through GUIManager.InputBlocked.
 */
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AdvancedWard.Tests
{
    public class WardPanelTests
    {
        private static T Widget<T>(string name) => Find(GUIManager.CustomGUIFront.transform, name).GetComponent<T>();

        /// <summary>
        /// Depth-first search that returns the first node in pre-order whose name matches, or null
        /// when none does. Widget therefore throws if the name is missing.
        /// </summary>
        private static Transform Find(Transform root, string name)
        {
            if (root.gameObject.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                Transform found = Find(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        [Fact]
        public void CreatorOpensChangesSavesAndClosesThePanel()
        {
            Player player = Host.Start();
            PrivateArea ward = Host.SpawnWard(new Vector3(0f, 0f, 5f), player.GetPlayerID(),
                new WardState { infiniteFuelStructures = new[] { "fire_pit" } });
            // Relative to the Ward at (0, 0, 5), this point is offset (28, 28). That lies within a
            // square of half-size 30 but about 39.6 from the centre, so only a square of radius 30
            // contains it.
            var corner = new Vector3(28f, 0f, 33f);

            Assert.Contains("Shift + E", ward.GetHoverText());
            // Infinite fuel, switched on only after the panel opened, is not shown, so Save keeps it as stored.
            Plugin.EnableInfiniteFire.Value = false;
            try { Assert.True(ward.Interact(player, false, true)); }
            finally { Plugin.EnableInfiniteFire.Value = true; }
            Assert.True(GUIManager.InputBlocked);
            Widget<Button>("Shape").onClick.Invoke();
            Widget<InputField>("Radius").text = "30";
            // After the shape toggle and radius 30, every projector segment sits at a Chebyshev
            // distance of 30 from the centre, to two decimals. The preview is therefore a square
            // of half-size 30.
            Host.Frames(0.3f);
            Transform segments = ward.GetComponentInChildren<CircleProjector>().transform;
            Assert.All(Enumerable.Range(0, segments.childCount).Select(i => segments.GetChild(i).position - ward.transform.position),
                offset => Assert.Equal(30f, Mathf.Max(Mathf.Abs(offset.x), Mathf.Abs(offset.z)), 2));
            // The preview does not move the real boundary, so the corner stays outside until Save.
            Assert.False(ward.IsInside(corner, 0f));

            Widget<Button>("Save").onClick.Invoke();
            Assert.True(ward.IsInside(corner, 0f));
            // Save writes the new shape and radius, and the stored fuel list survives unchanged.
            Assert.Equal(new[] { "fire_pit" }, WardState.Read(Host.Zdo(ward)).infiniteFuelStructures);

            Input.Press(KeyCode.Escape);
            Time.Step();
            Assert.False(GUIManager.InputBlocked);
            // Escape unblocks input, clears the preview state and deactivates the panel.
            Assert.Null(AreaMarker.PreviewState);
            Assert.False(Find(GUIManager.CustomGUIFront.transform, "AdvancedWardPanel").gameObject.activeInHierarchy);
        }

        [Fact]
        public void MemberSeesSharedStorageOnlyWithUseMaterials()
        {
            Player member = Host.Start(playerId: 200L);
            var state = new WardState { sharedStorage = true, members = new[] { new MemberPermission { playerId = 200L, useMaterials = true } } };
            PrivateArea ward = Host.SpawnWard(new Vector3(0f, 0f, 5f), 100L, state);
            ward.AddPermitted(200L, "Player200");
            Container chest = Host.Spawn("piece_chest_wood", new Vector3(3f, 0f, 5f)).GetComponent<Container>();
            chest.GetComponent<Piece>().SetCreator(100L);
            chest.GetInventory().AddItem(Host.Item("Wood", 7));
            Host.Frames(1.1f);

            Assert.True(ward.Interact(member, false, true));
            Assert.Contains("chest_wood", Widget<Text>("Storage").text);
            // Totals appear as a row named after the item token, with text item_wood: 7 and a
            // child image showing the item icon.
            Assert.Equal("item_wood: 7", Widget<Text>("Total: $item_wood").text);
            Assert.NotNull(Widget<Text>("Total: $item_wood").GetComponentInChildren<Image>().sprite);
            // The member view has no Save button.
            Assert.Null(Find(GUIManager.CustomGUIFront.transform, "Save"));

            // Losing useMaterials closes it, and it no longer opens.
            Host.SetState(ward, 100L, new WardState { sharedStorage = true });
            // A single update after membership is removed is enough for the open panel to close.
            Time.Step();
            Assert.False(GUIManager.InputBlocked);
            Assert.DoesNotContain("Shift + E", ward.GetHoverText());
            ward.Interact(member, false, true);
            Assert.False(GUIManager.InputBlocked);
        }

        [Fact]
        public void LeavingTheAreaClosesThePanel()
        {
            Player player = Host.Start();
            PrivateArea ward = Host.SpawnWard(Vector3.zero, player.GetPlayerID());
            ward.Interact(player, false, true);
            Assert.True(GUIManager.InputBlocked);
            // Moving the player 50 units from the Ward centre and advancing one step closes the
            // panel.
            player.transform.position = new Vector3(0f, 0f, 50f);
            Time.Step();
            Assert.False(GUIManager.InputBlocked);
        }
    }
}

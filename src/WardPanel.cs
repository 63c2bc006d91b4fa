/*
 * Shows one Ward in a wood-panel window built once through Jotunn's GUIManager and reused. Open
 * looks up the Ward's WardInfo and stacks rows from the top: title, area, the editor rows (only
 * for the creator), then the storage status. Every row goes into rows, or into totalRows for the
 * item totals, so that Close can destroy them all and reset the row cursor before the next Ward is
 * shown. EveryFrame copies the editor's fields into edited and hands it to AreaMarker as a
 * preview. Update refreshes the area, container and totals text from SharedStorage.Snapshot. Save
 * reads the fields once more and sends edited as JSON to the server.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace AdvancedWard
{
    /// <summary>
    /// The "Advanced Ward" window. The creator edits a copy of the Ward's state and saves it
    /// through the server; a permitted member sees the Ward's shared storage read-only.
    /// </summary>
    internal sealed class WardPanel
    {
        private const float Width = 560f;
        private const float RowHeight = 26f;
        /// <summary>
        /// Rows are placed relative to the window's centre: the first row sits at y = 300 - 26 =
        /// 274 and each later row 26 lower. The window is 2 * 300 + 40 = 640 high, so it covers
        /// that span with some margin.
        /// </summary>
        private const float Top = 300f;
        private static readonly Vector2 Middle = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Indexed by edited.shape, which the shape button cycles through 0, 1 and 2. The array
        /// needs exactly three names.
        /// </summary>
        private static readonly string[] ShapeNames = { "circle", "square", "rectangle" };
        /// <summary>
        /// The order must match the bool array built in BuildEditor and the indices 0 to 5 read
        /// back in ReadFields.
        /// </summary>
        private static readonly string[] Rights = { "build", "demolish", "craft", "upgrade", "useMaterials", "openContainers" };

        // The window is built once and reused; its rows belong to the Ward shown and go on Close.
        private GameObject window;
        private readonly List<GameObject> rows = new List<GameObject>();
        /// <summary>
        /// Height taken by the rows placed so far. NextRow adds RowHeight before it computes a
        /// position.
        /// </summary>
        private float nextRow;

        private WardInfo info;
        private bool creator;
        private WardState edited;
        private Text areaText, shapeText, storageText;
        private InputField radiusField, sizeXField, sizeZField;
        private Toggle protectToggle, storageToggle;
        private readonly Dictionary<string, Toggle> fuelToggles = new Dictionary<string, Toggle>();
        /// <summary>
        /// Each player id maps to six toggles, in the order of Rights.
        /// </summary>
        private readonly Dictionary<long, Toggle[]> memberToggles = new Dictionary<long, Toggle[]>();
        private readonly Dictionary<string, Toggle> containerToggles = new Dictionary<string, Toggle>();
        private readonly List<GameObject> totalRows = new List<GameObject>();
        /// <summary>
        /// The totals string last drawn. Null forces Update to redraw the totals.
        /// </summary>
        private string totalsShown;

        internal PrivateArea Ward { get; private set; }

        // False once the Ward or the window is gone, so the plugin releases the input.
        internal bool IsOpen
        {
            get { return Ward != null && window != null; }
        }

        /// <summary>
        /// Returns false when the Ward has no WardInfo or the GUI root is not up yet, and then
        /// leaves whatever was shown before untouched.
        /// </summary>
        internal bool Open(PrivateArea ward, bool isCreator)
        {
            WardInfo target = WardAccess.Get(ward);
            if (target == null || !Build())
            {
                return false;
            }
            // Runs after Build and before Ward is set, because Close clears Ward. It also destroys
            // the previous Ward's rows and resets nextRow, so the new rows start again at the top.
            Close();
            window.SetActive(true);
            Ward = ward;
            info = target;
            creator = isCreator;
            Label("Title", "Advanced Ward: " + target.CreatorName);
            areaText = Label("Area", "");
            if (isCreator)
            {
                BuildEditor();
            }
            storageText = Label("Storage", "");
            // Forces the first Update to draw the totals, even when they equal the string left
            // over from the previous Ward.
            totalsShown = null;
            Update();
            return true;
        }

        private bool Build()
        {
            if (window != null)
            {
                return true;
            }
            // No GUI root before the game's scene is up.
            if (GUIManager.CustomGUIFront == null)
            {
                return false;
            }
            // Centre-anchored at the middle of the screen, 560 wide, 640 high, and not draggable
            // (the last argument).
            window = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, Middle, Middle, new Vector2(0f, 0f), Width, 2f * Top + 40f, false);
            window.name = "AdvancedWardPanel";
            return window != null;
        }

        private void BuildEditor()
        {
            edited = info.State;
            Button shape = Row("Shape", GUIManager.Instance.CreateButton("", window.transform, Middle, Middle, NextRow(), 240f, RowHeight)).GetComponent<Button>();
            shapeText = shape.GetComponentInChildren<Text>();
            shapeText.text = "Shape: " + ShapeNames[edited.shape];
            // A click cycles the shape 0 → 1 → 2 → 0. The button text follows in EveryFrame, not
            // here.
            shape.onClick.AddListener(() => edited.shape = (edited.shape + 1) % 3);
            string max = WardState.MaxSize.ToString("0", CultureInfo.InvariantCulture);
            // The initial text comes from edited.radius, which is formatted by Field.
            radiusField = Field("Radius", "Radius or half side (0 = the Ward's own, at most " + max + " m)", edited.radius);
            sizeXField = Field("SizeX", "Rectangle: half length along X", edited.sizeX);
            sizeZField = Field("SizeZ", "Rectangle: half length along Z", edited.sizeZ);
            if (Plugin.EnableWardProtection != null && Plugin.EnableWardProtection.Value)
            {
                protectToggle = Check("ProtectStructures", "Protect structures", edited.protectStructures);
            }
            if (SharedStorage.Enabled)
            {
                storageToggle = Check("SharedStorage", "Share storage", edited.sharedStorage);
            }
            if (Plugin.EnableInfiniteFire != null && Plugin.EnableInfiniteFire.Value)
            {
                // One toggle per fuel type, keyed by its prefab so that ReadFields can turn the
                // toggles that are on back into a list of prefabs.
                foreach (FuelType type in FuelKeeper.TypesInside(info, edited))
                {
                    fuelToggles[type.Prefab] = Check("Fuel: " + type.Prefab, "Infinite fuel: " + type.DisplayName, edited.HasInfiniteFuelFor(type.Prefab));
                }
            }
            foreach (KeyValuePair<long, string> player in info.PermittedPlayers())
            {
                MemberPermission permission = edited.GetPermission(player.Key);
                bool[] values = { permission.build, permission.demolish, permission.craft, permission.upgrade, permission.useMaterials, permission.openContainers };
                // Adds six label rows per member, each labelled "name: right". Select's index
                // picks values[i], so this stays correct only while values follows the order of
                // Rights.
                memberToggles[player.Key] = Rights.Select((right, i) => Check(player.Value + ": " + right, player.Value + ": " + right, values[i])).ToArray();
            }
            // Only the sources are used here; the totals are discarded. A source with an empty Key
            // gets no toggle, so it cannot be left out from this panel.
            SharedStorage.Snapshot(Ward, Player.m_localPlayer.GetPlayerID(), out List<StorageSource> sources, out _);
            foreach (StorageSource source in sources.Where(s => !string.IsNullOrEmpty(s.Key)))
            {
                containerToggles[source.Key] = Check("Exclude: " + source.Key, "Leave out: " + source.Label, source.Excluded);
            }
            // Placed after all the other editor rows, so it is always the last row of the editor.
            Button save = Row("Save", GUIManager.Instance.CreateButton("Save", window.transform, Middle, Middle, NextRow(), 160f, RowHeight)).GetComponent<Button>();
            save.onClick.AddListener(Save);
        }

        internal void Close()
        {
            // Clearing the preview stops the marker from showing a shape that was edited but not
            // saved.
            AreaMarker.PreviewWard = null;
            AreaMarker.PreviewState = null;
            // Toggles are children of their label rows, so destroying the rows removes them too.
            foreach (GameObject row in rows.Concat(totalRows))
            {
                Object.Destroy(row);
            }
            rows.Clear();
            totalRows.Clear();
            fuelToggles.Clear();
            memberToggles.Clear();
            containerToggles.Clear();
            // With these set to null, ReadFields cannot read toggles that belonged to the previous
            // Ward. EveryFrame stops because edited becomes null.
            protectToggle = storageToggle = null;
            nextRow = 0f;
            if (window != null)
            {
                window.SetActive(false);
            }
            Ward = null;
            info = null;
            edited = null;
        }

        internal void Destroy()
        {
            // Close runs first so that the rows and the marker preview are cleared before the
            // window itself goes.
            Close();
            if (window != null)
            {
                Object.Destroy(window);
            }
            // A later Open sees null and builds a new window.
            window = null;
        }

        // The marker previews the shape and size being edited.
        internal void EveryFrame()
        {
            // Only the creator has an edit in progress. A member's read-only view never sets the
            // preview.
            if (!creator || edited == null)
            {
                return;
            }
            // The fields are read every frame, so the marker follows each keystroke before
            // anything is saved.
            ReadFields();
            shapeText.text = "Shape: " + ShapeNames[edited.shape];
            AreaMarker.PreviewWard = Ward;
            AreaMarker.PreviewState = edited;
        }

        // Snapshot caches its pass for 0.75 s, so this may run every frame.
        internal void Update()
        {
            // Info is null while the panel is closed.
            if (info == null)
            {
                return;
            }
            areaText.text = "Area: " + info.Describe();
            SharedStorage.Snapshot(Ward, Player.m_localPlayer.GetPlayerID(), out List<StorageSource> sources, out Dictionary<string, int> totals);
            // One line per container, for example "label  used, ready". An excluded container
            // shows "left out" whatever its usability.
            storageText.text = sources.Count == 0 ? "No containers in the Ward." : string.Join("\n", sources.Select(s =>
                s.Label + "  " + (s.Excluded ? "left out" : s.UsableByViewer ? "used" : "not usable") + (s.Ready ? ", ready" : ", not ready")));
            // The keys are sorted, so equal totals always give the same string, e.g. {Wood:20,
            // Stone:5} gives "Stone=5;Wood=20". The total rows are destroyed and recreated only
            // when this string changes.
            string shown = string.Join(";", totals.OrderBy(t => t.Key).Select(t => t.Key + "=" + t.Value));
            if (shown == totalsShown)
            {
                return;
            }
            totalsShown = shown;
            foreach (GameObject row in totalRows)
            {
                Object.Destroy(row);
            }
            totalRows.Clear();
            // The totals start three rows below the last row. For a member's view the rows are
            // title, area and storage, so nextRow = 78 and y = 300 - 78 - 78 = 144; each further
            // total goes 26 lower.
            float y = Top - nextRow - 3f * RowHeight;
            foreach (KeyValuePair<string, int> total in totals.OrderBy(t => t.Key))
            {
                GameObject row = GUIManager.Instance.CreateText(GameAccess.Localize(total.Key) + ": " + total.Value, window.transform, Middle, Middle,
                    new Vector2(20f, y), GUIManager.Instance.AveriaSerifBold, 16, Color.white, true, Color.black, Width - 80f, RowHeight, false);
                row.name = "Total: " + total.Key;
                var icon = new GameObject("Icon");
                icon.transform.SetParent(row.transform);
                // When SharedStorage.Icons has no sprite for the key, the Image gets a null
                // sprite.
                icon.AddComponent<Image>().sprite = SharedStorage.Icons.TryGetValue(total.Key, out Sprite sprite) ? sprite : null;
                totalRows.Add(row);
                y -= RowHeight;
            }
        }

        /// <summary>
        /// Called every frame by EveryFrame and once more by Save.
        /// </summary>
        private void ReadFields()
        {
            edited.radius = Size(radiusField, edited.radius);
            edited.sizeX = Size(sizeXField, edited.sizeX);
            edited.sizeZ = Size(sizeZField, edited.sizeZ);
            // These toggles exist only when their option was enabled at the time BuildEditor ran.
            if (protectToggle != null)
            {
                edited.protectStructures = protectToggle.isOn;
            }
            if (storageToggle != null)
            {
                edited.sharedStorage = storageToggle.isOn;
            }
            // Only a list the panel shows is read back; every stored entry has its toggle there.
            if (fuelToggles.Count > 0)
            {
                // When no fuel toggle was built, the stored list is left as it is instead of being
                // emptied.
                edited.infiniteFuelStructures = fuelToggles.Where(t => t.Value.isOn).Select(t => t.Key).ToArray();
            }
            // The member list is rebuilt from the toggles alone. An entry for a player who was not
            // in PermittedPlayers when the editor was built is dropped.
            edited.members = memberToggles.Select(m => new MemberPermission
            {
                playerId = m.Key,
                build = m.Value[0].isOn,
                demolish = m.Value[1].isOn,
                craft = m.Value[2].isOn,
                upgrade = m.Value[3].isOn,
                useMaterials = m.Value[4].isOn,
                openContainers = m.Value[5].isOn
            }).ToArray();
            // Exclusions of containers not listed now (not loaded, say) are kept.
            edited.excludedContainers = (edited.excludedContainers ?? new string[0]).Where(key => !containerToggles.ContainsKey(key))
                .Concat(containerToggles.Where(t => t.Value.isOn).Select(t => t.Key)).ToArray();
        }

        // An unreadable entry keeps the last size.
        private static float Size(InputField field, float current)
        {
            // With InvariantCulture, "12.5" gives 12.5, "-3" is clamped to 0, a value above
            // MaxSize is clamped to MaxSize, and "" or "abc" keeps the current value.
            return float.TryParse(field.text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                ? Mathf.Clamp(value, 0f, WardState.MaxSize) : current;
        }

        private void Save()
        {
            // Reads the fields again, so the sent state matches them even if EveryFrame has not
            // run since the last change.
            ReadFields();
            // Identified by the Ward's ZDO id. Nothing here waits for or applies an answer from
            // the server.
            Net.SendToServer(Net.RpcSetWardState, info.Zdo.m_uid, JsonUtility.ToJson(edited));
        }

        /// <summary>
        /// For example, the first call gives (0, 274) and the second gives (0, 248).
        /// </summary>
        private Vector2 NextRow()
        {
            nextRow += RowHeight;
            return new Vector2(0f, Top - nextRow);
        }

        /// <summary>
        /// Every row must pass through here, or Close will not destroy it.
        /// </summary>
        private GameObject Row(string name, GameObject row)
        {
            row.name = name;
            rows.Add(row);
            return row;
        }

        private Text Label(string name, string text)
        {
            // Rows are 520 wide, which leaves 20 on each side of the 560-wide window.
            return Row(name, GUIManager.Instance.CreateText(text, window.transform, Middle, Middle, NextRow(), GUIManager.Instance.AveriaSerifBold,
                16, Color.white, true, Color.black, Width - 40f, RowHeight, false)).GetComponent<Text>();
        }

        private InputField Field(string name, string label, float value)
        {
            // Each Field takes two rows, the label and then the input.
            Label(name + "Label", label);
            InputField field = Row(name, GUIManager.Instance.CreateInputField(window.transform, Middle, Middle, NextRow(),
                InputField.ContentType.DecimalNumber, "0", 16, 120f, RowHeight)).GetComponent<InputField>();
            // "0.##" with InvariantCulture turns 12.345 into "12.35" and 4 into "4", so Size can
            // parse it back.
            field.text = value.ToString("0.##", CultureInfo.InvariantCulture);
            return field;
        }

        // The toggle sits on its label's row.
        private Toggle Check(string name, string label, bool value)
        {
            // The toggle is parented to the label, so it goes with the label's row and needs no
            // entry of its own in rows.
            Text text = Label(name + "Label", label);
            GameObject toggle = GUIManager.Instance.CreateToggle(text.transform, 20f, 20f);
            toggle.name = name;
            Toggle check = toggle.GetComponent<Toggle>();
            check.isOn = value;
            return check;
        }
    }
}

// Stand-in for Jotunn, the modding library the plugin builds on: its GUID, the network
// compatibility attribute, config binding and the GUI manager (input blocking and the widgets the
// Ward panel is built from, as plain components under the GUI root).
using System;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Extensions
{
    public static class ConfigFileExtensions
    {
        // One process is both server and client here, so a synced setting needs no syncing.
        public static ConfigEntry<T> BindConfig<T>(this ConfigFile config, string section, string key, T defaultValue,
            string description, bool synced = true, AcceptableValueBase acceptableValues = null) =>
            config.Bind(section, key, defaultValue, new ConfigDescription(description, acceptableValues));
    }
}

namespace Jotunn.Managers
{
    public sealed class GUIManager
    {
        private static int blockCount;

        public static GUIManager Instance { get; } = new GUIManager();

        /// <summary>The GUI root that custom windows go under; null until the game's scene is
        /// up (Session.Start makes it).</summary>
        public static GameObject CustomGUIFront { get; internal set; }

        public static bool InputBlocked => blockCount > 0;

        public Font AveriaSerifBold { get; } = new Font();

        public static void BlockInput(bool block) => blockCount = Math.Max(0, blockCount + (block ? 1 : -1));

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true) => Widget("Woodpanel", parent, position);

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height, bool addContentSizeFitter)
        {
            GameObject go = Widget("Text", parent, position);
            Text label = go.AddComponent<Text>();
            label.text = text;
            label.color = color;
            return go;
        }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f)
        {
            GameObject go = Widget("Button", parent, position);
            go.AddComponent<Button>();
            Widget("Text", go.transform, position).AddComponent<Text>().text = text;
            return go;
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            GameObject go = Widget("Toggle", parent, Vector2Zero);
            go.AddComponent<Toggle>();
            return go;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "text...",
            int fontSize = 16, float width = 0f, float height = 0f)
        {
            GameObject go = Widget("InputField", parent, position);
            go.AddComponent<InputField>().contentType = contentType;
            return go;
        }

        private static readonly Vector2 Vector2Zero = new Vector2(0f, 0f);

        // The screen position is kept in the transform; nothing is laid out or drawn.
        private static GameObject Widget(string name, Transform parent, Vector2 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent);
            go.transform.localPosition = new Vector3(position.x, position.y, 0f);
            return go;
        }
    }
}

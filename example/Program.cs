// The host's part, as BepInEx and the game do it: load the plugin, start a listen-server session
// with a local player, and run frames so the plugin's Update runs. What a player does is left to
// the tests.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;

var plugins = Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "AdvancedWard.dll"));
Session.Start(server: true);
Session.SpawnLocalPlayer(1000L, "Host", Vector3.zero);
for (int frame = 0; frame < 300; frame++) Time.Step(1f / 60f);
Console.WriteLine($"Ran 300 frames with {plugins.Count} plugin(s) loaded.");
Session.Stop();
foreach (var plugin in plugins) UnityEngine.Object.Destroy(plugin);

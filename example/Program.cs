// Runs the plug-in in a small stand-in game world: loads it, waits for its loot catalog, lets the
// game roll loot for each spawner and prints what spawned. With --peak-unlimited the PEAK
// Unlimited stand-in is loaded first and its extra campfire food is spawned too. Config and
// profiles go to ./BepInEx/config (or WSM_BEPINEX_ROOT/config).
using System;
using BepInEx;
using MivaRo.WorldSpawnManager;
using Photon.Pun;
using WorldSpawnManager.Example;

// Solo play: Photon's offline mode makes this player the master client.
PhotonNetwork.OfflineMode = true;
bool peakUnlimited = Array.IndexOf(args, "--peak-unlimited") >= 0;
if (peakUnlimited) ExampleWorld.LoadPeakUnlimited();
ExampleWorld.BuildItems();
ExampleWorld.BuildSpawners();
ExampleWorld.BuildGui();
Plugin plugin = ExampleWorld.LoadPlugin();
Console.WriteLine("Config and profiles: " + Paths.ConfigPath);
Console.WriteLine("Loot catalog ready: " + plugin.LootCatalog.IsReady + ", active profile: " + plugin.Profiles.ActiveProfile.name);
foreach (Spawner spawner in ExampleWorld.Spawners)
    Console.WriteLine(spawner.name + " (" + spawner.spawnPool + "): " + string.Join(", ", ExampleWorld.Spawn(spawner)));
if (peakUnlimited)
    Console.WriteLine("Extra campfire food (PEAK Unlimited, compatibility " + (plugin.PeakUnlimitedCompatibility.Value ? "on" : "off") + "): "
        + string.Join(", ", ExampleWorld.SpawnExtraCampfireFood(3)));

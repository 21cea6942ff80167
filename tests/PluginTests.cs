/*
 * Each test gets a freshly reset stub engine, its own temporary BepInEx root, and the example's
 * items, spawners and GUI, after which the plug-in is loaded; Dispose resets the engine again and
 * turns Photon's offline mode back off. The load test checks that the singleton is set, the loot
 * catalog is ready, Harmony patches are owned by the plug-in's GUID and its config file exists on
 * disk, and that a stub engine reset undoes the singleton and the patches.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using MivaRo.WorldSpawnManager;
using UnityEngine;
using WorldSpawnManager.Example;

namespace WorldSpawnManager.Tests;

/// <summary>A fresh stand-in world and BepInEx folder per test, with the plug-in loaded as the example does.</summary>
public abstract class PluginWorldTest : System.IDisposable
{
    internal readonly Plugin Plugin;

    protected PluginWorldTest()
    {
        StubEngine.Reset();
        // A random folder name under the temp path keeps each test's BepInEx files apart from
        // every other run.
        Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "wsm-tests", Path.GetRandomFileName());
        ExampleWorld.BuildItems();
        ExampleWorld.BuildSpawners();
        ExampleWorld.BuildGui();
        // The plug-in loads only after the world is built, and the load test expects its catalog
        // to be ready at once.
        Plugin = ExampleWorld.LoadPlugin();
    }

    public virtual void Dispose()
    {
        StubEngine.Reset();
        // Offline mode is a static Photon flag, so it is set back here to stop one test's value
        // from reaching the next.
        Photon.Pun.PhotonNetwork.OfflineMode = false;
    }
}

public class PluginTests : PluginWorldTest
{
    [Fact]
    public void LoadingThePluginBuildsTheCatalogAndInstallsThePatches()
    {
        Assert.Same(Plugin, Plugin.Instance);
        Assert.True(Plugin.LootCatalog.IsReady);
        Assert.NotNull(Plugin.LootCatalog.GetPoolBySourceId("LuggageBeach"));
        Assert.Contains(Plugin.PluginGuid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
        Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg")));

        // Resetting the stub engine also clears the plug-in's singleton and removes its patches,
        // as the two asserts below check.
        StubEngine.Reset();
        Assert.Null(Plugin.Instance);
        Assert.DoesNotContain(Plugin.PluginGuid, Harmony.GetAllPatchedMethods().SelectMany(m => Harmony.GetPatchInfo(m).Owners));
    }
}

/*
 * Runs a host plug-in and a client plug-in in one process, switching PhotonNetwork between their
 * LoadBalancingClient instances with RunAs so that each call sees the right side. While the client
 * is not the loot authority, it should adopt the host's profile and weight step. Snapshots from a
 * non-master, or with a wrong marker, version or body, should be ignored. Leaving the room or
 * losing the master should return the client to its own profile, and the client's menu should be
 * read-only.
 */
using System.IO;
using System.Linq;
using BepInEx;
using MivaRo.WorldSpawnManager;
using MivaRo.WorldSpawnManager.Configuration;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;
using WorldSpawnManager.Example;

namespace WorldSpawnManager.Tests;

/// <summary>A host plug-in and a client plug-in in one process, joined through the Photon stand-in's room.</summary>
public class NetworkSyncTests : PluginWorldTest
{
    /// <summary>
    /// The event code the tests use to raise snapshots straight at the client.
    /// </summary>
    private const byte SnapshotEventCode = 0xC5;
    private readonly StubRoom _room = new StubRoom();
    private readonly LoadBalancingClient _hostClient = PhotonNetwork.NetworkingClient;
    private readonly LoadBalancingClient _clientClient = new LoadBalancingClient();
    private Plugin _client;

    public NetworkSyncTests()
    {
        // Gives the client its own BepInEx root so that its config and profiles files do not
        // collide with the host's.
        Paths.BepInExRootPath = Path.Combine(Paths.BepInExRootPath, "client");
        // The client plug-in is loaded while PhotonNetwork acts as the client, so it binds to that
        // connection.
        PhotonNetwork.RunAs(_clientClient, () => _client = ExampleWorld.LoadPlugin());
        _room.Join(_hostClient);
        _room.Join(_clientClient);
        // A few frames let the joins settle and the host send its first snapshot.
        StubEngine.RunFrames(5);
    }

    public override void Dispose()
    {
        // Only clients still in the room are made to leave, because a test may already have
        // removed one.
        foreach (var client in new[] { _clientClient, _hostClient })
            if (As(client, () => PhotonNetwork.InRoom)) _room.Leave(client);
        base.Dispose();
    }

    /// <summary>
    /// Runs a read under the given client's PhotonNetwork context and returns the value.
    /// </summary>
    private static T As<T>(LoadBalancingClient client, System.Func<T> read)
    {
        T value = default;
        PhotonNetwork.RunAs(client, () => value = read());
        return value;
    }

    private T AsClient<T>(System.Func<T> read) => As(_clientClient, read);

    /// <summary>
    /// Raises the event from the sender's context, addressed only to the client's actor.
    /// </summary>
    private void SendToClient(LoadBalancingClient sender, object content) =>
        PhotonNetwork.RunAs(sender, () => PhotonNetwork.RaiseEvent(SnapshotEventCode, content,
            new RaiseEventOptions { TargetActors = new[] { _clientClient.LocalPlayer.ActorNumber } }, default));

    /// <summary>
    /// Builds a snapshot packet with the given marker, protocol version and profile id, a weight
    /// step of 7 and an escaped, embedded profile JSON named Forged that has no sources.
    /// </summary>
    private static string Snapshot(string marker, int version, string profileId) =>
        "{\"marker\":\"" + marker + "\",\"protocolVersion\":" + version + ",\"type\":\"snapshot\",\"profileId\":\"" + profileId
        + "\",\"weightStep\":7,\"profileJson\":\"{\\\"profileId\\\":\\\"" + profileId + "\\\",\\\"name\\\":\\\"Forged\\\",\\\"sources\\\":[]}\"}";

    [Fact]
    public void TheHostsProfileAndEditsReachTheClientWhichDropsThemOnLeaving()
    {
        Plugin.Profiles.CreateProfile("Hard", true);
        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "3", false, 0, 40);
        StubEngine.RunFrames(5);

        // While the host is master, the client is not the authority and plays the host's profile,
        // including the disabled item 3 and the host's weight step of 10.
        Assert.False(AsClient(() => _client.IsLootAuthority));
        LootProfileData received = AsClient(() => _client.RuntimeLootProfile);
        Assert.Equal("Hard", received.name);
        Assert.False(received.sources.Single().items.Single(i => i.itemId == "3").enabled);
        Assert.Equal(10, AsClient(() => _client.RuntimeWeightStep));

        Plugin.Profiles.SetItemSettings(LootCategory.Luggage, "LuggageBeach", "1", true, 77, 30);
        // A later edit on the host reaches the client after a few frames, but only the runtime
        // profile changes; the client's own active profile stays Vanilla.
        StubEngine.RunFrames(5);
        Assert.Equal(77, AsClient(() => _client.RuntimeLootProfile).sources.Single().items.Single(i => i.itemId == "1").weight);
        Assert.Equal("Vanilla", _client.Profiles.ActiveProfile.name);

        // On leaving, the client becomes its own authority, drops the stored host profile and
        // plays its own profile again.
        _room.Leave(_clientClient);
        Assert.True(AsClient(() => _client.IsLootAuthority));
        Assert.Null(_client.NetworkSync.CurrentHostProfile);
        Assert.Equal("Vanilla", AsClient(() => _client.RuntimeLootProfile).name);
    }

    [Fact]
    public void PacketsFromANonMasterOfAnotherVersionOrMalformedAreIgnored()
    {
        StubEngine.RunFrames(5);
        var stranger = new LoadBalancingClient();
        // A third player who is not the master joins so that it can send a forged snapshot.
        _room.Join(stranger);

        // None of these packets changes the client: the wrong sender, protocol version 2, a
        // foreign marker, broken JSON and raw bytes are all dropped.
        SendToClient(stranger, Snapshot("MIVARO_WSM_LOOT_V1", 1, "forged"));
        SendToClient(_hostClient, Snapshot("MIVARO_WSM_LOOT_V1", 2, "forged"));
        SendToClient(_hostClient, Snapshot("OTHER", 1, "forged"));
        SendToClient(_hostClient, "{not json");
        SendToClient(_hostClient, new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13 });
        Assert.Equal("default", AsClient(() => _client.RuntimeLootProfile).profileId);

        // The same packet sent from the master with the right marker and version 1 is accepted,
        // including its weight step.
        SendToClient(_hostClient, Snapshot("MIVARO_WSM_LOOT_V1", 1, "forged"));
        Assert.Equal("Forged", AsClient(() => _client.RuntimeLootProfile).name);
        Assert.Equal(7, AsClient(() => _client.RuntimeWeightStep));

        // The master leaving hands the room to the client, which then plays its own profile.
        _room.Leave(_hostClient);
        Assert.True(AsClient(() => _client.IsLootAuthority));
        Assert.Null(_client.NetworkSync.CurrentHostProfile);
        _room.Leave(stranger);
    }

    [Fact]
    public void AClientsMenuShowsTheHostsProfileReadOnly()
    {
        Plugin.Profiles.CreateProfile("Hard", true);
        StubEngine.RunFrames(5);
        PhotonNetwork.RunAs(_clientClient, () =>
        {
            // Opens and navigates the client's menu under the client's context.
            _client.Menu.SetVisible(true);
            MenuTests.Click("LuggageTab");
            MenuTests.Click("Source_LuggageBeach");
        });

        // The header shows the host's profile, while the weight buttons and profile creation are
        // disabled.
        Assert.StartsWith("Hard", MenuTests.Text("ActiveProfileName"));
        Assert.All(MenuTests.Controls<Button>("WeightPlus"), plus => Assert.False(plus.interactable));
        Assert.False(MenuTests.Controls<Button>("AddProfileButton").Single().interactable);
    }
}

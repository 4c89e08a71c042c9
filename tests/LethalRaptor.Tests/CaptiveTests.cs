/*
 * Checks, in a host round, how swallowed players are tracked in a registry spanning every live
 * raptor and what capture hides on a captive. The first test spawns two raptors that each swallow
 * the player nearest them, then checks that the registry drops a raptor's captives when that
 * raptor is destroyed and drops a captive when a teleporter extraction completes locally. The
 * second test builds a cosmetic part, a held item, a separate renderer and a nameplate under the
 * player. It then checks what stays hidden while the player is swallowed and what is restored on
 * release.
 */
using UnityEngine;
using Xunit;

namespace LethalRaptor.Tests;

/// <summary>
/// The registry of swallowed players across live raptors, and what a captive's capture hides.
/// </summary>
public class CaptiveTests : PluginTest
{
    [Fact]
    public void RegistryFollowsEveryRaptorsRoster()
    {
        // The first player stands near raptor a at z = 30, and the second is added beside raptor b
        // at x = 60, so each raptor reaches only its own player.
        var first = StartRound();
        var second = ExampleHost.AddPlayer(1, new Vector3(60f, 0f, 40f));
        var a = ExampleHost.SpawnRaptor(new Vector3(0f, 0f, 30f));
        var b = ExampleHost.SpawnRaptor(new Vector3(60f, 0f, 30f));
        EngineLoop.Frame();
        Assert.False(RaptorCaptiveTargetRegistry.HasCaptives);

        Assert.True(RunUntil(() => a.Stomach.IsSwallowed(first.playerClientId) && b.Stomach.IsSwallowed(second.playerClientId), 6f));
        Assert.True(RaptorCaptiveTargetRegistry.IsSwallowed(first));
        Assert.True(RaptorCaptiveTargetRegistry.IsSwallowed(second));

        // Destroying raptor b must remove its captive from the registry while raptor a's captive
        // stays listed.
        Object.Destroy(b.gameObject);
        EngineLoop.Frame();
        Assert.False(RaptorCaptiveTargetRegistry.IsSwallowed(second));
        Assert.True(RaptorCaptiveTargetRegistry.IsSwallowed(first));

        // What the teleporter bridge calls when this client's beam takes the captive out.
        a.Stomach.CompleteTeleporterExtractionLocally(first.playerClientId);
        // The local extraction leaves the raptor's own roster untouched but removes the player
        // from the registry.
        Assert.True(a.Stomach.IsSwallowed(first.playerClientId));
        Assert.False(RaptorCaptiveTargetRegistry.IsSwallowed(first));
        Assert.False(RaptorCaptiveTargetRegistry.HasCaptives);
        // A null player gives false rather than throwing.
        Assert.False(RaptorCaptiveTargetRegistry.IsSwallowed(null));
    }

    [Fact]
    public void CaptureHidesCosmeticsAndNameplateAndRestoresThem()
    {
        var player = StartRound();
        // Part reuses children that already exist, so the hat, the hand and the visor all share
        // one ScavengerModel node.
        var hat = Part(player.transform, "ScavengerModel/Hat").AddComponent<MeshRenderer>();
        var heldLight = Part(player.transform, "ScavengerModel/Hand/Lamp");
        heldLight.AddComponent<GrabbableObject>();
        var lamp = heldLight.AddComponent<MeshRenderer>();
        var visor = Part(player.transform, "ScavengerModel/LocalVisor").AddComponent<MeshRenderer>();
        var nameplate = Part(player.transform, "PlayerUsernameCanvas");
        var raptor = ExampleHost.SpawnRaptor(new Vector3(0f, 0f, 30f));
        Assert.True(RunUntil(() => raptor.Stomach.IsSwallowed(player.playerClientId), 6f));
        EngineLoop.Frame();
        Assert.False(hat.enabled);
        // The lamp carries a GrabbableObject, and it stays visible along with the visor.
        Assert.True(lamp.enabled && visor.enabled);
        Assert.False(nameplate.activeSelf);
        // Re-enabling the hat and nameplate by hand does not last, because a single frame later
        // they are hidden again, so the hiding is reapplied every frame.
        hat.enabled = true;
        nameplate.SetActive(true);
        EngineLoop.Frame();
        Assert.False(hat.enabled || nameplate.activeSelf);

        // A shovel hit from a second player standing just in front makes the raptor spit the
        // captive out.
        raptor.HitEnemy(1, ExampleHost.AddPlayer(1, new Vector3(0f, 0f, 27f)), true, 1);
        Assert.True(RunUntil(() => !raptor.Stomach.IsSwallowed(player.playerClientId), 3f));
        EngineLoop.Frame();
        Assert.True(hat.enabled && nameplate.activeSelf);
    }

    /// <summary>
    /// Walks a slash-separated path under root, creating any missing child, and returns the deepest
    /// node.
    /// </summary>
    static GameObject Part(Transform root, string path)
    {
        foreach (string name in path.Split('/'))
        {
            var child = root.Find(name);
            if (child == null) { child = new GameObject(name).transform; child.SetParent(root, false); }
            root = child;
        }
        return root.gameObject;
    }
}

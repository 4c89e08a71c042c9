/*
 * Builds two runtime assets. The first is a Belly_Size blend shape, added to the one skin whose
 * mesh name starts with Raptor_Body, using per-vertex position and normal deltas read from an
 * embedded binary resource. The second is a networked Black Plush scrap item whose mesh is read
 * from a binary file in the asset directory. RaptorBlackPlushFactory.Register builds the Item
 * definition and a prefab with a collider, visual child, scan node, audio and item component,
 * registers them through LethalLib, then publishes Prefab and Definition. The inventory icon comes
 * from FindNativeScrapIcon, and EnsureNativeScrapIcon can be called again later to fill it once
 * game items are loaded. Both binary loaders throw InvalidDataException on malformed data instead
 * of returning partial results.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LethalRaptor;

/// Secondary-skin morph: the Belly_Size blend shape is installed only on the
/// body mesh from embedded per-vertex deltas.
internal static class RaptorBellyMorph
{
    internal const string Name = "Belly_Size";
    private const string ResourceName = "LethalRaptor.BellySize.blend";

    /// <summary>
    /// Returns the blend shape index on the body mesh. It throws unless exactly one skin mesh name
    /// starts with Raptor_Body, the resource matches that mesh's vertex count, and the mesh does
    /// not yet carry Belly_Size, so a second call on the same mesh fails.
    /// </summary>
    internal static int Install(RaptorModelData data)
    {
        RaptorModelData.Skin body = null;
        foreach (RaptorModelData.Skin s in data.Skins)
            if (s.Mesh.name.StartsWith("Raptor_Body", StringComparison.Ordinal))
            {
                if (body != null) throw new InvalidDataException("Multiple Raptor body meshes.");
                body = s;
            }
        if (body == null) throw new InvalidDataException("Missing Raptor body mesh for Belly_Size.");
        Mesh bodyMesh = body.Mesh;
        using Stream resource = typeof(RaptorBellyMorph).Assembly
            .GetManifestResourceStream(ResourceName)
            ?? throw new InvalidDataException("Missing embedded Belly_Size shape data.");
        using BinaryReader r = new(resource);
        // Resource layout is an 8-byte ASCII tag and an Int32 vertex count, then six floats per
        // vertex (position delta xyz, normal delta xyz), 24 bytes each.
        if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "LRBELLY2")
            throw new InvalidDataException("Invalid Belly_Size data header.");
        int count = r.ReadInt32();
        // The count must equal the live mesh vertex count because blend shape arrays are indexed
        // per vertex; the 100 to 100000 range also rejects a bad header before any arrays are
        // allocated.
        if (count != bodyMesh.vertexCount || count < 100 || count > 100000)
            throw new InvalidDataException(
                $"Belly_Size vertex count mismatch: {count} vs {bodyMesh.vertexCount}.");
        Vector3[] position = new Vector3[count];
        Vector3[] normal = new Vector3[count];
        int changed = 0;
        for (int i = 0; i < count; ++i)
        {
            Vector3 dp = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            Vector3 dn = new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            // The caps apply to squared lengths, so a position delta longer than about 0.707 units
            // or a normal delta longer than 4 rejects the whole resource.
            if (!Finite(dp) || !Finite(dn) || dp.sqrMagnitude > 0.5f || dn.sqrMagnitude > 16.0f)
                throw new InvalidDataException("Invalid Belly_Size delta at vertex " + i);
            // A vertex counts as changed only when its offset exceeds 1e-5 units (squared 1e-10),
            // so float noise is not counted.
            if (dp.sqrMagnitude > 1e-10f)
                ++changed;
            position[i] = dp;
            normal[i] = dn;
        }
        // With 5000 vertices the stream must end at exactly 12 + 5000 × 24 = 120012 bytes;
        // trailing or missing bytes fail, as does a shape that moves fewer than 100 vertices.
        if (resource.Position != resource.Length || changed < 100)
            throw new InvalidDataException("Belly_Size shape data incomplete or empty.");
        if (bodyMesh.GetBlendShapeIndex(Name) >= 0)
            throw new InvalidDataException("The runtime body mesh already has Belly_Size.");
        // A single frame at weight 100 holds the full authored delta.
        bodyMesh.AddBlendShapeFrame(Name, 100.0f, position, normal,
            new Vector3[count]);
        // The index is read back to confirm the frame was actually added before it is reported and
        // returned.
        int installedIndex = bodyMesh.GetBlendShapeIndex(Name);
        if (installedIndex < 0)
            throw new InvalidDataException("Belly_Size frame was not installed.");
        RaptorPlugin.Log.LogInfo(
            $"[Belly] installed authored {Name}: {changed} changed mesh corners, " +
            "0/25/50/75/100 weights available.");
        return installedIndex;
    }

    /// <summary>
    /// True only when no component is NaN or infinite.
    /// </summary>
    private static bool Finite(Vector3 v) => !float.IsNaN(v.x) && !float.IsInfinity(v.x) &&
        !float.IsNaN(v.y) && !float.IsInfinity(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.z);
}

/// <summary>
/// Register must run first; until then Prefab and Definition are null and EnsureNativeScrapIcon
/// does nothing.
/// </summary>
internal static class RaptorBlackPlushFactory
{
    internal const string ItemId = "blackraptorplush";
    internal const string DisplayName = "Black Plush";
    internal const int MinScrapValue = 150;
    internal const int MaxScrapValue = 300;
    /// Match vanilla Zed Dog's short playful plush chirp: high pitch, gentle volume.
    internal const float ChirpPitch = 1.38f;
    internal const float ChirpVolume = 0.27f;
    internal const float VisualScale = 0.448f;
    /// <summary>
    /// These flags make the icon-selected log and the missing-icon warning each appear once.
    /// </summary>
    private static bool _loggedNativeScrapIcon;
    private static bool _warnedMissingScrapIcon;

    internal static GameObject Prefab { get; private set; }
    internal static Item Definition { get; private set; }

    internal static void Register()
    {
        Mesh mesh = LoadMesh(Path.Combine(RaptorPlugin.AssetDirectory, "blackraptorplush_mesh.bin"));
        // When a matching vanilla item is found, cloning it carries over the fields not
        // overwritten below, such as animations; otherwise a blank Item is created and its
        // animation names are cleared further down.
        Item vanilla = Resources.FindObjectsOfTypeAll<Item>()
            .FirstOrDefault(i => i != null && RaptorBlackPlushRules.IsZedDog(i.itemName));
        Item definition = vanilla != null ?
            UnityEngine.Object.Instantiate(vanilla) : ScriptableObject.CreateInstance<Item>();
        definition.name = ItemId;
        definition.itemName = DisplayName;
        definition.itemId = -1;
        definition.isScrap = true;
        definition.itemSpawnsOnGround = false;
        definition.canBeGrabbedBeforeGameStart = true;
        definition.twoHanded = false;
        definition.weight = 1.03f;
        definition.minValue = MinScrapValue;
        definition.maxValue = MaxScrapValue;
        definition.syncUseFunction = true;
        definition.holdButtonUse = false;
        definition.requiresBattery = false;
        // Use native terminal art for the scrap/inventory row; only the world
        // model remains custom. Fall back to the vanilla item's own icon.
        definition.itemIcon = FindNativeScrapIcon() ??
            (vanilla != null ? vanilla.itemIcon : null);
        definition.toolTips = new[] { "Chirp : [LMB]" };
        definition.rotationOffset = new Vector3(-72.1f, -79.4f, 0.0f);
        definition.positionOffset = new Vector3(-0.12f, 0.0f, -0.05f);
        definition.restingRotation = Vector3.zero;
        // The base model and collider share one center. Sit them exactly on
        // the footprint's ground plane, with vanilla Zed Dog's yaw offset.
        definition.verticalOffset = RaptorBlackPlushPresentationRules.GroundVerticalOffset;
        definition.floorYOffset = RaptorBlackPlushPresentationRules.DroppedYawFlipDegrees;
        definition.allowDroppingAheadOfPlayer = true;
        // A fresh Item gets empty animation names rather than keeping unset ones.
        if (vanilla == null)
        {
            definition.grabAnim = "";
            definition.useAnim = "";
            definition.pocketAnim = "";
            definition.throwAnim = "";
        }

        // LethalLib creates the network prefab; without a NetworkObject the item could not be
        // spawned over the network, so registration stops here.
        GameObject prefab = NetworkPrefabs.CreateNetworkPrefab("blackraptorplush_network_prefab_v122");
        if (prefab.GetComponent<NetworkObject>() == null)
            throw new InvalidDataException("LethalLib did not register a NetworkObject for Black Plush.");
        int propsLayer = LayerMask.NameToLayer("Props");
        // Falls back to a fixed layer index when the Props layer name is not defined.
        if (propsLayer < 0) propsLayer = 6;
        prefab.layer = propsLayer;
        // Assigning an undefined tag throws UnityException; that case is swallowed and the prefab
        // keeps its default tag.
        try { prefab.tag = "PhysicsProp"; } catch (UnityException) { }
        BoxCollider collider = prefab.AddComponent<BoxCollider>();
        // Using one center for collider and visual keeps pickup/scan/floor contact
        // on the plush mesh instead of hovering above the lower collider.
        collider.center = new Vector3(0.0f, 0.208f, 0.0f);
        collider.size = new Vector3(0.456f, 0.432f, 0.448f);

        // The mesh sits on a child object so the scale and 90 degree yaw apply only to the visual,
        // while the box collider stays in root space.
        GameObject visual = new("BlackPlushVisual") { layer = propsLayer };
        visual.transform.SetParent(prefab.transform, false);
        visual.transform.localScale = Vector3.one * VisualScale;
        visual.transform.localRotation = Quaternion.Euler(0.0f, 90.0f, 0.0f);
        visual.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = visual.AddComponent<MeshRenderer>();
        visual.AddComponent<RaptorBlackPlushMaterial>();

        // Match native scrap scan anchoring while leaving the real visual and
        // collider where the artist authored them.
        GameObject scanNode = new("ScanNode");
        scanNode.transform.SetParent(prefab.transform, false);
        scanNode.transform.localPosition = new Vector3(0.0f, 0.304f, 0.0f);
        int scanLayer = LayerMask.NameToLayer("ScanNode");
        if (scanLayer >= 0) scanNode.layer = scanLayer;
        // The trigger sphere on the ScanNode layer, together with the node type, the 0 to 13 range
        // and the line-of-sight flag, is what the game's scanner reads.
        SphereCollider scanCollider = scanNode.AddComponent<SphereCollider>();
        scanCollider.radius = 0.384f;
        scanCollider.isTrigger = true;
        ScanNodeProperties scan = scanNode.AddComponent<ScanNodeProperties>();
        scan.nodeType = 2;
        scan.headerText = DisplayName;
        scan.subText = "Value:";
        scan.minRange = 0;
        scan.maxRange = 13;
        scan.requiresLineOfSight = true;

        // 3D chirp source on the prefab root.
        AudioSource audio = prefab.AddComponent<AudioSource>();
        // The clip is not played automatically and does not loop; spatial blend 1 makes it fully
        // 3D, fading linearly from full volume at 1.4 units to silence at 14, with pitch and
        // volume taken from the chirp constants.
        audio.playOnAwake = false;
        audio.loop = false;
        audio.spatialBlend = 1.0f;
        audio.rolloffMode = AudioRolloffMode.Linear;
        audio.minDistance = 1.4f;
        audio.maxDistance = 14.0f;
        audio.dopplerLevel = 0.0f;
        audio.pitch = ChirpPitch;
        audio.volume = ChirpVolume;

        RaptorBlackPlushItem item = prefab.AddComponent<RaptorBlackPlushItem>();
        // The item component gets the definition, the root box collider and the visual renderer;
        // spawnPrefab is then pointed back at this prefab before the definition is registered.
        item.useCooldown = 0.32f;
        item.itemProperties = definition;
        item.propColliders = new Collider[] { collider };
        item.mainObjectRenderer = renderer;
        item.grabbable = true;
        item.grabbableToEnemies = true;
        definition.spawnPrefab = prefab;
        // Definition and Prefab are stored before EnsureNativeScrapIcon runs, because it returns
        // early while Definition is null.
        LethalLib.Modules.Items.RegisterItem(definition);
        Definition = definition;
        Prefab = prefab;
        EnsureNativeScrapIcon();

        RaptorPlugin.Log.LogInfo(
            $"[BlackPlush] registered {ItemId}, mesh={mesh.vertexCount} vertices, " +
            "naturallySpawned=False, prefab=networked scrap item, " +
            $"visualScale={VisualScale:F3}, heldRotation={definition.rotationOffset}, " +
            $"heldPosition={definition.positionOffset}, " +
            $"dropYawOffset={definition.floorYOffset}, floorVerticalOffset={definition.verticalOffset:F3}, " +
            $"hotbarIcon='{definition.itemIcon?.name ?? "pending"}', " +
            $"scrapValue={MinScrapValue}..{MaxScrapValue}, " +
            $"clickChirpPitch={ChirpPitch:F2}, " +
            $"clickChirpVolume={ChirpVolume:F2}, uv=artist-corrected");
    }

    /// Find the game's own scrap/loot inventory art. Prefer the configured
    /// vanilla source items by name; then a native gear sprite; otherwise, use
    /// the most common native scrap icon among its actual item definitions.
    private static Sprite FindNativeScrapIcon()
    {
        // Candidates combine every loaded Item asset with the round's item list when StartOfRound
        // exists. Items in both appear twice; the first two searches are unaffected, and the last
        // one counts distinct names so duplicates do not inflate a score.
        Item[] finds = Resources.FindObjectsOfTypeAll<Item>();
        Item[] candidates = StartOfRound.Instance?.allItemsList?.itemsList is var cached && cached != null ?
            finds.Concat(cached).ToArray() : finds;
        // First choice is a scrap item whose trimmed name matches a configured source name,
        // ignoring case, with names tried in list order.
        foreach (string sourceName in RaptorBlackPlushPresentationRules.VanillaScrapIconSourceNames)
        {
            Item native = candidates.FirstOrDefault(i => i != null &&
                i.isScrap && i.itemIcon != null &&
                string.Equals(i.itemName?.Trim(), sourceName, StringComparison.OrdinalIgnoreCase));
            if (native != null) return native.itemIcon;
        }

        Sprite gearSprite = Resources.FindObjectsOfTypeAll<Sprite>()
            .FirstOrDefault(sprite => sprite != null &&
                RaptorBlackPlushPresentationRules.IsNativeGearSpriteName(sprite.name));
        if (gearSprite != null) return gearSprite;

        // Last resort is the icon shared by the most distinct scrap names, ignoring this plush,
        // and only if at least two names use it. For example, icon A used by Cup, Cup and Bottle
        // scores 2 and beats icon B used by one name; with no shared icon the result is null.
        return candidates
            .Where(i => i != null && i.isScrap && i.itemIcon != null &&
                !string.Equals(i.itemName, DisplayName, StringComparison.OrdinalIgnoreCase))
            .GroupBy(i => i.itemIcon)
            .Select(g => new { Icon = g.Key, Uses = g.Select(i => i.itemName).Distinct().Count() })
            .Where(g => g.Uses >= 2)
            .OrderByDescending(g => g.Uses)
            .Select(g => g.Icon)
            .FirstOrDefault();
    }

    internal static void EnsureNativeScrapIcon()
    {
        // Can be called repeatedly. Once an icon has been selected and is still set, nothing is
        // searched; if the icon was later cleared, the search runs again.
        if (Definition == null || (_loggedNativeScrapIcon && Definition.itemIcon != null)) return;
        Sprite icon = FindNativeScrapIcon();
        if (icon == null)
        {
            // Warns only once, and only when the definition has no icon at all.
            if (Definition.itemIcon == null && !_warnedMissingScrapIcon)
            {
                _warnedMissingScrapIcon = true;
                RaptorPlugin.Log.LogWarning("[BlackPlush] vanilla gear icon not loaded yet; will retry on item spawn");
            }
            return;
        }
        // The icon is replaced whenever the search finds a different one, but the selection is
        // logged only the first time.
        if (Definition.itemIcon != icon)
            Definition.itemIcon = icon;
        if (_loggedNativeScrapIcon) return;
        _loggedNativeScrapIcon = true;
        RaptorPlugin.Log.LogInfo($"[BlackPlush] native scrap inventory icon selected: '{icon.name}'");
    }

    /// <summary>
    /// File layout is a 4-char tag, an Int32 vertex count and an Int32 index count, then 32 bytes
    /// per vertex (position, normal, uv floats), then Int32 indices. For example, 1000 vertices and
    /// 3000 indices need exactly 12 + 32000 + 12000 = 44012 bytes.
    /// </summary>
    private static Mesh LoadMesh(string path)
    {
        using FileStream fs = File.OpenRead(path);
        using BinaryReader br = new(fs);
        if (new string(br.ReadChars(4)) != "BPL1") throw new InvalidDataException("Black Plush geometry version mismatch.");
        int vertexCount = br.ReadInt32();
        int indexCount = br.ReadInt32();
        // The vertex count is capped at ushort.MaxValue so the mesh fits Unity's default 16-bit
        // index format, and the index count must form whole triangles.
        if (vertexCount <= 0 || vertexCount > ushort.MaxValue || indexCount < 3 || indexCount > 900000 || indexCount % 3 != 0)
            throw new InvalidDataException("Black Plush mesh contains invalid counts.");
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uvs = new Vector2[vertexCount];
        for (int i = 0; i < vertexCount; ++i)
        {
            vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
            uvs[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
        }
        int[] triangles = new int[indexCount];
        for (int i = 0; i < indexCount; ++i)
        {
            int index = br.ReadInt32();
            // Each index is bounds-checked as it is read, so a bad index fails here rather than
            // when the mesh is assigned.
            if (index < 0 || index >= vertexCount)
                throw new InvalidDataException("Black Plush mesh index exceeds vertex count.");
            triangles[i] = index;
        }
        if (fs.Position != fs.Length)
            throw new InvalidDataException("Black Plush mesh has unexpected trailing bytes.");
        Mesh mesh = new()
        {
            name = "BlackRaptorPlush_UserGLB",
            vertices = vertices,
            normals = normals,
            uv = uvs,
            triangles = triangles,
        };
        // Bounds are recomputed from the loaded vertices, while normals are kept exactly as read
        // from the file.
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// The 2x2 size is only a placeholder that LoadImage replaces with the decoded image size;
    /// mipmaps are requested, and a failed decode throws instead of returning a blank texture.
    /// </summary>
    internal static Texture2D LoadTexture(string path)
    {
        Texture2D tex = new(2, 2, TextureFormat.RGBA32, true);
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path)))
            throw new InvalidDataException("Could not load texture " + path);
        tex.name = Path.GetFileName(path);
        tex.wrapMode = TextureWrapMode.Repeat;
        return tex;
    }
}

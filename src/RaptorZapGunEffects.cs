/*
 * Plays a short electric impact at a world position on the local machine, with no network messages
 * of its own, using objects already loaded plus generated fallbacks. Play runs the visuals and the
 * audio in separate try blocks, so a failure in one still lets the other play. The visuals clone a
 * particle object read by reflection from a StormyWeather or, failing that, from a stored
 * PatcherTool, re-tune its particle systems through reflection, and then add twelve procedural
 * line arcs when an arc material can be made. The audio layers a generated crackle with the first
 * zap clip found on an ItemCharger, a stored PatcherTool or a StormyWeather. The arc material and
 * the crackle clip are built once and cached in static fields.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace LethalRaptor
{
    // Existing native game assets and StormyWeather objects. Nothing registered.
    internal static class RaptorZapGunEffects
    {
        /// <summary>
        /// Every reflection lookup uses these flags; when a field or property is absent, the ?.
        /// chain yields null and the caller moves on.
        /// </summary>
        private const BindingFlags PublicInstance = BindingFlags.Instance | BindingFlags.Public;
        /// <summary>
        /// Seconds before the arc burst root, and every arc under it, is destroyed.
        /// </summary>
        private const float ArcLifetime = 0.47f;
        /// <summary>
        /// PlayAudio keeps its emitter for this plus 0.15 s, 1.2 s in all.
        /// </summary>
        private const float NativeSoundBudget = 1.05f;

        /// <summary>
        /// Static caches shared by every call; each is kept once it has been built.
        /// </summary>
        private static Material _arcMaterial;
        private static AudioClip _impactCrackle;

        /// <summary>
        /// Returns null when the field is missing or holds no Component, which makes FindStorm skip
        /// that storm.
        /// </summary>
        private static Component NativeParticle(StormyWeather storm)
        {
            return typeof(StormyWeather).GetField("staticElectricityParticle", PublicInstance)?.GetValue(storm) as Component;
        }

        /// <summary>
        /// Search order: the current TimeOfDay weather effects, checking each effect object and
        /// permanent object including inactive children, then every loaded StormyWeather through
        /// Resources.FindObjectsOfTypeAll. Only a storm whose particle field is set counts, and the
        /// first such storm wins.
        /// </summary>
        private static StormyWeather FindStorm()
        {
            TimeOfDay instance = TimeOfDay.Instance;
            if (instance?.effects != null)
                foreach (WeatherEffect effect in instance.effects)
                {
                    if (effect == null) continue;
                    if (effect.effectObject != null)
                    {
                        StormyWeather storm = effect.effectObject.GetComponentInChildren<StormyWeather>(true);
                        if (storm != null && NativeParticle(storm) != null) return storm;
                    }
                    if (effect.effectPermanentObject != null)
                    {
                        StormyWeather storm = effect.effectPermanentObject.GetComponentInChildren<StormyWeather>(true);
                        if (storm != null && NativeParticle(storm) != null) return storm;
                    }
                }

            foreach (StormyWeather storm in Resources.FindObjectsOfTypeAll<StormyWeather>())
                if (storm != null && NativeParticle(storm) != null) return storm;
            return null;
        }

        internal static void Play(Vector3 position, RaptorAI ai)
        {
            if (ai == null || ai.isEnemyDead) return;
            try { PlayVisuals(position, ai); }
            catch (Exception exception)
            { RaptorPlugin.Log.LogWarning("[ZapShield] impact visuals failed: " + RaptorPrivacy.Error(exception)); }
            try { PlayAudio(position, ai); }
            catch (Exception exception)
            { RaptorPlugin.Log.LogWarning("[ZapShield] impact audio failed: " + RaptorPrivacy.Error(exception)); }
        }

        private static void PlayVisuals(Vector3 position, RaptorAI ai)
        {
            StormyWeather storm = FindStorm();
            Component source = storm != null ? NativeParticle(storm) : null;
            string sourceName = "StormyWeather.staticElectricityParticle";
            // The fallback scans stored item IDs for the first PatcherTool whose overheatParticle
            // resolves; sourceName records which path supplied the clone, for the log.
            if (source == null)
                foreach (ulong id in ai.ItemEating.StoredItemIds)
                {
                    PatcherTool patcher = ai.ItemEating.Resolve(id) as PatcherTool;
                    if (patcher == null) continue;
                    source = typeof(PatcherTool).GetField("overheatParticle", PublicInstance)?.GetValue(patcher) as Component;
                    if (source != null) { sourceName = "PatcherTool.overheatParticle FALLBACK"; break; }
                }

            // These counters feed only the log line below.
            int particleSystems = 0;
            int materialRenderers = 0;
            int played = 0;
            int emitted = 0;
            if (source != null)
            {
                try
                {
                    // The clone is detached from any parent and its transform reset, so the burst
                    // sits at the hit point with identity rotation and unit scale, wherever the
                    // source lived.
                    GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, position, Quaternion.identity);
                    clone.name = "LethalRaptor_ZapShield_StaticElectricity";
                    clone.transform.SetParent(null, true);
                    clone.transform.position = position;
                    clone.transform.rotation = Quaternion.identity;
                    clone.transform.localScale = Vector3.one;
                    // Extra defensive filter: never assume future pack prefabs are
                    // networked or script-free. Cloning a native Unity prefab is not
                    // spawning a Netcode object.
                    if (clone.GetComponentInChildren<Unity.Netcode.NetworkObject>(true) != null
                        || clone.GetComponentInChildren<Unity.Netcode.NetworkBehaviour>(true) != null
                        || clone.GetComponentInChildren<StormyWeather>(true) != null)
                    {
                        // The whole clone is discarded, and only the arcs below still appear for
                        // this impact.
                        UnityEngine.Object.Destroy(clone);
                        RaptorPlugin.Log.LogWarning("[ZapShield] native particle unexpectedly contains gameplay components; refused clone.");
                    }
                    else
                    {
                        // Embedded audio is stopped and disabled, so sound comes only from
                        // PlayAudio.
                        foreach (AudioSource emitter in clone.GetComponentsInChildren<AudioSource>(true))
                        {
                            emitter.Stop();
                            emitter.playOnAwake = false;
                            emitter.enabled = false;
                        }
                        // The source can be inactive, because the searches include inactive
                        // objects, so the clone is switched on explicitly; the same is done for
                        // each renderer and particle object below.
                        clone.SetActive(true);
                        // Prefabs and gameplay weapons can live on non-rendered physics/item layers.
                        foreach (Transform node in clone.GetComponentsInChildren<Transform>(true)) node.gameObject.layer = 0;
                        foreach (Renderer renderer in clone.GetComponentsInChildren<Renderer>(true))
                        {
                            renderer.gameObject.SetActive(true);
                            renderer.enabled = true;
                            if (renderer.sharedMaterial != null) materialRenderers++;
                        }
                        // Particle systems are matched by type name and driven entirely through
                        // reflection. Each becomes a single non-looping world-space burst: no
                        // start delay, a 0.28 m sphere shape and zero continuous rate; it is then
                        // cleared, played with its children and given 42 particles through Emit.
                        foreach (Component component in clone.GetComponentsInChildren<Component>(true))
                        {
                            if (component == null || component.GetType().FullName != "UnityEngine.ParticleSystem")
                                continue;
                            particleSystems++;
                            component.gameObject.SetActive(true);
                            SetModule(component, "main", "playOnAwake", false);
                            SetModule(component, "main", "loop", false);
                            SetModule(component, "main", "startDelayMultiplier", 0f);
                            SetModuleEnum(component, "main", "simulationSpace", "World");
                            SetModule(component, "shape", "enabled", true);
                            SetModuleEnum(component, "shape", "shapeType", "Sphere");
                            SetModule(component, "shape", "radius", 0.28f);
                            SetModule(component, "shape", "scale", Vector3.one);
                            SetModule(component, "emission", "enabled", true);
                            SetModule(component, "emission", "rateOverTimeMultiplier", 0f);
                            component.GetType().GetMethod("Clear", new[] { typeof(bool) })?.Invoke(component, new object[] { true });
                            MethodInfo play = component.GetType().GetMethod("Play", new[] { typeof(bool) });
                            if (play != null)
                            {
                                play.Invoke(component, new object[] { true });
                                played++;
                            }
                            MethodInfo emit = component.GetType().GetMethod("Emit", new[] { typeof(int) });
                            if (emit != null)
                            {
                                emit.Invoke(component, new object[] { 42 });
                                emitted++;
                            }
                        }
                        // Cleanup uses RaptorZapGunRules.SparkLifetimeSeconds, so the clone is
                        // removed 1.65 s after this call.
                        UnityEngine.Object.Destroy(clone, RaptorZapGunRules.SparkLifetimeSeconds);
                    }
                }
                catch (Exception exception)
                {
                    RaptorPlugin.Log.LogWarning("[ZapShield] native weather particle clone failed; using bright arc overlay: "
                        + RaptorPrivacy.Error(exception));
                }
            }

            // Arcs are spawned whether or not a native clone was made, so a visible effect remains
            // even when no particle source is found.
            int visibleArcs = SpawnVisibleArcs(position);
            RaptorPlugin.Log.LogInfo("[ZapShield] SPARK source=" + (source == null ? "unavailable" : sourceName) + "; "
                + "particleSystems=" + particleSystems + "; renderersWithMaterial=" + materialRenderers + "; "
                + "nativePlay=" + played + "; nativeEmit=" + emitted + "; brightArcs=" + visibleArcs + "; "
                + "arcTint=golden-yellow; Raptor=" + ai.NetworkObjectId + ", at=" + position + ".");
        }

        /// <summary>
        /// Returns null without caching when no supported shader exists, so the search repeats on
        /// the next impact. Templates are taken in order: the first opaque HDRP/Unlit material
        /// loaded, then the first opaque HDRP/Lit one; a material with no _SurfaceType property
        /// also counts as opaque.
        /// </summary>
        private static Material ArcMaterial()
        {
            if (_arcMaterial != null) return _arcMaterial;

            // Prefer an opaque HDRP shader already used by the current game's
            // lighting/weapon effects. Transparent shaders can become invisible in
            // scanner cameras when their keywords/queues are not copied exactly.
            Material template = null;
            foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (candidate == null || candidate.shader == null || candidate.shader.name != "HDRP/Unlit") continue;
                if (candidate.HasProperty("_SurfaceType") && candidate.GetFloat("_SurfaceType") != 0f) continue;
                template = candidate;
                break;
            }
            if (template == null)
                foreach (Material candidate in Resources.FindObjectsOfTypeAll<Material>())
                {
                    if (candidate == null || candidate.shader == null || candidate.shader.name != "HDRP/Lit")
                        continue;
                    if (candidate.HasProperty("_SurfaceType") && candidate.GetFloat("_SurfaceType") != 0f)
                        continue;
                    template = candidate;
                    break;
                }

            // Without a template, the shader is looked up by name, HDRP/Unlit first and then
            // HDRP/Lit.
            Shader shader = template != null ? template.shader : Shader.Find("HDRP/Unlit");
            if (shader == null || !shader.isSupported) shader = Shader.Find("HDRP/Lit");
            if (shader == null || !shader.isSupported) return null;

            Material arc = template != null ? new Material(template) : new Material(shader);
            arc.name = "LethalRaptor_ZapShield_ElectricArc";
            // Components above 1 make this an HDR color; the emissive copy is doubled to (3.0,
            // 2.5, 0.16).
            Color color = new Color(1.50f, 1.25f, 0.08f, 1f);
            if (arc.HasProperty("_UnlitColor")) arc.SetColor("_UnlitColor", color);
            if (arc.HasProperty("_BaseColor")) arc.SetColor("_BaseColor", color);
            if (arc.HasProperty("_Color")) arc.SetColor("_Color", color);
            if (arc.HasProperty("_EmissiveColor")) arc.SetColor("_EmissiveColor", color * 2f);
            if (arc.HasProperty("_SurfaceType")) arc.SetFloat("_SurfaceType", 0f); // opaque
            if (arc.HasProperty("_AlphaCutoffEnable")) arc.SetFloat("_AlphaCutoffEnable", 0f);
            // Texture maps are cleared so the flat color shows through unchanged.
            if (arc.HasProperty("_UnlitColorMap")) arc.SetTexture("_UnlitColorMap", null);
            if (arc.HasProperty("_BaseColorMap")) arc.SetTexture("_BaseColorMap", null);
            arc.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            arc.DisableKeyword("_ALPHATEST_ON");
            _arcMaterial = arc;
            return arc;
        }

        private static int SpawnVisibleArcs(Vector3 position)
        {
            Material material = ArcMaterial();
            if (material == null)
            {
                RaptorPlugin.Log.LogWarning("[ZapShield] no supported HDRP shader for bright electrical arc overlay.");
                return 0;
            }

            GameObject burst = new GameObject("LethalRaptor_ZapShield_BrightArcBurst");
            burst.layer = 0;
            burst.transform.position = position;
            // The seed mixes the scaled, truncated position with the frame number, so two impacts
            // at the same spot in different frames get different shapes. unchecked keeps
            // out-of-range float-to-int casts from throwing in a checked build.
            System.Random random = new System.Random(unchecked((int)(position.x * 353f)
                ^ (int)(position.y * 271f) ^ (int)(position.z * 877f) ^ Time.frameCount));

            for (int index = 0; index < 12; index++)
            {
                GameObject branchObject = new GameObject("Arc_" + index);
                branchObject.layer = 0;
                branchObject.transform.SetParent(burst.transform, false);
                LineRenderer branch = branchObject.AddComponent<LineRenderer>();
                // Points are local to the burst root, so destroying the root removes all twelve
                // arcs together.
                branch.useWorldSpace = false;
                branch.sharedMaterial = material;
                branch.enabled = true;
                branch.alignment = LineAlignment.View;
                // Every third arc, indexes 0, 3, 6 and 9, is drawn thicker, tapering from 0.044 to
                // 0.018 instead of from 0.026 to 0.010.
                branch.startWidth = index % 3 == 0 ? 0.044f : 0.026f;
                branch.endWidth = index % 3 == 0 ? 0.018f : 0.010f;
                branch.positionCount = 4;
                branch.startColor = Color.white;
                branch.endColor = Color.white;
                branch.numCapVertices = 2;

                Vector3 direction = new Vector3(
                    (float)random.NextDouble() * 2f - 1f,
                    (float)random.NextDouble() * 2f - 1f,
                    (float)random.NextDouble() * 2f - 1f);
                // Directions are drawn from the cube [-1,1]^3; a vector shorter than about 0.22 is
                // replaced by straight up, so normalizing stays stable.
                if (direction.sqrMagnitude < .05f) direction = Vector3.up;
                direction.Normalize();
                float length = .35f + (float)random.NextDouble() * .40f;
                // The tangent gives the sideways zigzag; for a near-vertical direction the cross
                // product with up collapses, so world right is used instead.
                Vector3 tangent = Vector3.Cross(direction, Vector3.up);
                if (tangent.sqrMagnitude < .03f) tangent = Vector3.right;
                tangent.Normalize();
                float jag = .05f + (float)random.NextDouble() * .12f;
                // Four points: the origin, a kink at 31% of the length offset +jag sideways, a
                // kink at 65% offset -0.8 jag, and the tip. Example: length 0.5 and jag 0.1 give
                // 0.155 along plus 0.1 sideways, 0.325 along minus 0.08 sideways, and 0.5 along.
                branch.SetPosition(0, Vector3.zero);
                branch.SetPosition(1, direction * (length * .31f) + tangent * jag);
                branch.SetPosition(2, direction * (length * .65f) - tangent * jag * .8f);
                branch.SetPosition(3, direction * length);
            }

            UnityEngine.Object.Destroy(burst, ArcLifetime);
            // The fixed count reports arcs created, not arcs actually seen.
            return 12;
        }

        /// <summary>
        /// Generates a 0.32 s mono clip, 14112 samples at 44100 Hz, once and caches it. A fixed
        /// seed drives a linear congruential step, so the waveform is the same each time it is
        /// generated; the top 23 bits of the state map to noise in [-1, 1].
        /// </summary>
        private static AudioClip FallbackCrackle()
        {
            if (_impactCrackle != null) return _impactCrackle;
            const int sampleRate = 44100;
            const int samples = 14112;
            float[] data = new float[samples];
            uint seed = 0xC0FFEEu;
            for (int i = 0; i < samples; i++)
            {
                double t = i / (double)sampleRate;
                seed = unchecked(seed * 1664525u + 1013904223u);
                double noise = ((seed >> 9) / 8388607.0) * 2.0 - 1.0;
                // Noise is gated by |sin(pi·168·t)|^5, which gives sharp bursts 168 times per
                // second. The chirp's frequency is 1650 − 3600t Hz, falling from 1650 Hz at the
                // start to about 498 Hz at 0.32 s.
                double carrier = Math.Pow(Math.Abs(Math.Sin(Math.PI * 168.0 * t)), 5.0);
                double chirp = Math.Sin(2.0 * Math.PI * (1650.0 * t - 1800.0 * t * t));
                // The envelope rises linearly over the first 1/350 s, about 2.9 ms, then decays as
                // e^(-15t), reaching about 0.008 at the end. Mixed samples stay within ±0.86,
                // since the weights sum to 0.86.
                double envelope = Math.Min(1.0, t * 350.0) * Math.Exp(-15.0 * t);
                data[i] = (float)(envelope * (.49 * carrier * noise + .37 * chirp));
            }
            AudioClip clip = AudioClip.Create("LethalRaptor_ZapShield_ImpactSnap", samples, 1, sampleRate, false);
            clip.SetData(data, 0);
            _impactCrackle = clip;
            return clip;
        }

        /// <summary>
        /// Priority: the first ItemCharger clip among loaded objects, then a stored PatcherTool's
        /// shock clip, then the storm's static-electricity clip. provenance names the winner, and
        /// PlayAudio uses it to choose a start offset.
        /// </summary>
        private static AudioClip NativeZapSound(RaptorAI ai, out string provenance)
        {
            foreach (ItemCharger charger in Resources.FindObjectsOfTypeAll<ItemCharger>())
            {
                if (charger == null || charger.zapAudio == null || charger.zapAudio.clip == null) continue;
                provenance = "ItemCharger.zapAudio";
                return charger.zapAudio.clip;
            }
            foreach (ulong id in ai.ItemEating.StoredItemIds)
            {
                PatcherTool patcher = ai.ItemEating.Resolve(id) as PatcherTool;
                if (patcher == null || patcher.shockAudio == null || patcher.shockAudio.clip == null) continue;
                provenance = "PatcherTool.shockAudio";
                return patcher.shockAudio.clip;
            }
            StormyWeather storm = FindStorm();
            if (storm != null && storm.staticElectricityAudio != null)
            {
                provenance = "StormyWeather.staticElectricityAudio";
                return storm.staticElectricityAudio;
            }
            provenance = "none";
            return null;
        }

        private static void PlayAudio(Vector3 position, RaptorAI ai)
        {
            // One temporary object holds both sources: the crackle plays whenever it could be
            // generated, and the zap clip plays over it when one was found.
            AudioClip zap = NativeZapSound(ai, out string provenance);
            GameObject emitter = new GameObject("LethalRaptor_ZapShield_Audio");
            emitter.layer = 0;
            emitter.transform.position = position;

            AudioSource transient = emitter.AddComponent<AudioSource>();
            transient.playOnAwake = false;
            // 0.88 keeps the sound mostly 3D with some 2D presence; linear rolloff runs from 3 m
            // to 30 m.
            transient.spatialBlend = .88f;
            transient.rolloffMode = AudioRolloffMode.Linear;
            transient.minDistance = 3f;
            transient.maxDistance = 30f;
            transient.dopplerLevel = 0f;
            transient.volume = .95f;
            AudioClip crackle = FallbackCrackle();
            if (crackle != null) transient.PlayOneShot(crackle, .85f);

            float offset = 0f;
            if (zap != null)
            {
                AudioSource audible = emitter.AddComponent<AudioSource>();
                audible.playOnAwake = false;
                audible.spatialBlend = .88f;
                audible.rolloffMode = AudioRolloffMode.Linear;
                audible.minDistance = 3f;
                audible.maxDistance = 30f;
                audible.dopplerLevel = 0f;
                audible.volume = .90f;
                audible.clip = zap;
                // StormyWeather's lightning SFX is long; only its last 900 ms
                // are played. ItemCharger/PatcherTool zap clips start from zero.
                if (provenance == "StormyWeather.staticElectricityAudio" && zap.length > 1.25f)
                    offset = Mathf.Max(0f, zap.length - .90f);
                // Example: a 3.0 s storm clip starts at 2.1 s, while a storm clip of 1.25 s or
                // less, or a clip from any other source, starts at 0.
                audible.time = offset;
                audible.Play();
            }

            // The emitter is destroyed after 1.2 s, which also cuts off any clip still playing at
            // that point.
            UnityEngine.Object.Destroy(emitter, NativeSoundBudget + .15f);
            RaptorPlugin.Log.LogInfo("[ZapShield] AUDIO source=" + provenance + "; clip="
                + (zap != null ? zap.name : "none") + "; " + "clipSeconds=" + (zap != null ? zap.length : 0f).ToString("0.00")
                + "; offset=" + offset.ToString("0.00") + "s; impactSnap=" + (crackle != null ? "PLAY" : "MISSING")
                + "; at=" + position + ".");
        }

        /// <summary>
        /// Reads the module struct by property name and sets one member on the boxed copy; Unity
        /// particle modules pass their setters through to the owning system, so the change takes
        /// effect. A missing, read-only or throwing member just returns false, and the callers
        /// ignore the result.
        /// </summary>
        private static bool SetModule(Component particle, string module, string member, object value)
        {
            try
            {
                object moduleValue = particle.GetType().GetProperty(module, PublicInstance)?.GetValue(particle);
                PropertyInfo property = moduleValue?.GetType().GetProperty(member, PublicInstance);
                if (property == null || !property.CanWrite) return false;
                property.SetValue(moduleValue, value);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Works like SetModule, but converts the name to the property's enum type with Enum.Parse;
        /// an unknown name throws inside the try and returns false.
        /// </summary>
        private static bool SetModuleEnum(Component particle, string module, string member, string name)
        {
            try
            {
                object moduleValue = particle.GetType().GetProperty(module, PublicInstance)?.GetValue(particle);
                PropertyInfo property = moduleValue?.GetType().GetProperty(member, PublicInstance);
                if (property == null || !property.CanWrite || !property.PropertyType.IsEnum) return false;
                property.SetValue(moduleValue, Enum.Parse(property.PropertyType, name));
                return true;
            }
            catch { return false; }
        }
    }
}

/*
 * Supplies the Black Vulture terminal text and drives the Terminal's own VideoPlayer to show a
 * turntable video from the asset directory when that entry is opened. GetDisplayText reads the
 * packaged text file, falls back to an embedded copy, and normalises it. Install records the entry
 * node and a file URL, then locates Harmony by reflection and patches Terminal.LoadTerminalImage
 * and Terminal.QuitTerminal once. The patches share _entry and _url: opening the entry switches
 * the player to that URL and plays it, while loading another page or quitting stops it and
 * restores the clip source. All player and UI access goes through reflection inside try/catch
 * blocks.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;

namespace LethalRaptor;

/// Adds the official-style file/scan entry, routes local content opening to
/// Terminal with a deterministic H.264 import, and always uses that native
/// progressive VideoPlayer path for the real turntable.
internal static class RaptorBestiary
{
    internal const string PublicName = "Black Vulture";
    internal const string VideoFileName = "raptor_bestiary_turntable.m4v";
    internal const string EntryFileName = "lethal_raptor_bestiary_entry.txt";
    private const string EmbeddedEntryResource =
        "LethalRaptor.Bestiary.BlackVulture.txt";
    /// <summary>
    /// Set by Install and compared by reference in the patches to recognise the entry page.
    /// </summary>
    private static TerminalNode _entry;
    /// <summary>
    /// Prevents Terminal from being patched twice when Install is called again.
    /// </summary>
    private static bool _installed;
    private static bool _videoErrorLogged;
    /// <summary>
    /// Absolute file URL of the video, or empty if the file was missing; every patch returns at
    /// once while it is empty.
    /// </summary>
    private static string _url = "";
    /// <summary>
    /// Used both for reflected Terminal fields and for Terminal method lookup, so non-public
    /// members are found too.
    /// </summary>
    private static readonly BindingFlags InstanceFields =
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

    internal static string GetDisplayText(string assetDirectory)
    {
        string reviewedReport;
        string path = Path.Combine(assetDirectory, EntryFileName);
        // Any failure, including a missing file, falls back to the embedded resource; only a
        // missing embedded resource throws.
        try
        {
            if (!File.Exists(path)) throw new FileNotFoundException(
                "Packaged entry text missing", path);
            reviewedReport = File.ReadAllText(path, Encoding.UTF8);
        }
        catch (Exception ex)
        {
            // A partial/legacy mod package must not permanently blank the
            // Terminal body. The packaged source remains the normal target.
            RaptorPlugin.Log.LogWarning("[Bestiary] external eyewitness entry unavailable; using embedded original: " +
                RaptorPrivacy.Error(ex));
            using Stream embedded = typeof(RaptorBestiary).Assembly
                .GetManifestResourceStream(EmbeddedEntryResource) ??
                throw new InvalidDataException("Embedded Black Vulture eyewitness report missing");
            using StreamReader reader = new(embedded, Encoding.UTF8);
            reviewedReport = reader.ReadToEnd();
        }
        // Line endings become \n and non-breaking spaces become plain spaces before trimming.
        string normalized = reviewedReport
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Replace('\u00A0', ' ')
            .Trim();
        // Repeats until no triple newline remains, because one Replace pass can leave one behind;
        // for example, four newlines become three, then two.
        while (normalized.Contains("\n\n\n")) normalized =
            normalized.Replace("\n\n\n", "\n\n");
        return "BLACK VULTURE\n\n" + normalized + "\n\n";
    }

    internal static void Install(TerminalNode entry, string assetDirectory)
    {
        _entry = entry;
        // The URL is refreshed on every call, even after patching has already been done.
        string videoPath = Path.Combine(assetDirectory, VideoFileName);
        if (File.Exists(videoPath))
            _url = new Uri(Path.GetFullPath(videoPath)).AbsoluteUri;
        else
            RaptorPlugin.Log.LogWarning(
                "[Bestiary] video file missing: " + VideoFileName +
                "; creature text and scan functionality remain available.");
        if (_installed) return;
        try
        {
            // Harmony is looked up by assembly-qualified name first, then by scanning loaded
            // assemblies, so this code has no compile-time Harmony reference.
            Type harmonyType = Type.GetType("HarmonyLib.Harmony, 0Harmony", false) ??
                Type.GetType("HarmonyLib.Harmony, 0Harmony20", false);
            Type methodType = Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false) ??
                Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony20", false);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                harmonyType ??= assembly.GetType("HarmonyLib.Harmony", false);
                methodType ??= assembly.GetType("HarmonyLib.HarmonyMethod", false);
            }
            if (harmonyType == null || methodType == null)
                throw new InvalidOperationException("BepInEx Harmony runtime unavailable");
            // The string passed to the constructor is the Harmony instance id.
            object patcher = Activator.CreateInstance(harmonyType, new object[] { "LethalRaptor.BlackVulture.Bestiary.v169" });
            Patch(harmonyType, methodType, patcher, "LoadTerminalImage",
                "BeforeLoadTerminalImage", "AfterLoadTerminalImage");
            Patch(harmonyType, methodType, patcher, "QuitTerminal", null,
                "AfterQuitTerminal");
            _installed = true;
            RaptorPlugin.Log.LogInfo(
                "[Bestiary] Black Vulture entry registered: file text, vulture keyword, vanilla scan unlock, and native terminal H.264 video URL hook; videoPresent=" +
                File.Exists(videoPath));
        }
        catch (Exception ex)
        {
            RaptorPlugin.Log.LogWarning("[Bestiary] video hook unavailable; report still registered: " + RaptorPrivacy.Error(ex));
        }
    }

    /// <summary>
    /// Calls the first public instance Harmony.Patch overload whose first parameter is MethodBase,
    /// filling the prefix and postfix slots by parameter name with HarmonyMethod wrappers; unused
    /// slots stay null. Throws if the Terminal method, the named parameter or the static handler
    /// cannot be found.
    /// </summary>
    private static void Patch(Type harmony, Type harmonyMethod, object patcher,
        string nativeMethodName, string prefixMethodName, string postfixMethodName)
    {
        MethodInfo target = typeof(Terminal).GetMethod(nativeMethodName, InstanceFields) ??
            throw new MissingMethodException("Terminal." + nativeMethodName);
        MethodInfo patch = harmony.GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == "Patch" && m.GetParameters().Length >= 2 &&
                m.GetParameters()[0].ParameterType == typeof(MethodBase));
        object[] args = new object[patch.GetParameters().Length];
        args[0] = target;
        var parameters = patch.GetParameters();
        foreach (var pair in new[] { ("prefix", prefixMethodName), ("postfix", postfixMethodName) })
        {
            if (pair.Item2 == null) continue;
            int index = Array.FindIndex(parameters, p => p.Name == pair.Item1);
            // Slot 0 holds the original method, so a match there, or no match at all, is treated
            // as missing.
            if (index < 1) throw new MissingMethodException("Harmony.Patch(" + pair.Item1 + ")");
            MethodInfo replacement = typeof(RaptorBestiary).GetMethod(pair.Item2,
                BindingFlags.Static | BindingFlags.NonPublic) ??
                throw new MissingMethodException("RaptorBestiary." + pair.Item2);
            args[index] = Activator.CreateInstance(harmonyMethod, new object[] { replacement });
        }
        patch.Invoke(patcher, args);
    }

    // When another page is loaded while the native player still holds our
    // turntable URL, stop it and hand the player back to its clip source.
    private static void BeforeLoadTerminalImage(Terminal __instance, TerminalNode __0)
    {
        // Harmony supplies the Terminal as __instance and the requested node as __0. The player is
        // touched only when a different node is loading and the player still holds this URL, so
        // vanilla video pages keep working.
        if (ReferenceEquals(__0, _entry) || string.IsNullOrEmpty(_url)) return;
        try
        {
            object player = typeof(Terminal).GetField("videoPlayer", InstanceFields)?.GetValue(__instance);
            if (player == null || !string.Equals((string)player.GetType().GetProperty("url")?.GetValue(player), _url,
                StringComparison.OrdinalIgnoreCase)) return;
            player.GetType().GetMethod("Stop", Type.EmptyTypes)?.Invoke(player, null);
            SetEnum(player, "source", "VideoClip");
        }
        catch (Exception ex) { RaptorPlugin.Log.LogWarning("[Bestiary] could not reset vanilla video source: " + RaptorPrivacy.Error(ex)); }
    }

    // Native Terminal.LoadTerminalImage resets the video source every page
    // visit, so always converge the same absolute video URL on each entry.
    private static void AfterLoadTerminalImage(Terminal __instance, TerminalNode __0)
    {
        if (!ReferenceEquals(__0, _entry) || string.IsNullOrEmpty(_url)) return;
        try
        {
            object player = typeof(Terminal).GetField("videoPlayer", InstanceFields)?.GetValue(__instance);
            object image = typeof(Terminal).GetField("terminalImage", InstanceFields)?.GetValue(__instance);
            object texture = typeof(Terminal).GetField("videoTexture", InstanceFields)?.GetValue(__instance);
            // All three native UI objects must exist; if not, the failure is logged once by the
            // handler below.
            if (player is not UnityEngine.Behaviour playerBehaviour || image is not UnityEngine.Behaviour imageBehaviour || texture == null)
                throw new InvalidOperationException("Terminal native video UI is unavailable");
            Type playerType = player.GetType();
            // Source is switched to Url before the texture and URL are applied, and both
            // behaviours are enabled before Play is invoked.
            SetEnum(player, "source", "Url");
            SetEnum(player, "renderMode", "RenderTexture");
            SetProperty(player, "targetTexture", texture);
            SetProperty(player, "url", _url);
            SetProperty(player, "isLooping", true);
            SetProperty(player, "playOnAwake", false);
            SetProperty(image, "texture", texture);
            imageBehaviour.enabled = true;
            playerBehaviour.enabled = true;
            playerType.GetMethod("Play", BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null)?.Invoke(player, null);
            RaptorPlugin.Log.LogInfo("[Bestiary] Black Vulture turntable playback requested in native Terminal");
        }
        catch (Exception ex)
        {
            // Only the first failure is logged, so revisiting the page does not repeat the
            // warning.
            if (_videoErrorLogged) return;
            _videoErrorLogged = true;
            RaptorPlugin.Log.LogWarning("[Bestiary] could not start the native turntable: " + RaptorPrivacy.Error(ex));
        }
    }

    // Preserve the official idle fallback on the shared Terminal component
    // after quitting.
    private static void AfterQuitTerminal(Terminal __instance)
    {
        // Uses the same URL check as the page-load handler, so quitting from other pages changes
        // nothing; errors here are ignored.
        if (string.IsNullOrEmpty(_url)) return;
        try
        {
            object player = typeof(Terminal).GetField("videoPlayer", InstanceFields)?.GetValue(__instance);
            if (player == null) return;
            if (!string.Equals((string)player.GetType().GetProperty("url")?.GetValue(player),
                _url, StringComparison.OrdinalIgnoreCase)) return;
            player.GetType().GetMethod("Stop", Type.EmptyTypes)?.Invoke(player, null);
            SetEnum(player, "source", "VideoClip");
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Throws MissingMemberException when the public instance property is absent or read-only.
    /// </summary>
    private static void SetProperty(object target, string property, object value)
    {
        PropertyInfo p = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
        if (p == null || !p.CanWrite) throw new MissingMemberException(target.GetType().Name + "." + property);
        p.SetValue(target, value);
    }

    /// <summary>
    /// Parses the enum member by name from the property's own type, so no video enum type is
    /// referenced directly; an unknown name makes Enum.Parse throw.
    /// </summary>
    private static void SetEnum(object target, string property, string value)
    {
        PropertyInfo p = target.GetType().GetProperty(property, BindingFlags.Public | BindingFlags.Instance);
        if (p == null || !p.PropertyType.IsEnum || !p.CanWrite)
            throw new MissingMemberException(target.GetType().Name + "." + property);
        p.SetValue(target, Enum.Parse(p.PropertyType, value));
    }
}

/*
 * Reads clan tags from an optional assembly named EvtavelClanWarfare through reflection, so no
 * compile-time reference is needed. Available reports whether that assembly is loaded and
 * CrossClan is enabled. GetClanTag walks a static Instance, its Data, the player record and then
 * the clan, and yields an empty string whenever a step is missing or throws.
 */
using System;
using System.Linq;
using System.Reflection;
using WeldeTor.Core;

namespace WeldeTor.Integrations;

internal static class FcwBridge
{
    /// <summary>
    /// Re-evaluated on every read, scanning the loaded assemblies each time.
    /// </summary>
    internal static bool Available => Plugin.Settings != null && Plugin.Settings.CrossClan.Value && AppDomain.CurrentDomain.GetAssemblies().Any(x => x.GetName().Name == "EvtavelClanWarfare");

    internal static string GetClanTag(long playerId)
    {
        try
        {
            // Minimal reflection bridge: no hard FCW dependency.
            Assembly? fcw = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == "EvtavelClanWarfare");
            if (fcw == null) return "";
            Type? type = fcw.GetType("EvtavelClanWarfare.Core.WarfareManager");
            object? instance = type?.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
            object? data = type?.GetProperty("Data", BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance);
            // Method lookups need exact signatures: GetPlayer(long) and, below, GetClan(int).
            object? player = data?.GetType().GetMethod("GetPlayer", new[] { typeof(long) })?.Invoke(data, new object[] { playerId });
            object? clanId = player?.GetType().GetField("ClanId")?.GetValue(player);
            object? clan = data?.GetType().GetMethod("GetClan", new[] { typeof(int) })?.Invoke(data, new[] { clanId! });
            return clan?.GetType().GetField("Tag")?.GetValue(clan)?.ToString() ?? "";
        }
        catch
        {
            // Any reflection or invocation failure leaves the caller with an empty tag.
            return "";
        }
    }
}

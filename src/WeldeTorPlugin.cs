/*
 * Boots the party mod as a BepInEx plugin. Awake records the instance, copies config files from
 * older locations into a nested config folder, and loads settings from the file in that folder. It
 * then attaches the party manager, network, HUD and map components to its own game object,
 * registers party commands and applies all Harmony patches in the assembly. Info needs Instance,
 * and Debug also reads Settings.DebugLogging, so both work only after Awake has set those fields.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WeldeTor.Core;
using WeldeTor.Network;
using WeldeTor.UI;
using WeldeTor.Map;
namespace WeldeTor{[BepInPlugin(PluginGuid,PluginName,PluginVersion)]
public sealed class Plugin:BaseUnityPlugin{public const string PluginGuid="dalbetra.weldetor";public const string PluginName="WeldeTor";public const string PluginVersion="0.2.10";internal static Plugin Instance;internal static PartyConfig Settings;void Awake(){Instance=this;CalsafenPaths.MigrateLegacyRuntimeData();Settings=new PartyConfig(new BepInEx.Configuration.ConfigFile(CalsafenPaths.ConfigFilePath,true));gameObject.AddComponent<PartyManager>();gameObject.AddComponent<PartyNetwork>();gameObject.AddComponent<PartyHud>();gameObject.AddComponent<PartyMapService>();WeldeTor.Commands.PartyCommands.Register();new Harmony(PluginGuid).PatchAll();Logger.LogInfo("[WeldeTor] "+PluginVersion+" starting; complete server-authoritative Party Hall flow enabled.");}internal static void Info(string message){Instance.Logger.LogInfo("[WeldeTor] "+message);}internal static void Debug(string message){if(Settings.DebugLogging.Value)Instance.Logger.LogInfo("[WeldeTor] "+message);}}
/// <summary>
/// Every runtime path resolves under BepInEx's config path, inside the nested "__CALSAFEN/WeldeTor"
/// folder, so the config file and the membership file share one directory.
/// </summary>
static class CalsafenPaths
{
    internal static string ConfigDirectory
    {
        get { return System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "__CALSAFEN", "WeldeTor"); }
    }

    internal static string ConfigFilePath
    {
        get { return System.IO.Path.Combine(ConfigDirectory, "dalbetra.weldetor.cfg"); }
    }

    internal static string MembershipFilePath
    {
        get { return System.IO.Path.Combine(ConfigDirectory, "PartyMembership.json"); }
    }

    /// <summary>
    /// Awake calls this before PartyConfig is built, so a config file migrated here is the one that
    /// the settings then load.
    /// </summary>
    internal static void MigrateLegacyRuntimeData()
    {
        // Any IO failure, such as a denied directory or a locked file, is caught and logged
        // through Plugin.Info, and startup continues. This works because Awake sets Instance
        // before this call.
        try
        {
            System.IO.Directory.CreateDirectory(ConfigDirectory);
            // The older config file sat directly in the config root, and the older membership file
            // sat in a plain WeldeTor subfolder.
            CopyIfMissing(System.IO.Path.Combine(BepInEx.Paths.ConfigPath,"dalbetra.weldetor.cfg"), ConfigFilePath);
            CopyIfMissing(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "WeldeTor", "PartyMembership.json"), MembershipFilePath);
        }
        catch (Exception ex) { Plugin.Info("Runtime data migration skipped safely: " + ex.Message); }
    }

    static void CopyIfMissing(string source, string destination)
    {
        // Copies only when the destination is absent and the source exists, so a file already in
        // the new folder is never replaced. Passing false for overwrite makes a copy that races
        // into an existing file throw, and the caller catches that.
        if (!System.IO.File.Exists(destination) && System.IO.File.Exists(source)) System.IO.File.Copy(source, destination, false);
    }
}
sealed class PartyConfig{
internal readonly ConfigEntry<bool> Enabled,Persist,Browser,HudEnabled,ShowMap,ShowMiniMap,DebugLogging,CrossClan,EnemyClan;
internal readonly ConfigEntry<int> MaxMembers,OfflineRetention,EmptyDisband,UiLayoutVersion,InviteTimeoutSeconds,JoinRequestTimeoutSeconds;
/// <summary>
/// The Normalized entries hold centers as screen fractions. HudPosX/HudPosY and the launcher
/// entries hold the older fixed offsets.
/// </summary>
internal readonly ConfigEntry<float> PingCooldown,HudScale,HudPosX,HudPosY,LauncherPosX,LauncherPosY,HudNormalizedX,HudNormalizedY,PartyButtonNormalizedX,PartyButtonNormalizedY;
internal readonly ConfigEntry<bool> ShowDistance,ShowHp,ShowClanTag,ShowPins,ShowPings,PartyButtonAttachedToMinimap,PartyPanelDefaultBelowMinimap,HudPositionSaved,PartyButtonPositionSaved,MembersCanInvite;
internal readonly ConfigEntry<string> PartyWindowHotkey;
internal PartyConfig(ConfigFile c){Enabled=c.Bind("General","Enabled",true);DebugLogging=c.Bind("General","DebugLogging",false);MaxMembers=c.Bind("Party","PartyMaxMembers",0);Persist=c.Bind("Party","PersistPartyMembership",true);OfflineRetention=c.Bind("Party","PartyOfflineRetentionMinutes",60);EmptyDisband=c.Bind("Party","DisbandEmptyPartyMinutes",15);MembersCanInvite=c.Bind("Party","MembersCanInvite",false,"Allow regular party members to invite online players. The server always validates this permission.");InviteTimeoutSeconds=c.Bind("Party","InviteTimeoutSeconds",30,"Seconds before a pending party invitation expires.");JoinRequestTimeoutSeconds=c.Bind("Party","JoinRequestTimeoutSeconds",60,"Seconds before a pending request to join expires.");Browser=c.Bind("Browser","EnablePartyBrowser",true);ShowMap=c.Bind("Map","ShowPartyMembersOnMap",true);ShowMiniMap=c.Bind("Map","ShowPartyMembersOnMinimap",true);PingCooldown=c.Bind("Map","PartyPingCooldownSeconds",3f);CrossClan=c.Bind("FCW","AllowCrossClanParty",true);EnemyClan=c.Bind("FCW","AllowEnemyClanParty",true);HudEnabled=c.Bind("UI","EnablePartyHUD",true);HudScale=c.Bind("UI","HUDScale",1f);HudPosX=c.Bind("UI","HUDPosX",30f);HudPosY=c.Bind("UI","HUDPosY",-180f);HudNormalizedX=c.Bind("UI","PartyHudNormalizedX",0f,"Saved HUD center X as a screen fraction.");HudNormalizedY=c.Bind("UI","PartyHudNormalizedY",0f,"Saved HUD center Y as a screen fraction.");HudPositionSaved=c.Bind("UI","PartyHudPositionSaved",false,"Whether Party HUD has a player-saved position.");PartyButtonNormalizedX=c.Bind("UI","PartyButtonNormalizedX",0f,"Saved PARTY button center X as a screen fraction.");PartyButtonNormalizedY=c.Bind("UI","PartyButtonNormalizedY",0f,"Saved PARTY button center Y as a screen fraction.");PartyButtonPositionSaved=c.Bind("UI","PartyButtonPositionSaved",false,"Whether the PARTY button has a player-saved position.");
 PartyButtonAttachedToMinimap=c.Bind("UI","PartyButtonAttachedToMinimap",true,"Legacy compatibility value. Reset places the PARTY button above the minimap.");
 PartyPanelDefaultBelowMinimap=c.Bind("UI","PartyPanelDefaultBelowMinimap",true,"Place the compact Party HUD below the minimap until moved.");
LauncherPosX=c.Bind("UI","PartyLauncherPosX",-24f,"Legacy launcher X value.");LauncherPosY=c.Bind("UI","PartyLauncherPosY",-420f,"Legacy launcher Y value.");ShowDistance=c.Bind("UI","ShowDistance",true);ShowHp=c.Bind("UI","ShowHP",true);ShowClanTag=c.Bind("UI","ShowClanTag",true);ShowPins=c.Bind("UI","ShowPartyMapPins",true);ShowPings=c.Bind("UI","ShowPartyPings",true);PartyWindowHotkey=c.Bind("UI","PartyWindowHotkey","F2","Keyboard key used to open and close Party Hall. Invalid values safely fall back to F2.");UiLayoutVersion=c.Bind("UI","PartyUiLayoutVersion",0,"Internal local UI layout migration marker.");
// On first run the stored version is the default 0, which triggers this reset. It clears both
// saved positions, reattaches the button to the minimap and writes 26, so it runs once per config
// file until the version marker changes.
if(UiLayoutVersion.Value<26){ PartyButtonPositionSaved.Value=false; HudPositionSaved.Value=false; PartyButtonAttachedToMinimap.Value=true; UiLayoutVersion.Value=26; }
// Example: " f5 " passes and is left as stored. "F13", "Space", "R" and "F6" are all rewritten to
// F2, even though F6 and R would otherwise parse.
string hotkeyText=PartyWindowHotkey.Value?.Trim()??string.Empty; KeyCode hotkey; if(!TryParseKey(hotkeyText,out hotkey)||string.Equals(hotkeyText,"R",StringComparison.OrdinalIgnoreCase)||string.Equals(hotkeyText,"F6",StringComparison.OrdinalIgnoreCase)) PartyWindowHotkey.Value="F2";}
/// <summary>
/// The key is reparsed on every read, so a config value edited after startup takes effect on the
/// next read.
/// </summary>
internal KeyCode ParsedPartyHotkey{get{return ParseKey(PartyWindowHotkey?.Value);}}
/// <summary>
/// Both a rejected value and an exception resolve to F2, so callers always get a usable key.
/// </summary>
internal static KeyCode ParseKey(string value){try{KeyCode k;return TryParseKey(value,out k)?k:KeyCode.F2;}catch{}return KeyCode.F2;}
/// <summary>
/// All spaces are removed and the text is uppercased. Only a single letter A–Z or F1–F12 that also
/// names a KeyCode is accepted. For example, "f 12" becomes "F12" and is accepted, "1" is rejected
/// as a non-letter, and "F0" fails the range check.
/// </summary>
static bool TryParseKey(string value,out KeyCode parsed){parsed=KeyCode.F2;string text=(value??string.Empty).Replace(" ",string.Empty).Trim().ToUpperInvariant();KeyCode candidate; if(!Enum.TryParse<KeyCode>(text,true,out candidate)) return false; if(text.Length==1&&text[0]>='A'&&text[0]<='Z'){parsed=candidate;return true;} int number; if(text.Length>=2&&text[0]=='F'&&int.TryParse(text.Substring(1),out number)&&number>=1&&number<=12){parsed=candidate;return true;} return false;}}}

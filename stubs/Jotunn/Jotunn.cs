// Stand-in for Jotunn (Main, Logger, Jotunn.Utils, Jotunn.Configs, the copy-in ConfigurationManagerAttributes): written from the plug-in's calls.
using System;
using BepInEx.Logging;
using UnityEngine;

// Jotunn ships this class for mods to copy into the global namespace; the config manager reads it off a setting's tags.
public sealed class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    public static class Logger
    {
        private static readonly ManualLogSource Source = new ManualLogSource("Jotunn");

        public static void LogInfo(object data) => Source.LogInfo(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
        public static void LogError(object data) => Source.LogError(data);
    }
}

namespace Jotunn.Extensions
{
    // The plug-in only names this namespace; it calls nothing in it.
    public static class ExtensionsPlaceholder
    {
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibilityAttribute(CompatibilityLevel enforce, VersionStrictness strictness)
        {
            EnforceModOnClients = enforce;
            EnforceSameVersion = strictness;
        }
    }

    public static class AssetUtils
    {
        public static bool LoadImage(Texture2D tex, byte[] data) => tex != null && data != null && ImageConversion.LoadImage(tex, data);
    }
}

namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
    }

    public class RequirementConfig
    {
        public string Item;
        public int Amount;
        public int AmountPerLevel;
        public bool Recover;

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }

    public class PieceConfig
    {
        public string Name;
        public string Description;
        public Sprite Icon;
        public string PieceTable;
        public string Category;
        public string CraftingStation;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

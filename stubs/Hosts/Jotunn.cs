// Stand-in for Jötunn, the modding library the plug-in is built on: its id, the network
// compatibility attribute, the vanilla-prefabs event and the text manager.
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceMod, VersionStrictness enforceVersion)
        {
            EnforceModOnClients = enforceMod; EnforceSameVersion = enforceVersion;
        }
    }
}

namespace Jotunn.Entities
{
    /// <summary>One mod's texts: per language, the keys (without "$") and their text.</summary>
    public class CustomLocalization
    {
        readonly Dictionary<string, Dictionary<string, string>> languages = new();

        public void AddTranslation(ref string language, Dictionary<string, string> tokens)
        {
            if (!languages.TryGetValue(language, out var known)) { languages[language] = known = new(); }
            foreach (var pair in tokens) { known[pair.Key] = pair.Value; }
        }

        public IReadOnlyDictionary<string, string> GetTranslations(string language) =>
            languages.TryGetValue(language, out var known) ? known : new Dictionary<string, string>();
    }
}

namespace Jotunn.Extensions
{
    public static class ObjectExtensions { }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        /// <summary>Raised once the game's own prefabs can be looked up.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>The host's part: the game has loaded its prefabs.</summary>
        public static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new();
        readonly Jotunn.Entities.CustomLocalization localization = new();

        /// <summary>The calling mod's texts; every call returns the same one.</summary>
        public Jotunn.Entities.CustomLocalization GetLocalization() => localization;
    }
}

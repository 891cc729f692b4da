// Stand-in for the R2API helper library: its plug-ins (so hard dependencies on them resolve), LanguageAPI and
// the SystemInitializerInjector.
using System;
using System.Collections.Generic;
using BepInEx;
using RoR2;

namespace R2API
{
    [BepInPlugin(PluginGUID, "R2API", "5.0.0")]
    public sealed class R2API : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api";
    }

    [BepInPlugin(PluginGUID, "R2API.Language", "1.0.0")]
    [BepInDependency(R2API.PluginGUID)]
    public sealed class LanguageAPI : BaseUnityPlugin
    {
        public const string PluginGUID = "com.bepis.r2api.language";
        /// <summary>Adds a token to the game's language table.</summary>
        public static void Add(string key, string value) => Language.strings[key] = value;
    }
}

namespace R2API.Utils
{
    public static class SystemInitializerInjector
    {
        /// <summary>Makes the initializers of typeToInject wait for those of dependency.</summary>
        public static void InjectDependency(Type typeToInject, Type dependency)
        {
            if (!SystemInitializerAttribute.injected.TryGetValue(typeToInject, out var list))
                SystemInitializerAttribute.injected[typeToInject] = list = new List<Type>();
            if (!list.Contains(dependency)) list.Add(dependency);
        }
    }
}

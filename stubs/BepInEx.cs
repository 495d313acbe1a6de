// Stand-in for BepInEx 5, the mod loader: the plug-in attribute, the base class with its logger,
// and the chainloader's table of loaded plug-ins, which also loads a plug-in as BepInEx does.
// BepInEx ships HarmonyX, whose UnpatchSelf the real Harmony lacks: it is added here over Harmony.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch that this Harmony instance applied, and no other.</summary>
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        protected BaseUnityPlugin() { Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name); }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string source;
        public ManualLogSource(string source) { this.source = source; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + source + "] " + data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        /// <summary>
        /// Loads a plug-in as the chainloader does: its info is listed under its GUID, then the
        /// plug-in is added to the manager's GameObject, which runs its Awake.
        /// </summary>
        public static BaseUnityPlugin Load(Type type, GameObject manager)
        {
            var info = new PluginInfo { Metadata = type.GetCustomAttribute<BepInPlugin>() };
            PluginInfos[info.Metadata.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(type);
            return info.Instance;
        }
    }
}

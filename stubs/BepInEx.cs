// Stand-in for the BepInEx mod loader: BaseUnityPlugin, BepInPlugin, ManualLogSource, and the chain loader
// that puts each plug-in of an assembly on a kept GameObject, as the loader does at the game's start.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; } public string Name { get; } public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }
        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string> Written;
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        private void Log(string level, object data) { Written?.Invoke("[" + level + ":" + SourceName + "] " + data); }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static void LoadPlugins(Assembly assembly)
        {
            foreach (Type t in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null))
            {
                // Makes a new host object for each plug-in type, whereas BepInEx's chain loader
                // adds all plug-ins to one shared BepInEx_Manager object.
                GameObject host = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(host);
                host.AddComponent(t);
            }
        }
    }
}

// Stand-in for BepInEx, the mod loader, logging to the console.
using System;
using System.Reflection;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        /// <summary>
        /// Only Name is kept in this stub; BepInEx's attribute also exposes GUID and Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) => this.Name = Name;
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected Logging.ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            Logger = new Logging.ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) => this.sourceName = sourceName;

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName}] {data}");

        public void LogError(object data) => Console.WriteLine($"[Error  :{sourceName}] {data}");
    }
}

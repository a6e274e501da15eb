// Stand-in for the BepInEx mod loader, which can't be had here: the plug-in base class, the
// [BepInPlugin] attribute, and the loader's part, which finds the [BepInPlugin] classes in a
// plug-in assembly and adds each, once, to a GameObject of its own.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }
    }

    public class BaseUnityPlugin : MonoBehaviour
    {
    }

    public static class PluginLoader
    {
        private static readonly HashSet<Type> s_loaded = new HashSet<Type>();

        public static List<BaseUnityPlugin> Load(Assembly assembly)
        {
            List<BaseUnityPlugin> plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                BepInPlugin info = type.GetCustomAttribute<BepInPlugin>();
                if (info != null && typeof(BaseUnityPlugin).IsAssignableFrom(type) && s_loaded.Add(type))
                {
                    Debug.Log($"Loading [{info.Name} {info.Version}]");
                    plugins.Add((BaseUnityPlugin)new GameObject(info.GUID).AddComponent(type));
                }
            }
            return plugins;
        }
    }
}

namespace BepInEx.Configuration
{
    // The plug-in imports this namespace and names nothing in it.
    public class ConfigFile
    {
    }
}

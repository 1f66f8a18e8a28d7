// Stand-in for BepInEx's plug-in loader (BepInEx.Bootstrap.Chainloader): it finds the assembly's
// [BepInPlugin] class and adds it to a new GameObject, as the loader does at game start.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static BaseUnityPlugin LoadPlugin(Assembly assembly)
        {
            Type type = assembly.GetTypes().First(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
            return new GameObject("BepInEx_Manager", type).GetComponent<BaseUnityPlugin>();
        }
    }
}

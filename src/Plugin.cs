/*
 * BepInEx entry point that, on load, stores the logger, runs netcode serialisation setup found by
 * reflection, binds settings and applies the Harmony patches. The three hard dependencies stop
 * BepInEx from loading it when any of them is absent.
 */
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using DrawableWhiteboard.Behaviours;

namespace DrawableWhiteboard;

[BepInDependency("com.github.teamxiaolan.dawnlib.dusk", DependencyFlags.HardDependency)]
[BepInDependency("com.github.teamxiaolan.dawnlib", DependencyFlags.HardDependency)]
[BepInDependency("LordaVex.Lib", DependencyFlags.HardDependency)]
[BepInPlugin(ModGuid, ModName, ModVersion)]
public class Plugin : BaseUnityPlugin
{
    private const string ModGuid = "LordaVex.DrawableWhiteboard.Internals";
    private const string ModName = "DrawableWhiteboard";
    private const string ModVersion = "0.1.1";
    private readonly Harmony harmony = new(ModGuid);

    internal static ManualLogSource Mls = null!;

    private void Awake()
    {
        // Set first because every Log method writes through Mls.
        Mls = base.Logger;

        InitialiseNetworkSerialisation();
        ConfigManager.Bind();

        harmony.PatchAll(typeof(Patches));

        Log.Info($"{ModName} loaded");
    }

    private static void InitialiseNetworkSerialisation()
    {
        var method = typeof(Plugin).Assembly.GetType("__GEN.NetworkVariableSerializationHelper")
            .GetMethod("InitializeSerialization", BindingFlags.Static | BindingFlags.NonPublic);
        // A missing method is logged as fatal and skipped, and Awake still goes on to bind config
        // and apply patches.
        if (method == null)
        {
            Log.Fatal("Netcode serialization method was not found");
            return;
        }

        method.Invoke(null, null);
    }
}

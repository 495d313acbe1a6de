/*
 * Entry point: Awake applies every Harmony patch in this assembly under the plugin id and undoes
 * them all if one fails; OnDestroy removes them.
 */
using BepInEx;
using HarmonyLib;

namespace AmayaWithoutCooldown {
    [BepInPlugin(Id, "Amaya Without Cooldown", "0.1.5")]
    public sealed class Plugin : BaseUnityPlugin
    {
        private const string Id = "calsatro.sfk.amayawithoutcooldown";
        private Harmony patches;
        private void Awake()
        {
            patches = new Harmony(Id);
            try { patches.PatchAll(typeof(Plugin).Assembly); Logger.LogInfo("Amaya Without Cooldown is ready."); }
            catch { patches.UnpatchSelf(); throw; }
        }
        private void OnDestroy() { patches?.UnpatchSelf(); }
    }
}

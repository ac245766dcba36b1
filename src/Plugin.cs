using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace KonamiCheatMenu
{
    // The mod loader's entry: applies this assembly's patches and puts the console on the plug-in's object.
    [BepInPlugin(GUID, "Cheat Mode", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "konami.cheatmenu";

        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
            gameObject.AddComponent<CheatMenu>();
            Log.LogInfo("Cheat Mode yuklendi (Konami kodu konsolu acar)");
        }
    }
}

using BepInEx;
using HarmonyLib;

namespace MultiUserChest
{
    /// <summary>The plug-in's start: binds the settings, applies the patches and drives the settings reload and the
    /// player's keys each frame.</summary>
    [BepInPlugin(Id, "Multi User Chest", "0.8.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "local.multiuserchest";
        internal static Plugin Instance;
        private Harmony harmony;

        private void Awake()
        {
            Instance = this;
            Log.Source = Logger;
            NearbySettings.Initialize(Config);
            harmony = new Harmony(Id);
            harmony.PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            NearbySettings.Update();
            NearbyControls.Update();
        }

        private void OnDestroy()
        {
            harmony?.UnpatchSelf();
            NearbySettings.Dispose();
            Instance = null;
        }
    }
}

/*
 * Runs the mod as a BepInEx plugin. Awake sets up logging and config, records the config file's
 * timestamp, applies the ownership and spawn Harmony patches, and creates the WardEnforcer. Each
 * Unity frame, Update first polls the config file and then advances the enforcer by the frame
 * time. An exception from a tick is logged, so one failed tick does not stop later frames.
 * OnDestroy drops all holds and removes the patches.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace GetOffMyLawn;

[BepInPlugin(ModGUID, ModName, ModVersion)]
public class GetOffMyLawnPlugin : BaseUnityPlugin
{
    public const string ModGUID = "weldevex.getoffmylawn";
    public const string ModName = "GetOffMyLawn";
    public const string ModVersion = "0.3.4";

    private const float ConfigPollInterval = 5f;

    private readonly Harmony _harmony = new Harmony(ModGUID);

    private WardEnforcer? _enforcer;
    private float _configPollTimer;
    private DateTime _configStamp;

    public static GetOffMyLawnPlugin? Instance { get; private set; }

    private void Awake()
    {
        Instance = this;
        Log.Init(Logger);
        GomlConfig.Bind(Config);
        _configStamp = ReadConfigStamp();

        Log.Always($"Starting {ModName} v{ModVersion} (server-side only, built for Valheim 1.0+)...");

        try
        {
            _harmony.PatchAll(typeof(OwnershipHold.SetOwnerGuard));
        }
        catch (Exception ex)
        {
            Log.Warn($"could not patch ZDO.SetOwner ({ex.GetType().Name}: {ex.Message}) - running without the ownership guard; a small share of corrections may be lost to the vanilla ownership sweep.");
        }

        try
        {
            _harmony.PatchAll(typeof(SpawnGuard));
        }
        catch (Exception ex)
        {
            Log.Warn($"could not patch ZDOMan.RPC_ZDOData ({ex.GetType().Name}: {ex.Message}) - running without the spawn guard; creatures that clients spawn inside wards are not removed at once.");
        }

        // Created even when patching failed, so the enforcer ticks either way.
        _enforcer = new WardEnforcer();
        Log.Always($"{ModName} initialized.");
    }

    private void Update()
    {
        PollConfigFile();

        try
        {
            _enforcer?.Tick(Time.deltaTime);
        }
        catch (Exception ex)
        {
            Log.Error($"tick failed: {ex}");
        }
    }

    private void OnDestroy()
    {
        OwnershipHold.Clear();
        try
        {
            // Errors from unpatching are swallowed so shutdown continues.
            _harmony.UnpatchSelf();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Picks up hand edits to the config file: polls the file's timestamp every 5 seconds
    /// and reloads the config when it changes.
    /// </summary>
    private void PollConfigFile()
    {
        _configPollTimer += Time.deltaTime;
        if (_configPollTimer < ConfigPollInterval)
        {
            return;
        }

        // Reset to zero rather than reduced by the interval, so one long frame does not trigger
        // several polls in a row.
        _configPollTimer = 0f;

        try
        {
            DateTime stamp = ReadConfigStamp();
            if (stamp == _configStamp)
            {
                return;
            }

            // SaveOnConfigSet is switched off during the reload so that applying the reloaded
            // values does not save the file again.
            bool savedSetting = Config.SaveOnConfigSet;
            Config.SaveOnConfigSet = false;
            try
            {
                Config.Reload();
            }
            finally
            {
                // Always restore, even when Reload throws.
                Config.SaveOnConfigSet = savedSetting;
            }

            // Re-read after the reload so that any write during it is not taken as a new change at
            // the next poll.
            _configStamp = ReadConfigStamp();
            Log.Always("config file changed on disk - settings reloaded.");
        }
        catch (Exception ex)
        {
            Log.Warn($"config reload failed: {ex.GetType().Name}: {ex.Message}");
        }
    }

    private DateTime ReadConfigStamp()
    {
        try
        {
            // A missing or unreadable file gives DateTime.MinValue, so deleting the file also
            // counts as one change.
            return File.Exists(Config.ConfigFilePath) ? File.GetLastWriteTimeUtc(Config.ConfigFilePath) : DateTime.MinValue;
        }
        catch
        {
            return DateTime.MinValue;
        }
    }
}

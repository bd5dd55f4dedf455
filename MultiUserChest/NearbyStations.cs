/*
 * Intercepts the local player's refuel and load interactions on fireplaces, smelters, cooking
 * stations, fermenters and shield generators. Each Harmony prefix first lets the game's method run
 * when the station is full, already has an item to add, or is in a state where the press does
 * something else. Otherwise the prefix passes the station's accepted items and a replay action to
 * Prepare. Prepare fetches one unit of the first accepted item held in nearby permitted chests
 * through NearbyCrafting.Gather, then replays the interaction with that resource. Returning false
 * from a prefix skips the game's own method.
 */
using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MultiUserChest
{
    [HarmonyPatch]
    internal static class NearbyStations
    {
        /// <summary>
        /// Returns the prefix result: true lets the original method run unchanged, false suppresses
        /// it. Purpose 2 is the station radius and purpose used with settings, Find and Gather.
        /// </summary>
        private static bool Prepare(Component station, Humanoid user, IEnumerable<ItemDrop> choices, System.Action replay)
        {
            // The original runs while NearbyCrafting.Replaying is set, for any user other than the
            // local player, or for a destroyed station.
            if (NearbyCrafting.Replaying || user != Player.m_localPlayer || !station) return true;
            ZNetView view = station.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return true;
            string prefab = Utils.GetPrefabName(station.gameObject);
            if (!NearbySettings.StationAllowed(prefab) || NearbySettings.RadiusFor(2) <= 0) return true;
            Player player = Player.m_localPlayer;
            // Null entries are dropped, and duplicates are removed because several conversions can
            // share one input.
            List<string> names = choices.Where(item => item).Select(item => item.m_itemData.m_shared.m_name).Distinct().ToList();
            // If the player already carries any accepted item, the game consumes it itself.
            if (names.Any(carried => NearbyCrafting.Carried(player, carried, -1) > 0)) return true;
            // While another storage operation is running, the interaction is swallowed instead of
            // passed to the game.
            if (NearbyStorage.Busy) return false;
            List<Container> chests = NearbyStorage.Find(player, 2);
            // Names are tried in the station's own order, not chest distance order; a match needs
            // a positive stack at or above the current world level.
            string name = names.FirstOrDefault(candidate => chests.Any(chest => chest.GetInventory().GetAllItems().Any(item => item.m_shared.m_name == candidate && item.m_worldLevel >= Game.m_worldLevel && item.m_stack > 0)));
            if (name == null) return true;
            // Only a single unit is ever requested per interaction.
            List<NearbyCrafting.Need> needs = new List<NearbyCrafting.Need> { new NearbyCrafting.Need { Name = name, Amount = 1 } };
            // The radius is captured so the condition below fails if the setting changes while
            // gathering.
            float radius = NearbySettings.RadiusFor(2);
            // The first lambda is the condition handed to Gather: player alive, station still
            // valid and allowed, same radius, within interact distance plus 1, and ward access at
            // the station. The second lambda replays the interaction through RunWithResources.
            Plugin.Instance.StartCoroutine(NearbyCrafting.Gather(player, needs, 2, view.GetZDO().m_uid, () =>
                player && !player.IsDead() && station && view && view.IsValid() && NearbySettings.StationAllowed(prefab) &&
                NearbySettings.RadiusFor(2) == radius && Vector3.Distance(player.transform.position, station.transform.position) <= player.m_maxInteractDistance + 1f &&
                PrivateArea.CheckAccess(station.transform.position, 0f, false, false),
                () => NearbyCrafting.RunWithResources(replay)));
            return false;
        }

        [HarmonyPatch(typeof(Fireplace), "Interact")]
        [HarmonyPrefix]
        private static bool Fire(Fireplace __instance, Humanoid user, bool hold, bool alt)
        {
            // The game handles the press when the fire can't be refilled, burns forever, or has no
            // fuel item. It also handles a plain press on a lit fire that can be turned off, and a
            // fire already full. CeilToInt rounds partial fuel up, so 9.2 fuel with a maximum of
            // 10 counts as full.
            if (!__instance.m_canRefill || __instance.m_infiniteFuel || !__instance.m_fuelItem ||
                (__instance.m_canTurnOff && !hold && !alt && __instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f) ||
                Mathf.CeilToInt(__instance.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) >= __instance.m_maxFuel) return true;
            Fireplace station = __instance;
            return Prepare(station, user, new[] { station.m_fuelItem }, () => station.Interact(user, hold, alt));
        }

        [HarmonyPatch(typeof(Smelter), "OnAddFuel")]
        [HarmonyPrefix]
        private static bool SmelterFuel(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // A non-null item means the call already names what to add, so only the empty-handed
            // call is taken over.
            if (item != null || __instance.GetFuel() >= __instance.m_maxFuel) return true;
            Smelter station = __instance;
            return Prepare(station, user, new[] { station.m_fuelItem }, () => station.OnAddFuel(sw, user, null));
        }

        [HarmonyPatch(typeof(Smelter), "OnAddOre")]
        [HarmonyPrefix]
        private static bool SmelterInput(Smelter __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // Every conversion input is offered, and nothing happens once the ore queue reaches
            // m_maxOre.
            if (item != null || __instance.GetQueueSize() >= __instance.m_maxOre) return true;
            Smelter station = __instance;
            return Prepare(station, user, station.m_conversion.Select(conversion => conversion.m_from), () => station.OnAddOre(sw, user, null));
        }

        [HarmonyPatch(typeof(CookingStation), "OnAddFuelSwitch")]
        [HarmonyPrefix]
        private static bool CookingFuel(CookingStation __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            // Stations that don't use fuel are left to the game.
            if (item != null || !__instance.m_useFuel || __instance.GetFuel() >= __instance.m_maxFuel) return true;
            CookingStation station = __instance;
            return Prepare(station, user, new[] { station.m_fuelItem }, () => station.OnAddFuelSwitch(sw, user, null));
        }

        [HarmonyPatch(typeof(CookingStation), "OnInteract")]
        [HarmonyPrefix]
        private static bool CookingFood(CookingStation __instance, Humanoid user)
        {
            // A finished item on the station means the press collects it, and no free slot means
            // nothing can be added.
            if (__instance.HaveDoneItem() || __instance.GetFreeSlot() < 0) return true;
            CookingStation station = __instance;
            return Prepare(station, user, station.m_conversion.Select(item => item.m_from), () => station.OnInteract(user));
        }

        [HarmonyPatch(typeof(Fermenter), "Interact")]
        [HarmonyPrefix]
        private static bool Ferment(Fermenter __instance, Humanoid user, bool hold, bool alt)
        {
            // Only a plain press on an empty fermenter is taken over.
            if (hold || __instance.GetStatus() != Fermenter.Status.Empty) return true;
            Fermenter station = __instance;
            return Prepare(station, user, station.m_conversion.Select(item => item.m_from), () => station.Interact(user, hold, alt));
        }

        [HarmonyPatch(typeof(ShieldGenerator), "OnAddFuel")]
        [HarmonyPrefix]
        private static bool ShieldFuel(ShieldGenerator __instance, Switch sw, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || __instance.GetFuel() >= __instance.m_maxFuel) return true;
            ShieldGenerator station = __instance;
            // Shield generators accept several fuel items, all of which are offered as candidates.
            return Prepare(station, user, station.m_fuelItems, () => station.OnAddFuel(sw, user, null));
        }
    }
}

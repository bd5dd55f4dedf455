/*
 * Declares every setting as a BepInEx ConfigEntry and registers each one in Bind with its default,
 * description and allowed range. Every field is null until Bind has run, so Bind must be called
 * before anything reads a .Value. CreatureBlocker and DoorCloser read .Value on every pass, so
 * edits made while the server runs take effect at their next scan.
 */
using BepInEx.Configuration;

namespace GetOffMyLawn
{

	/// <summary>All user-facing settings.</summary>
	internal static class GomlConfig
	{
		public static ConfigEntry<bool> Enabled;

		public static ConfigEntry<bool> VerboseLogging;

		/// <summary>
		/// CreatureBlocker adds this value, not measured time, to its prune timer on each Process
		/// call, so it should match the real scan period; at 0.3 s, pruning happens every 200
		/// scans.
		/// </summary>
		public static ConfigEntry<float> ScanInterval;

		/// <summary>
		/// Passed to OwnershipHold.Claim when a bounced creature or a closed door is owned by a
		/// client. While the hold lasts, both CreatureBlocker and DoorCloser skip the object.
		/// </summary>
		public static ConfigEntry<float> HandBackDelay;


		public static ConfigEntry<bool> CreatureBlockingEnabled;

		/// <summary>
		/// Despawn is checked before bounce history and the exit search, so DespawnAfterBounces and
		/// BounceWindowSeconds have no effect in that mode.
		/// </summary>
		public static ConfigEntry<BlockMode> Mode;

		public static ConfigEntry<float> WardRadius;

		/// <summary>
		/// Added to BounceMargin to give the reach beyond ward.Radius, both for exit candidates and
		/// for the distance EscapeOtherWards pushes points out of other wards.
		/// </summary>
		public static ConfigEntry<float> RadiusBonus;

		/// <summary>
		/// Example: a 32 m radius, RadiusBonus 0 and this 2 m default put exit candidates 34 m from
		/// the ward centre.
		/// </summary>
		public static ConfigEntry<float> BounceMargin;

		public static ConfigEntry<float> MaxVerticalDistance;

		public static ConfigEntry<bool> IncludeAnimals;

		public static ConfigEntry<bool> IncludeBosses;

		public static ConfigEntry<bool> IncludeEventCreatures;

		/// <summary>
		/// Taming counts as started when TameTimeLeft is more than 0.01 below the prefab's taming
		/// time. A ZDO without that value counts as not started.
		/// </summary>
		public static ConfigEntry<bool> SkipTamingInProgress;

		/// <summary>
		/// Split on commas, trimmed and parsed without regard to case. It is re-parsed only when
		/// the text changes, and each unknown name is logged once per change and then ignored.
		/// </summary>
		public static ConfigEntry<string> ExcludedFactions;

		/// <summary>
		/// Handed to the prefab filter on every creature scan, and before each spawn check that
		/// finds a containing ward.
		/// </summary>
		public static ConfigEntry<string> ExcludedPrefabs;

		/// <summary>
		/// Compared with the bounces recorded before the next one. With 3, a creature is bounced
		/// three times and despawned the fourth time it is found inside within the window.
		/// </summary>
		public static ConfigEntry<int> DespawnAfterBounces;

		/// <summary>
		/// The window opens at a creature's first bounce and does not slide. After it expires, the
		/// next bounce starts a new count of 1, and expired records are pruned.
		/// </summary>
		public static ConfigEntry<float> BounceWindowSeconds;

		/// <summary>
		/// A removal at spawn time leaves no bounce history and counts toward SpawnsPrevented, not
		/// Despawned.
		/// </summary>
		public static ConfigEntry<bool> NoSpawnInsideWards;


		public static ConfigEntry<bool> AutoCloseEnabled;

		/// <summary>
		/// Measured from the first scan that sees the door open, so the real open time can exceed
		/// it by up to one scan interval.
		/// </summary>
		public static ConfigEntry<float> AutoCloseDelay;

		/// <summary>
		/// At 0 the player check is skipped entirely, so doors close on schedule even with someone
		/// standing in the doorway.
		/// </summary>
		public static ConfigEntry<float> PlayerClearance;

		/// <summary>
		/// When on, a door outside every ward passed to DoorCloser loses its timer, so the delay
		/// restarts once it is inside one again.
		/// </summary>
		public static ConfigEntry<bool> AutoCloseOnlyInsideWards;

		/// <summary>
		/// Excluded doors are never timed; any timer they had is dropped at the end of the scan.
		/// </summary>
		public static ConfigEntry<string> ExcludedDoorPrefabs;

		public static ConfigEntry<bool> ShieldEnabled;

		public static ConfigEntry<bool> AlwaysVisible;

		public static ConfigEntry<float> AlwaysVisibleInterval;

		public static ConfigEntry<float> ShieldMinInterval;

		public static ConfigEntry<bool> TrespassEnabled;

		public static ConfigEntry<float> TrespassCooldownSeconds;

		public static ConfigEntry<bool> TrespassFlashShield;

		/// <summary>
		/// Each Bind call returns the entry, and the value stored in the config file takes
		/// precedence over the default given here.
		/// </summary>
		public static void Bind(ConfigFile config)
		{
			Enabled = config.Bind(
				"1 - General",
				"Enabled",
				true,
				"Master switch. Off = the mod scans nothing and touches nothing (ownership holds already in flight are still handed back)."
			);
			VerboseLogging = config.Bind(
				"1 - General",
				"VerboseLogging",
				false,
				"Log every bounce, despawn and door close individually. Off = a summary line every 5 minutes when anything happened."
			);
			ScanInterval = config.Bind(
				"1 - General",
				"ScanInterval",
				0.3f,
				new ConfigDescription("Seconds between scans of the ZDOs around every connected player. Lower = creatures get less far into a ward before being pushed out, at the cost of more server CPU. 0.3 keeps a running troll to roughly one stride inside the edge.", new AcceptableValueRange<float>(0.1f, 5f))
			);
			HandBackDelay = config.Bind(
				"1 - General",
				"OwnershipHandBackDelay",
				0.75f,
				new ConfigDescription("Seconds the server keeps ownership of a creature or door it just corrected before handing it back to the nearest client. The owning client must observe at least one frame where it is NOT the owner for its ZSyncTransform to snap the object to the server-written position; below ~0.3 that can be lost on a laggy link, above ~2 the creature sits frozen for that long.", new AcceptableValueRange<float>(0.2f, 3f))
			);
			CreatureBlockingEnabled = config.Bind(
				"2 - Creature Blocking",
				"Enabled",
				true,
				"Keep wild creatures out of every ACTIVE player ward. Only wards a player has switched on count, exactly like vanilla's build protection."
			);
			Mode = config.Bind(
				"2 - Creature Blocking",
				"Mode",
				BlockMode.Bounce,
				"Bounce = teleport the creature to just outside the ward edge every time it is found inside (the ward visibly repels it). Despawn = delete it outright."
			);
			WardRadius = config.Bind(
				"2 - Creature Blocking",
				"WardRadius",
				32f,
				new ConfigDescription("Effective barrier radius in metres of an active ward for creature blocking and door auto-closing. Default is 32m, exactly matching vanilla Valheim's guard_stone radius. Set to 0 to use each ward prefab's native radius. Note: On vanilla clients without client-side mods, player building protection (CheckAccess) is evaluated locally on the client using the client's fixed 32m prefab value; this server setting governs all creature repelling/bouncing/despawning boundaries and door closing zones.", new AcceptableValueRange<float>(0f, 150f))
			);
			RadiusBonus = config.Bind(
				"2 - Creature Blocking",
				"RadiusBonus",
				0f,
				new ConfigDescription("Extra metres added to the ward radius (on top of WardRadius) for creature blocking only. Building protection is untouched.", new AcceptableValueRange<float>(0f, 50f))
			);
			BounceMargin = config.Bind(
				"2 - Creature Blocking",
				"BounceMargin",
				2f,
				new ConfigDescription("How far outside the (radius + RadiusBonus) edge a bounced creature is placed. Too small and it re-enters on its next stride.", new AcceptableValueRange<float>(0.5f, 20f))
			);
			MaxVerticalDistance = config.Bind(
				"2 - Creature Blocking",
				"MaxVerticalDistance",
				30f,
				new ConfigDescription("A creature more than this many metres above or below the ward stone is ignored, so a hilltop ward does not police a cave underneath it. 0 = ignore height completely (vanilla's own ward test is purely horizontal).", new AcceptableValueRange<float>(0f, 500f))
			);
			IncludeAnimals = config.Bind(
				"2 - Creature Blocking",
				"IncludeAnimals",
				true,
				"Also block passive/fleeing animals (AnimalAI: deer, hares, etc.). Off = only MonsterAI creatures are blocked."
			);
			IncludeBosses = config.Bind(
				"2 - Creature Blocking",
				"IncludeBosses",
				false,
				"Also block bosses. Off by default: bouncing a boss out of a ward makes boss fights trivial and looks bad."
			);
			IncludeEventCreatures = config.Bind(
				"2 - Creature Blocking",
				"IncludeEventCreatures",
				true,
				"Also block raid/event creatures. On = an active ward keeps a raid out of the base entirely. Off = raids behave as vanilla."
			);
			SkipTamingInProgress = config.Bind(
				"2 - Creature Blocking",
				"SkipTamingInProgress",
				true,
				"Never bounce a wild tameable creature whose taming has already started (its TameTimeLeft is below the prefab's taming time), so a boar or wolf being tamed inside a warded pen stays put. Tamed creatures are always left alone regardless."
			);
			ExcludedFactions = config.Bind(
				"2 - Creature Blocking",
				"ExcludedFactions",
				"Players,PlayerSpawned,TrainingDummy",
				"Comma-separated Character.Faction names that are never blocked. Valid: Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, TrainingDummy, DeepNorth."
			);
			ExcludedPrefabs = config.Bind(
				"2 - Creature Blocking",
				"ExcludedPrefabs",
				"",
				"Comma-separated creature prefab names that are never blocked (e.g. Boar,Wolf,Deer). Case-insensitive."
			);
			DespawnAfterBounces = config.Bind(
				"2 - Creature Blocking",
				"DespawnAfterBounces",
				0,
				new ConfigDescription("In Bounce mode: despawn a creature that has been bounced this many times within BounceWindowSeconds (a monster that keeps charging the same ward). 0 = never despawn, bounce forever.", new AcceptableValueRange<int>(0, 1000))
			);
			BounceWindowSeconds = config.Bind(
				"2 - Creature Blocking",
				"BounceWindowSeconds",
				60f,
				new ConfigDescription("The window DespawnAfterBounces counts over.", new AcceptableValueRange<float>(5f, 3600f))
			);
			NoSpawnInsideWards = config.Bind(
				"2 - Creature Blocking",
				"NoSpawnInsideWards",
				true,
				"A wild creature that SPAWNS inside an active ward is removed the moment it appears, instead of being bounced out. The same filters as a bounce apply: tamed creatures (newborns and hatched chicks are tamed from birth), bosses, summons and excluded prefabs are never touched; raid creatures follow IncludeEventCreatures."
			);
			AutoCloseEnabled = config.Bind(
				"3 - Auto Close Doors",
				"Enabled",
				true,
				"Automatically close doors and gates that have been left open."
			);
			AutoCloseDelay = config.Bind(
				"3 - Auto Close Doors",
				"Delay",
				10f,
				new ConfigDescription("Seconds a door may stay open before it is closed.", new AcceptableValueRange<float>(1f, 600f))
			);
			PlayerClearance = config.Bind(
				"3 - Auto Close Doors",
				"PlayerClearance",
				3f,
				new ConfigDescription("Do not close a door while any player is within this many metres of it (nobody gets a door shut in their face). The delay keeps counting; the door closes as soon as they step away.", new AcceptableValueRange<float>(0f, 30f))
			);
			AutoCloseOnlyInsideWards = config.Bind(
				"3 - Auto Close Doors",
				"OnlyInsideWards",
				true,
				"On = only doors standing inside an ACTIVE player ward auto-close (the ward feature). Off = every door near a player, warded or not."
			);
			ExcludedDoorPrefabs = config.Bind(
				"3 - Auto Close Doors",
				"ExcludedDoorPrefabs",
				"piece_drawbridge,piece_drawbridge_log,Morkhalla_Drawbridge,wood_window",
				"Comma-separated door prefab names that are never auto-closed. Drawbridges are excluded by default because raising one under a player halfway across is worse than leaving it down, and window shutters because nobody wants their light shut off. Case-insensitive. Key doors and one-way dungeon doors are always skipped."
			);
			ShieldEnabled = config.Bind(
				"4 - Visible Shield",
				"Enabled",
				true,
				"Master switch for visible shield effects. When enabled, active player wards visibly display their vanilla shield dome."
			);
			AlwaysVisible = config.Bind(
				"4 - Visible Shield",
				"AlwaysVisible",
				false,
				"Keep the ward's shield shimmer continuously visible on active wards by pulsing it periodically (fully server-side, vanilla clients see the ward dome without installing anything)."
			);
			AlwaysVisibleInterval = config.Bind(
				"4 - Visible Shield",
				"AlwaysVisibleInterval",
				1.3f,
				new ConfigDescription("Seconds between shield pulses on active wards when AlwaysVisible is enabled. 1.2-1.4s creates an overlapping continuous shimmer wave; higher values produce spaced flashes.", new AcceptableValueRange<float>(0.5f, 10f))
			);
			ShieldMinInterval = config.Bind(
				"4 - Visible Shield",
				"MinInterval",
				1.5f,
				new ConfigDescription("Minimum seconds between shield flashes on the same ward when repelling creatures, so a monster repeatedly charging the same edge does not spam the effect.", new AcceptableValueRange<float>(0.2f, 10f))
			);
			TrespassEnabled = config.Bind(
				"5 - Trespass Notice",
				"Enabled",
				true,
				"When a player who is neither the ward's builder nor on its permitted list walks into an active ward, whisper it to the ward's owner in game chat (only if the owner is online). Nothing to install: it is vanilla's own whisper."
			);
			TrespassCooldownSeconds = config.Bind(
				"5 - Trespass Notice",
				"CooldownSeconds",
				300f,
				new ConfigDescription("Seconds before the same player walking into the same ward is reported again. A player is reported once per visit in any case.", new AcceptableValueRange<float>(10f, 86400f))
			);
			TrespassFlashShield = config.Bind(
				"5 - Trespass Notice",
				"FlashShield",
				true,
				"Also flash the ward's shield when someone walks in uninvited, so anyone near it sees it."
			);
		}
	}
}

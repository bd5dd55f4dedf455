/*
 * Checks a ward-enforcing plug-in on a dedicated server: bouncing or despawning creatures inside
 * active wards, closing doors, flashing ward shields, whispering trespass notices and logging. The
 * constructor pins each setting the tests rely on, then puts Ann online beside her own active ward
 * at the origin. Settings are reached through the plug-in's ConfigFile, except the mode, which is
 * set by reflection. Peer objects act as connected clients, so ownership hand-offs and the routed
 * calls they receive can be checked.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Tests;
using UnityEngine;
using Xunit;

namespace GetOffMyLawn.Tests
{
    public sealed class WardEnforcerTests : PluginTest
    {
        private const float Ground = 40f;
        private readonly PrivateArea ward;
        private readonly Peer ann;

        /// <summary>A dedicated server with Ann (player 11) online at the origin, where her active ward stands.</summary>
        public WardEnforcerTests()
        {
            World.Start(World.Prefabs(), dedicated: true);
            // Each setting is written here rather than read back from the config, so values left
            // by a previous test do not carry over.
            Mode("Bounce");
            Setting<int>("2 - Creature Blocking", "DespawnAfterBounces").Value = 0;
            Setting<float>("2 - Creature Blocking", "RadiusBonus").Value = 0f;
            Setting<bool>("4 - Visible Shield", "AlwaysVisible").Value = false;
            Setting<float>("5 - Trespass Notice", "CooldownSeconds").Value = 300f;
            Setting<bool>("1 - General", "VerboseLogging").Value = false;
            // Ann is peer 200 with player ID 11, the creator given to the ward below.
            ann = new Peer(200L, 11L, "Ann", new Vector3(0f, Ground, 0f));
            ward = Ward(new Vector3(0f, Ground, 0f), 11L);
            Loader.RunSeconds(0.5f);
        }

        private static ConfigFile Config { get { return Chainloader.PluginInfos[GetOffMyLawnPlugin.ModGUID].Instance.Config; } }
        /// <summary>
        /// Bind returns the entry already registered. default(T) only applies when none exists yet.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string section, string key) { return Config.Bind(section, key, default(T)); }

        /// <summary>Sets the blocking mode, whose type the plug-in keeps to itself.</summary>
        private static void Mode(string mode)
        {
            // Enum.Parse uses the runtime type of the current value, so a name that enum lacks
            // throws.
            var entry = (ConfigEntryBase)typeof(GetOffMyLawnPlugin).Assembly.GetType("GetOffMyLawn.GomlConfig").GetField("Mode").GetValue(null);
            entry.BoxedValue = Enum.Parse(entry.BoxedValue.GetType(), mode);
        }

        private static PrivateArea Ward(Vector3 position, long creator, bool enabled = true)
        {
            var area = World.Spawn<PrivateArea>("guard_stone", position);
            area.m_piece.SetCreator(creator);
            area.SetEnabled(enabled);
            return area;
        }

        private static T Spawn<T>(string prefab, float x, float z) where T : Component { return World.Spawn<T>(prefab, new Vector3(x, Ground, z)); }

        /// <summary>
        /// Distance in the x-z plane only: (3, 40, 4) and the origin give 5.
        /// </summary>
        private static float Flat(Vector3 a, Vector3 b) { return MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z)); }

        [Fact]
        public void CreaturesInsideAnActiveWardAreBouncedOutClearOfOtherWardsAndSolids()
        {
            // A second active ward stands 60 m east and a disabled one 60 m south. Exits must stay
            // out of the active one.
            Ward(new Vector3(60f, Ground, 0f), 11L);
            Ward(new Vector3(0f, Ground, -60f), 11L, enabled: false);
            // The rock sits 34 m due north, the spot where the northern Greyling would otherwise
            // be set down.
            Spawn<MineRock>("rock4_forest", 0f, 34f);
            var greyling = Spawn<Character>("Greyling", 10f, 0f);
            var northern = Spawn<Character>("Greyling", 0f, 10f);
            var deer = Spawn<Character>("Deer", -10f, 0f);
            // The boss, the tamed boar and the Greyling 100 m above the ground are all expected to
            // stay exactly where spawned.
            var boss = Spawn<Character>("Eikthyr", 0f, -10f);
            var tamed = Spawn<Character>("Boar", 5f, 5f);
            tamed.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            var above = World.Spawn<Character>("Greyling", new Vector3(0f, Ground + 100f, 12f));
            new Peer(300L, 22L, "Bob", new Vector3(4900f, Ground, 0f));
            // A straight push east from this ward would give 4975 + 34 = 5009 m. The exit must
            // instead stay under 5000 m from the origin and above 30.3 m.
            Ward(new Vector3(4975f, Ground, 0f), 22L);
            var coast = Spawn<Character>("Greyling", 4985f, 0f);
            Loader.RunSeconds(0.5f);

            // The exit is written to both the transform and the ZDO. It lies at least 34 m from
            // the home ward, at least 32 m from the east ward, and 0.3 m above the terrain.
            Vector3 exit = greyling.transform.position;
            Assert.Equal(exit, greyling.m_nview.GetZDO().GetPosition());
            Assert.True(Flat(exit, Vector3.zero) >= 34f - 0.01f && Flat(exit, new Vector3(60f, 0f, 0f)) >= 32f);
            Assert.Equal(WorldGenerator.instance.GetHeight(exit.x, exit.z) + 0.3f, exit.y, 3);
            Vector3 north = northern.transform.position;
            // The northern Greyling ends at least 34 m out and at least 2.5 m clear of the rock.
            Assert.True(Flat(north, Vector3.zero) >= 34f - 0.01f && Flat(north, new Vector3(0f, 0f, 34f)) >= 2.5f);
            Assert.Equal(34f, Flat(deer.transform.position, Vector3.zero), 2);
            Assert.Equal(new Vector3(0f, Ground, -10f), boss.transform.position);
            Assert.Equal(new Vector3(5f, Ground, 5f), tamed.transform.position);
            Assert.Equal(new Vector3(0f, Ground + 100f, 12f), above.transform.position);
            Vector3 shore = coast.transform.position;
            Assert.True(Flat(shore, new Vector3(4975f, 0f, 0f)) >= 34f - 0.01f && Flat(shore, Vector3.zero) < 5000f && shore.y > 30.3f);
        }

        [Fact]
        public void AClientOwnedCreatureIsHeldThenHandedBackAndRepeatBouncersOrDespawnModeAreRemoved()
        {
            // Ann's client creates a Greyling 80 m out, beyond the ward. Moving its ZDO to 8 m
            // puts it inside while the client still owns it.
            var id = ann.Create(("Greyling", new Vector3(80f, Ground, 0f), false))[0];
            var zdo = ZDOMan.instance.GetZDO(id);
            zdo.SetPosition(new Vector3(8f, Ground, 0f));
            Assert.Equal(200L, zdo.GetOwner());
            Loader.RunSeconds(0.4f);
            // Within 0.4 s the server takes ownership, raises the data revision to at least 4096
            // and moves the creature at least 34 m out.
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());
            Assert.True(zdo.DataRevision >= 4096u);
            Assert.True(Flat(zdo.GetPosition(), Vector3.zero) >= 34f - 0.01f);
            zdo.SetOwner(300L);
            // While the server holds it, a change of owner to Bob does not take effect. After 0.8
            // s ownership returns to Ann's peer 200.
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetOwner());
            Loader.RunSeconds(0.8f);
            Assert.Equal(200L, zdo.GetOwner());

            // With the setting at 1, the next bounce removes the ZDO instead.
            Setting<int>("2 - Creature Blocking", "DespawnAfterBounces").Value = 1;
            zdo.SetPosition(new Vector3(8f, Ground, 0f));
            Loader.RunSeconds(0.4f);
            Assert.Null(ZDOMan.instance.GetZDO(id));

            Mode("Despawn");
            var greyling = Spawn<Character>("Greyling", 3f, 3f);
            Loader.RunSeconds(0.4f);
            // Unity's null check is false for a destroyed object, so this passes only once Despawn
            // mode has removed the Greyling.
            Assert.False(greyling);
        }

        [Fact]
        public void ACreatureThatAClientSpawnsInsideAnActiveWardIsRemovedAtOnce()
        {
            // A Greyling created inside the ward is gone at once. The Boar created inside with its
            // flag set survives, and so does the Greyling at 80 m.
            var ids = ann.Create(("Greyling", new Vector3(5f, Ground, 5f), false), ("Boar", new Vector3(6f, Ground, 5f), true), ("Greyling", new Vector3(80f, Ground, 0f), false));
            Assert.Null(ZDOMan.instance.GetZDO(ids[0]));
            Assert.NotNull(ZDOMan.instance.GetZDO(ids[1]));
            Assert.NotNull(ZDOMan.instance.GetZDO(ids[2]));
        }

        [Fact]
        public void DoorsLeftOpenInsideAWardCloseAfterTheDelayUnlessAPlayerStandsNear()
        {
            // Places a door 10 m north at the given x with state 1. The checks below expect a
            // closed door to read 0.
            ZDO Door(string prefab, float x) { var zdo = Spawn<Door>(prefab, x, 10f).GetComponent<ZNetView>().GetZDO(); zdo.Set(ZDOVars.s_state, 1); return zdo; }
            var door = Door("wood_door", 10f);
            var oneWay = Door("dungeon_forestcrypt_door", 12f);
            var outside = Door("wood_door", 50f);
            var watched = Door("wood_door", -10f);
            // RadiusBonus widens creature blocking only: a door 33.5 m out stays open while a creature there is bounced.
            Setting<float>("2 - Creature Blocking", "RadiusBonus").Value = 3f;
            var beyond = Door("wood_door", 32f);
            // The Greyling starts 33.5 m from the ward and ends at 37 m, the 34 m exit plus the 3
            // m bonus.
            var greyling = Spawn<Character>("Greyling", 33.5f, 0f);
            // Puts Ann 1 m from the watched door.
            ann.MoveTo(new Vector3(-11f, Ground, 10f));
            Loader.RunSeconds(0.4f);
            Assert.Equal(37f, Flat(greyling.transform.position, Vector3.zero), 2);
            Loader.RunSeconds(8.6f);
            // After 9 s the wood door is still open, and 1.5 s later it has closed. The one-way,
            // outside, watched and beyond doors all stay open.
            Assert.Equal(1, door.GetInt(ZDOVars.s_state));
            Loader.RunSeconds(1.5f);
            Assert.Equal((0, 1, 1, 1, 1), (door.GetInt(ZDOVars.s_state), oneWay.GetInt(ZDOVars.s_state), outside.GetInt(ZDOVars.s_state), watched.GetInt(ZDOVars.s_state), beyond.GetInt(ZDOVars.s_state)));
            // Ann moves to (0, -20), away from the watched door, and it closes within 0.4 s.
            ann.MoveTo(new Vector3(0f, Ground, -20f));
            Loader.RunSeconds(0.4f);
            Assert.Equal(0, watched.GetInt(ZDOVars.s_state));
        }

        [Fact]
        public void CorrectionsFlashTheWardShieldAtMostOncePerIntervalAndAlwaysVisiblePulses()
        {
            for (int i = 0; i < 3; i++)
            {
                Spawn<Character>("Greyling", 5f, 5f);
                Loader.RunSeconds(0.35f);
            }
            // Three bounces 0.35 s apart produce one flash, sent to Ann as a FlashShield call
            // aimed at the ward's ZDO.
            Assert.Equal(1, ward.m_flashes);
            var flash = ann.Calls("FlashShield").Single();
            Assert.Equal(ward.m_nview.GetZDO().m_uid, flash.m_targetZDO);
            Loader.RunSeconds(1.2f);
            // A bounce 1.2 s later flashes again.
            Spawn<Character>("Greyling", 5f, 5f);
            Loader.RunSeconds(0.35f);
            Assert.Equal(2, ward.m_flashes);

            Setting<bool>("4 - Visible Shield", "AlwaysVisible").Value = true;
            Loader.RunSeconds(3f);
            // Always-visible adds two or three pulses in 3 s on top of the two flashes.
            Assert.InRange(ward.m_flashes, 4, 5);
        }

        [Fact]
        public void AnUninvitedPlayerWalkingInIsWhisperedToTheWardOwnerOncePerVisitAndCooldown()
        {
            var bob = new Peer(300L, 22L, "Bob", new Vector3(100f, Ground, 0f));
            var carl = new Peer(400L, 33L, "Carl", new Vector3(100f, Ground, 10f));
            // Carl is permitted on the ward, so only Bob's entry should produce a whisper.
            ward.AddPermitted(33L, "Carl");
            Loader.RunSeconds(0.4f);
            bob.MoveTo(new Vector3(10f, Ground, 0f));
            carl.MoveTo(new Vector3(12f, Ground, 0f));
            Loader.RunSeconds(1f);
            var whisper = ann.Calls("ChatMessage").Single().m_parameters;
            // The parameters hold a position, the talk type, two strings that are skipped, and
            // then the text. The ward's x and z print as (0, 0).
            Assert.Equal(Vector3.zero.x, whisper.ReadVector3().x);
            Assert.Equal((int)Talker.Type.Whisper, whisper.ReadInt());
            whisper.ReadString(); whisper.ReadString();
            Assert.Equal("Bob walked into your ward at (0, 0).", whisper.ReadString());
            Assert.Empty(bob.Calls("ChatMessage"));

            // Leaving and coming back within the 300 s cooldown adds no second whisper.
            bob.MoveTo(new Vector3(100f, Ground, 0f));
            Loader.RunSeconds(0.4f);
            bob.MoveTo(new Vector3(10f, Ground, 0f));
            Loader.RunSeconds(0.4f);
            Assert.Single(ann.Calls("ChatMessage"));
            // With a 10 s cooldown, staying away 10 s and then inside 11 s produces the second
            // whisper.
            Setting<float>("5 - Trespass Notice", "CooldownSeconds").Value = 10f;
            bob.MoveTo(new Vector3(100f, Ground, 0f));
            Loader.RunSeconds(10f);
            bob.MoveTo(new Vector3(10f, Ground, 0f));
            Loader.RunSeconds(11f);
            Assert.Equal(2, ann.Calls("ChatMessage").Count);
        }

        [Fact]
        public void TheConfigFileIsPolledAndTheSummaryOrVerboseLinesAreLogged()
        {
            var config = Config.ConfigFilePath;
            File.WriteAllText(config, File.ReadAllText(config).Replace("VerboseLogging = false", "VerboseLogging = true"));
            // The write time is moved 1 s ahead so the poll sees the file as changed. Waiting 5.1
            // s is enough for the reload message to appear.
            File.SetLastWriteTimeUtc(config, DateTime.UtcNow.AddSeconds(1));
            Loader.RunSeconds(5.1f);
            Assert.Contains("Message config file changed on disk - settings reloaded.", Log);
            Spawn<Character>("Greyling", 5f, 5f);
            Loader.RunSeconds(0.4f);
            // With verbose logging on, each bounce is logged with the creature, its level, the
            // ward prefab, the ward position and the starting point.
            Assert.Contains(Log, line => line.StartsWith("Info bounced Greyling lv1 out of guard_stone at (0, 40, 0): (5, 40, 5) -> "));

            Setting<bool>("1 - General", "VerboseLogging").Value = false;
            Spawn<Character>("Greyling", 5f, 5f);
            Loader.RunSeconds(300f);
            // The count may be 1 or 2, depending on whether the verbose-logged bounce falls inside
            // the same five-minute window.
            Assert.Contains(Log, line => System.Text.RegularExpressions.Regex.IsMatch(line, @"^Message last 5 minutes: [12] creature\(s\) bounced, 0 despawned, 0 spawn\(s\) prevented inside wards, 0 door\(s\) auto-closed\.$"));
        }
    }
}

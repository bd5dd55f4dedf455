/*
 * Checks a base-protection plug-in in a hosted game run by the Tests harness. World builds the
 * scene, Loader advances frames and Peer plays a connected client. Each test starts from the
 * constructor's world and reads what the plug-in writes on a creature's ZDO: an integer under
 * "goml.state", a long under "goml.until" and a position under "goml.threat". Settings go through
 * the plug-in's ConfigFile, and Dispose restores the three that tests change so none carries into
 * the next test. The sync test tears the scene down and rebuilds it as a client that talks over a
 * paired ZRpc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Tests;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace GetOffMyLawn.Tests
{
    public sealed class ProtectionTests : PluginTest
    {
        private readonly ITestOutputHelper output;
        /// <summary>
        /// Local player that the tests move into and out of the base. The damage checks compare her
        /// health against its starting value of 25.
        /// </summary>
        private readonly Player ann;

        /// <summary>A hosted game where Eikthyr is defeated, with a workbench's 20 m player base at the origin and Ann far away.</summary>
        public ProtectionTests(ITestOutputHelper output)
        {
            this.output = output;
            World.Start(World.Prefabs(), dedicated: false);
            // The debug view lists Eikthyr as the Greyling's boss. With this key set, the tests
            // expect Greylings to react to the base.
            ZoneSystem.instance.m_globalKeys.Add("defeated_eikthyr");
            // Player ID 11. At z = 200 she starts well outside the workbench's base.
            ann = World.LocalPlayer(new Vector3(0f, 40f, 200f), 11L);
            ann.m_playerName = "Ann";
            World.Spawn<Piece>("piece_workbench", new Vector3(0f, 40f, 0f));
            // Lets the base register before a test body runs. Tests also wait 0.6 s after each
            // settings change so the plug-in can pick it up.
            Loader.RunSeconds(0.6f);
        }

        private static Character Creature(string prefab, float x, float z) { return World.Spawn<Character>(prefab, new Vector3(x, 40f, z)); }
        /// <summary>
        /// Horizontal distance from the origin, which is where the workbench stands. Height never
        /// counts: (3, 40, 4) gives 5.
        /// </summary>
        private static float Flat(Vector3 a) { return MathF.Sqrt(a.x * a.x + a.z * a.z); }
        /// <summary>
        /// An unset key reads as 0, so a creature the plug-in never touched reports state 0.
        /// </summary>
        private static int State(Character c) { return c.m_nview.GetZDO().GetInt("goml.state"); }

        /// <summary>
        /// Bind returns the entry already registered under that section and key. The value argument
        /// is only the default for a new entry, so callers set .Value to change a setting.
        /// </summary>
        private static ConfigEntry<T> Setting<T>(string section, string key, T value)
        {
            return Chainloader.PluginInfos[Plugin.Id].Instance.Config.Bind(section, key, value);
        }

        public override void Dispose()
        {
            Setting("Protection", "RadiusMultiplier", 1f).Value = 1f;
            Setting("Debug", "Enabled", false).Value = false;
            Setting("Behavior", "Enabled", true).Value = true;
            base.Dispose();
        }

        private static T Field<T>(object target, string name) { return (T)HarmonyLib.AccessTools.Field(target.GetType(), name).GetValue(target); }

        /// <summary>Runs the frames, keeping the smallest distance from the protection's centre and each published state.</summary>
        private static void Watch(float seconds, Dictionary<Character, (float nearest, HashSet<int> states)> seen)
        {
            // Counts 60 frames per second, so Watch(20f, …) samples each creature once per frame
            // for 1200 frames.
            for (int frame = 0; frame < seconds * 60f; frame++)
            {
                Loader.RunFrames(1);
                // The keys are copied first because the loop writes back into seen, which would
                // break enumeration of the live key collection.
                foreach (var creature in seen.Keys.ToArray())
                {
                    var (nearest, states) = seen[creature];
                    states.Add(State(creature));
                    // The tuple is stored by value, so the new minimum must be written back. The
                    // set is shared by reference, so the Add above already counts.
                    seen[creature] = (Math.Min(nearest, Flat(creature.transform.position)), states);
                }
            }
        }

        [Fact]
        public void EligibleCreaturesLeaveProtectionKeepOutOfItAndChaseAroundIt()
        {
            var inside = Creature("Greyling", 5f, 0f);
            // The skeleton and the tamed Greyling stand inside the base and are expected to end
            // exactly where they spawned.
            var skeleton = Creature("Skeleton", -5f, 15f);
            var tamed = Creature("Greyling", 5f, 15f);
            tamed.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
            // Ann stands 40 m west on the terrain, straight across the base from the chaser 40 m
            // east. A direct chase would cut through the centre.
            ann.transform.position = new Vector3(-40f, WorldGenerator.instance.GetHeight(-40f, 0f), 0f);
            var chaser = Creature("Greyling", 40f, 0f);
            // Raised so the chaser notices Ann 80 m away.
            chaser.GetComponent<MonsterAI>().m_viewRange = 100f;
            // The wall sits just outside the base, on the raider's side at z = -45.
            World.Spawn<StaticTarget>("wood_wall", new Vector3(0f, 40f, -21.5f));
            var raider = Creature("Greyling", 0f, -45f);
            // Every nearest distance starts at 100 m, above any starting distance here, so the
            // minimum reflects only the sampled frames.
            var seen = new[] { inside, chaser, raider }.ToDictionary(c => c, c => (nearest: 100f, states: new HashSet<int>()));
            Watch(20f, seen);

            // The creature that started inside must have published 4 during the run. It must also
            // end at least 44 m from the centre and be back at 0.
            Assert.Contains(4, seen[inside].states);
            Assert.True(Flat(inside.transform.position) >= 44f);
            Assert.Equal(0, State(inside));
            Assert.Equal((new Vector3(-5f, 40f, 15f), new Vector3(5f, 40f, 15f)), (skeleton.transform.position, tamed.transform.position));
            // The chaser must never come within 22 m of the centre, yet still end within 2.5 m of
            // Ann and cut her health below 25.
            Assert.Contains(6, seen[chaser].states);
            Assert.True(seen[chaser].nearest >= 22f);
            Assert.True(Vector3.Distance(chaser.transform.position, ann.transform.position) < 2.5f && ann.m_health < 25f);
            Assert.Contains(2, seen[raider].states);
            Assert.True(seen[raider].nearest >= 22f);
        }

        [Fact]
        public void ProtectedPlayersAreNotTargetedKeptOrAttacked()
        {
            // At 18 m Ann is inside the base, while the Greyling at 26 m is outside it, 8 m from
            // her.
            ann.transform.position = new Vector3(18f, 40f, 0f);
            var greyling = Creature("Greyling", 26f, 0f);
            var ai = greyling.GetComponent<MonsterAI>();
            Loader.RunSeconds(3f);
            Assert.Equal((null, 25f, 1), (ai.GetTargetCreature(), ann.m_health, State(greyling)));
            // Even a direct SetTarget is refused while she is protected.
            ai.SetTarget(ann);
            Assert.Null(ai.GetTargetCreature());
            // The target field is forced by reflection to reach the attack step itself. DoAttack
            // must return false and leave the target cleared.
            HarmonyLib.AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, ann);
            Assert.False((bool)HarmonyLib.AccessTools.Method(typeof(MonsterAI), "DoAttack").Invoke(ai, new object[] { ann, false }));
            Assert.Equal((null, 25f), (ai.GetTargetCreature(), ann.m_health));

            // At 30 m on the terrain she is outside the base, so within 3 s she is targeted and
            // hurt.
            ann.transform.position = new Vector3(30f, WorldGenerator.instance.GetHeight(30f, 0f), 0f);
            Loader.RunSeconds(3f);
            Assert.Same(ann, ai.GetTargetCreature());
            float hurt = ann.m_health;
            Assert.True(hurt < 25f);
            ann.transform.position = new Vector3(18f, 40f, 0f);
            Loader.RunSeconds(3f);
            // Back inside, the target is dropped and her health stays exactly at the hurt value.
            Assert.Equal((null, hurt), (ai.GetTargetCreature(), ann.m_health));
            Assert.True(greyling.m_nview.GetZDO().GetLong("goml.until") > 0L);
        }

        [Fact]
        public void DamageFromProtectionMakesTheCreatureAndItsPackRetreat()
        {
            // Bob (peer 300) owns the remote Greyling. The single GOML_Attack_v1 call he receives
            // shows the hit on his creature was passed to him.
            var peer = new Peer(300L, 22L, "Bob", new Vector3(100f, 40f, 0f));
            ann.transform.position = new Vector3(15f, 40f, 0f);
            var struck = Creature("Greyling", 28f, 0f);
            // The packmate and the deer stand within a few metres of the struck Greyling. Only the
            // packmate is expected to share the threat.
            var pack = Creature("Greyling", 30f, 4f);
            var deer = Creature("Deer", 29f, -4f);
            var remote = Creature("Greyling", 28f, -30f);
            remote.m_nview.GetZDO().SetOwner(300L);
            struck.Damage(new HitData { m_attacker = ann.GetZDOID() });
            remote.Damage(new HitData { m_attacker = ann.GetZDOID() });
            // One frame is enough for Ann's position to be recorded as the threat on the struck
            // creature and on its packmate.
            Loader.RunFrames(1);
            foreach (var creature in new[] { struck, pack })
                Assert.Equal(new Vector3(15f, 40f, 0f), creature.m_nview.GetZDO().GetVec3("goml.threat".GetStableHashCode(), Vector3.zero));
            Assert.Equal(0L, deer.m_nview.GetZDO().GetLong("goml.until"));
            Assert.Single(peer.Calls("GOML_Attack_v1"));
            // Twelve seconds later both Greylings have retreated at least 44 m from Ann.
            Loader.RunSeconds(12f);
            Assert.True(Vector3.Distance(struck.transform.position, ann.transform.position) >= 44f);
            Assert.True(Vector3.Distance(pack.transform.position, ann.transform.position) >= 44f);

            var target = Creature("Greyling", -30f, 30f);
            Vector3 launch = ann.transform.position;
            var arrow = World.Spawn<Projectile>("arrow_wood_projectile", launch);
            // The arrow leaves Ann's position at 30 m/s toward a Greyling outside the base. Ann
            // then moves 200 m away before it lands.
            arrow.Setup(ann, (target.transform.position - launch).normalized * 30f, 0f, new HitData(), null, null);
            ann.transform.position = new Vector3(0f, 40f, 200f);
            Loader.RunSeconds(2f);
            // The recorded threat is the launch point, not where the shooter was when the arrow
            // struck.
            Assert.Equal(launch, target.m_nview.GetZDO().GetVec3("goml.threat".GetStableHashCode(), Vector3.zero));
        }

        [Fact]
        public void TheServerSendsItsSettingsAndAClientAppliesValidOnesOrDisconnects()
        {
            var bob = new Peer(300L, 22L, "Bob", new Vector3(100f, 40f, 0f));
            Loader.RunSeconds(0.6f);
            bob.Request();
            var reply = bob.Settings.Single();
            // The reply is read in the order it was written: an int, two bools, four floats and a
            // comma-separated list of creature names.
            Assert.Equal((1, true, true, 45f, 1.5f, 1f, 25f, "Deer,Seagal,Crow"),
                (reply.ReadInt(), reply.ReadBool(), reply.ReadBool(), reply.ReadSingle(), reply.ReadSingle(), reply.ReadSingle(), reply.ReadSingle(), reply.ReadString()));
            // After 31 s the server no longer lists Bob among its peers.
            Loader.RunSeconds(31f);
            Assert.DoesNotContain(bob.Net, ZNet.instance.GetPeers());

            // The scene is rebuilt and the static server flag cleared, so this process runs as a
            // client. ends[0] links it to a fake server on ends[1].
            Engine.UnloadScene();
            World.Start(World.Prefabs(), dedicated: false);
            ZNet.m_isServer = false;
            var bench = World.Spawn<Piece>("piece_workbench", new Vector3(0f, 40f, 0f));
            var ends = ZRpc.Pair();
            var requests = new List<ZPackage>();
            ends[1].Register<ZPackage>("GOML_Config_v2", (rpc, package) => requests.Add(package));
            ZNet.instance.Connect(new ZNetPeer { m_rpc = ends[0], m_uid = 99L, m_server = true });
            // Sends a package laid out like the server's reply, with the given fourth and sixth
            // values. It then waits 0.6 s for the client to apply or reject it.
            void Reply(float distance, float radius)
            {
                var settings = new ZPackage();
                settings.Write(1); settings.Write(true); settings.Write(false); settings.Write(distance); settings.Write(1.5f); settings.Write(radius); settings.Write(25f); settings.Write("");
                ends[1].Invoke("GOML_Config_v2", settings);
                Loader.RunSeconds(0.6f);
            }
            try
            {
                Loader.RunSeconds(0.6f);
                // Within 0.6 s the client asks for settings on its own, and its request starts
                // with the int 1.
                Assert.Equal(1, requests.First().ReadInt());
                Reply(45f, 1.5f);
                // A sixth value of 1.5 grows the bench's second sphere collider from 20 m to 30 m
                // (20 × 1.5).
                Assert.Equal(30f, bench.GetComponentInChildren<EffectArea>().GetComponentsInChildren<SphereCollider>()[1].radius);
                Reply(500f, 2f);
                // The reply with 500 and 2 is not applied, and the radius stays at 30.
                Assert.Equal(30f, bench.GetComponentInChildren<EffectArea>().GetComponentsInChildren<SphereCollider>()[1].radius);
                Loader.RunSeconds(30f);
                Assert.Null(ZNet.instance.GetServerPeer());
                Assert.Contains("Warning Compatible server settings missing; disconnecting test client.", Log);
            }
            finally { ZNet.m_isServer = true; }
        }

        [Fact]
        public void RadiusMultiplierPutsScaledProxiesInPlaceOfPlayerBasesAndRestoresThem()
        {
            // The box is 10 m on a side and reaches 5 m each way from x = 100. The capsule at x =
            // -100 lies along z (direction 2) and reaches 10 m each way.
            var box = new GameObject("box base");
            box.transform.position = new Vector3(100f, 40f, 0f);
            box.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 10f);
            box.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            var capsule = new GameObject("capsule base");
            capsule.transform.position = new Vector3(-100f, 40f, 0f);
            var shape = capsule.AddComponent<CapsuleCollider>();
            shape.radius = 5f; shape.height = 20f; shape.direction = 2;
            capsule.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
            bool Protected(float x, float z) { return EffectArea.IsPointInsideArea(new Vector3(x, 40f, z), EffectArea.Type.PlayerBase) != null; }
            // At 1x each probe lies just outside: 30 m from the bench (20 m reach), 8 m from the
            // box centre (5 m) and 18 m along the capsule (10 m).
            Assert.Equal((false, false, false), (Protected(30f, 0f), Protected(108f, 0f), Protected(-100f, 18f)));

            Setting("Protection", "RadiusMultiplier", 1f).Value = 2f;
            Loader.RunSeconds(0.6f);
            // At 2x the reaches become 40 m, 10 m and 20 m, so every probe is inside.
            Assert.Equal((true, true, true), (Protected(30f, 0f), Protected(108f, 0f), Protected(-100f, 18f)));
            // Each original area is switched to type None and replaced by one proxy, which gives
            // three proxies for the three bases.
            Assert.Equal(EffectArea.Type.None, box.GetComponent<EffectArea>().m_type);
            Assert.Equal(3, EffectArea.GetAllAreas().Count(area => area.name == "GOML spawn protection"));

            Setting("Protection", "RadiusMultiplier", 1f).Value = 1f;
            Loader.RunSeconds(0.6f);
            // At 1x the probes fall outside again. (103, 0) lying inside the box shows its own
            // area is active once more.
            Assert.Equal((false, false, false, true), (Protected(30f, 0f), Protected(108f, 0f), Protected(-100f, 18f), Protected(103f, 0f)));
            Assert.DoesNotContain(EffectArea.GetAllAreas(), area => area.name == "GOML spawn protection");
        }

        [Fact]
        public void EditingTheSettingsFileReloadsThem()
        {
            var config = Chainloader.PluginInfos[Plugin.Id].Instance.Config.ConfigFilePath;
            void Edit(string from, string to)
            {
                // Rewrites the file text, then polls up to 300 frames, 10 ms apart, until
                // Behavior.Enabled reads true exactly when the new text is "Enabled = true".
                System.IO.File.WriteAllText(config, System.IO.File.ReadAllText(config).Replace(from, to));
                for (int i = 0; i < 300 && Setting("Behavior", "Enabled", true).Value != (to == "Enabled = true"); i++) { System.Threading.Thread.Sleep(10); Loader.RunFrames(1); }
            }
            Edit("Enabled = true", "Enabled = false");
            Assert.False(Setting("Behavior", "Enabled", true).Value);
            Loader.RunSeconds(0.6f);
            var greyling = Creature("Greyling", 5f, 0f);
            Loader.RunSeconds(3f);
            // With the behaviour off, a Greyling 5 m inside the base stays put for 3 s.
            Assert.Equal(new Vector3(5f, 40f, 0f), greyling.transform.position);
            Edit("Enabled = false", "Enabled = true");
            Loader.RunSeconds(3f);
            // Re-enabled through the file alone, the same Greyling is moved more than 10 m out
            // within 3 s.
            Assert.True(Flat(greyling.transform.position) > 10f);
        }

        [Fact]
        public void TheDebugViewListsPlayersAndCreaturesAndDrawsProtection()
        {
            // Gives the Greyling's localisation key a display name so its row reads "Greyling".
            Localization.instance.m_translations["enemy_greyling"] = "Greyling";
            ann.transform.position = new Vector3(0f, 40f, 10f);
            var greyling = Creature("Greyling", 25f, 10f);
            World.Spawn<RandomFlyingBird>("Crow", new Vector3(0f, 40f, 20f));
            Setting("Debug", "Enabled", false).Value = true;
            Loader.RunSeconds(1f);
            var window = GUI.windows[187541];
            // Each row's cells are joined with " | " so a whole row can be compared as one string.
            var rows = window.rows.Select(row => string.Join(" | ", row)).ToList();
            Assert.Equal("Get Off My Lawn", window.title);
            Assert.Equal("Behavior: enabled   Config: host   Radius: 1.00x   Boss mappings: 1/8", rows[0]);
            // Ann, 10 m from the centre, is listed as protected. The crow, a bird AI, has no boss.
            Assert.Contains("Ann  (0.0, 40.0, 10.0)  protected", rows);
            Assert.Contains("Greyling | 25.0 | ForestMonsters | Eikthyr | ignoring protected target", rows);
            Assert.Contains("Crow | 10.0 | None (bird AI) | None | default", rows);
            Assert.Equal(4, LineRenderer.drawn.Count);
            // Four loops are drawn, each closed and made of 80 points.
            Assert.All(LineRenderer.drawn, line => Assert.Equal((80, true), (line.positionCount, line.loop)));

            Setting("Debug", "Enabled", false).Value = false;
            Loader.RunSeconds(0.1f);
            // Turning debug off removes the window and every drawn line within 0.1 s.
            Assert.False(GUI.windows.ContainsKey(187541));
            Assert.Empty(LineRenderer.drawn);
        }
    }
}

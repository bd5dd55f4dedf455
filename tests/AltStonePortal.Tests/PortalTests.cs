/*
 * Drives the stone portal plug-in through a simulated world and checks what it changes. It checks
 * the recipe set when a scene loads, and the recolour of portals and their connected effect on
 * clients but not on headless servers. It also checks the diagnostics report, written once a local
 * player exists or after a two-minute wait. Each test builds a world from the stock prefab list,
 * sometimes altering prefabs before World.Start so the plug-in sees the changes on load. It then
 * advances frames or seconds through Loader so per-frame components act. Tinted, Recipe and Same
 * turn expected values into forms the asserts can compare.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Tests;
using Xunit;
using MinMax = UnityEngine.ParticleSystem.MinMaxGradient;

namespace AltStonePortal.Tests
{
    public sealed class PortalTests : PluginTest
    {
        /// <summary>
        /// The colour the plug-in recolours toward: plain colours are compared against it directly,
        /// and Tinted scales it by a colour's brightness.
        /// </summary>
        private static readonly Color Hue = new Color(0.07352942f, 1f, 0.73164296f, 1f);

        /// <summary>
        /// Compares all four channels in one assert through Near, so float rounding from the tint
        /// multiplication does not fail a test.
        /// </summary>
        private static void Same(Color expected, Color actual)
        {
            Assert.Equal(new[] { expected.r, expected.g, expected.b, expected.a }, new[] { actual.r, actual.g, actual.b, actual.a }, new Near());
        }

        private sealed class Near : System.Collections.Generic.IEqualityComparer<float>
        {
            public bool Equals(float a, float b) { return System.Math.Abs(a - b) < 1e-5f; }
            /// <summary>
            /// A single constant hash keeps two values within the tolerance from ever getting
            /// different hashes, which a value-based hash could not promise.
            /// </summary>
            public int GetHashCode(float value) { return 0; }
        }

        /// <summary>
        /// Keeps the brightest of r, g and b as the value, multiplies Hue by it and keeps the
        /// source alpha. For (0.2, 0.8, 0.4, 1) the value is 0.8, giving Hue times 0.8 with alpha
        /// 1.
        /// </summary>
        private static Color Tinted(Color color)
        {
            float value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            return new Color(Hue.r * value, Hue.g * value, Hue.b * value, color.a);
        }

        private static string Recipe(Piece piece)
        {
            // Each requirement becomes item:amount:perLevel:recover, such as Stone:30:0:True,
            // joined by commas, then @ and the station name or none. A piece with no resources and
            // no station gives "@none".
            return string.Join(",", piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount + ":" + r.m_amountPerLevel + ":" + r.m_recover))
                + "@" + (piece.m_craftingStation == null ? "none" : piece.m_craftingStation.name);
        }

        [Fact]
        public void SceneLoadSetsTheRecipeAndNewPortalPiecesGetIt()
        {
            var scene = World.Start(World.Prefabs(), dedicated: true);
            var prefab = scene.GetPrefab("portal_stone").GetComponent<Piece>();
            const string expected = "Stone:30:0:True,GreydwarfEye:10:0:True,Wishbone:1:0:True@piece_stonecutter";
            Assert.Equal(expected, Recipe(prefab));
            Assert.Contains("Info Applied portal_stone recipe: Stone:30,GreydwarfEye:10,Wishbone:1; station: piece_stonecutter", Log);

            // Empties the prefab's array after load, yet the clone must still carry the full
            // recipe, so the recipe has to reach each new portal piece without relying on the
            // prefab's current array.
            prefab.m_resources = new Piece.Requirement[0];
            var placed = Object.Instantiate(prefab.gameObject).GetComponent<Piece>();
            Assert.Equal(expected, Recipe(placed));
            // Another piece gets nothing, so the recipe is limited to the portal.
            var station = Object.Instantiate(scene.GetPrefab("piece_stonecutter")).GetComponent<Piece>();
            Assert.Equal("@none", Recipe(station));
        }

        [Fact]
        public void MissingItemLogsAndLeavesThePortalAsItWas()
        {
            // Starts and unloads once, then starts again from a list without Wishbone, so the
            // load-time apply runs with one ingredient that cannot be resolved.
            World.Start(World.Prefabs(), dedicated: true);
            Engine.UnloadScene();
            var prefabs = World.Prefabs();
            prefabs.RemoveAll(prefab => prefab.name == "Wishbone");
            var scene = World.Start(prefabs, dedicated: true);

            Assert.Contains("Error Stone Portal recipe was not applied. Unknown item prefab: Wishbone", Log);
            var prefab = scene.GetPrefab("portal_stone");
            // Neither the prefab nor a new instance gets a partial recipe: with one item missing,
            // no ingredient and no station are set.
            Assert.Equal("@none", Recipe(prefab.GetComponent<Piece>()));
            Assert.Equal("@none", Recipe(Object.Instantiate(prefab).GetComponent<Piece>()));
        }

        [Fact]
        public void ClientPortalIsTintedAndGetsAGreyEmissionMask()
        {
            // The emission texture and colour are set on the prefab's material before the client
            // starts, so the recolour reads these values.
            var prefabs = World.Prefabs();
            var prefab = prefabs.Find(p => p.name == "portal_stone");
            var original = prefab.GetComponent<TeleportWorld>().m_model.sharedMaterial;
            var source = new Texture2D(2, 1) { name = "emission" };
            source.SetPixels(new[] { new Color(0.9f, 0.2f, 0.1f, 1f), new Color(0.1f, 0.3f, 0.6f, 0.5f) });
            original.SetTexture("_EmissiveTex", source);
            original.SetColor("_EmissionColor", new Color(0.2f, 0.8f, 0.4f, 1f));
            // The wooden portal is a control and must not get the recolour component.
            var wooden = World.Portal("portal_wood");
            World.Start(prefabs, dedicated: false);

            var portal = Object.Instantiate(prefab).GetComponent<TeleportWorld>();
            var other = Object.Instantiate(wooden).GetComponent<TeleportWorld>();
            // One frame lets the recolour run on the new instances.
            Loader.RunFrames(1);

            Same(Hue, portal.m_colorTargetfound);
            Same(new Color(0f, 0f, 0f, 1f), portal.m_colorUnconnected);
            Same(Hue, portal.transform.Find("_target_found_red").GetComponent<Light>().color);
            var material = portal.m_model.sharedMaterial;
            Assert.NotSame(original, material);
            Same(Tinted(new Color(0.2f, 0.8f, 0.4f, 1f)), material.GetColor("_EmissionColor"));
            var mask = material.GetTexture("_EmissiveTex");
            // Each mask pixel is grey at the source pixel's brightest channel, with alpha kept:
            // (0.9, 0.2, 0.1, 1) gives 0.9 grey with alpha 1, and (0.1, 0.3, 0.6, 0.5) gives 0.6
            // grey with alpha 0.5.
            Assert.Equal(new[] { 0.9f, 0.9f, 0.9f, 1f, 0.6f, 0.6f, 0.6f, 0.5f }, mask.pixels.SelectMany(c => new[] { c.r, c.g, c.b, c.a }));
            // The prefab's material and the source texture stay untouched; only the instance's own
            // material copy changes.
            Assert.Same(original, prefab.GetComponent<TeleportWorld>().m_model.sharedMaterial);
            Assert.Same(source, original.GetTexture("_EmissiveTex"));
            Assert.Null(other.GetComponent<PortalRecolor>());
        }

        [Fact]
        public void HeadlessServerPortalKeepsItsLook()
        {
            var scene = World.Start(World.Prefabs(), dedicated: true);
            var prefab = scene.GetPrefab("portal_stone").GetComponent<TeleportWorld>();
            var portal = Object.Instantiate(prefab);
            Loader.RunFrames(1);

            // On a dedicated server the component is still attached, but the colours and the
            // shared material remain the prefab's.
            Assert.NotNull(portal.GetComponent<PortalRecolor>());
            Same(prefab.m_colorTargetfound, portal.m_colorTargetfound);
            Assert.Same(prefab.m_model.sharedMaterial, portal.m_model.sharedMaterial);
        }

        [Fact]
        public void ConnectedEffectLightsAndParticlesAreTinted()
        {
            var prefabs = World.Prefabs();
            var effect = prefabs.Find(p => p.name == "fx_portal_stone_connected");
            var plain = effect.GetComponent<ParticleSystem>();
            // Gives the main system a two-colour start colour, one live particle and a trail
            // gradient, all of which should come out tinted.
            plain.startColor = new MinMax(new Color(0.5f, 0.2f, 0.1f, 0.7f), new Color(0.1f, 0.4f, 0.2f, 1f));
            plain.particles = new[] { new ParticleSystem.Particle { startColor = new Color(0.8f, 0.8f, 0.2f, 0.5f) } };
            plain.trailsEnabled = true;
            var trail = new Gradient();
            trail.SetKeys(new[] { new GradientColorKey(new Color(0.3f, 0.1f, 0.1f), 0f) }, new[] { new GradientAlphaKey(0.4f, 0f) });
            plain.trailColorOverTrail = new MinMax(trail);
            // The glow child uses a custom data colour: only custom2Color is expected to be
            // tinted, while its start colour and particles stay grey.
            var custom = World.Child(effect, "glow").AddComponent<ParticleSystem>();
            custom.customDataEnabled = true;
            custom.custom2Mode = ParticleSystemCustomDataMode.Color;
            custom.custom2Color = new MinMax(new Color(0.6f, 0.6f, 0.6f, 1f));
            custom.startColor = new MinMax(new Color(0.5f, 0.5f, 0.5f, 1f));
            custom.particles = new[] { new ParticleSystem.Particle { startColor = new Color(0.5f, 0.5f, 0.5f, 1f) } };
            // Black_suck keeps its default start colour and must still be white afterwards, so
            // this child is left untinted.
            var suck = World.Child(effect, "Black_suck").AddComponent<ParticleSystem>();
            World.Start(prefabs, dedicated: true);
            // The second entry, a ping effect, is a control whose light must stay white.
            var list = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = effect }, new EffectList.EffectData { m_prefab = prefabs.Find(p => p.name == "vfx_WishbonePing") } } };

            // Creating through EffectList is where the tint applies; the prefab's system and the
            // test's own gradient are checked afterwards to be unchanged.
            var created = list.Create(Vector3.zero, Quaternion.identity);

            var systems = created[0].GetComponentsInChildren<ParticleSystem>();
            Same(Hue, created[0].GetComponent<Light>().color);
            Assert.Equal(ParticleSystemGradientMode.TwoColors, systems[0].startColor.mode);
            Same(Tinted(new Color(0.5f, 0.2f, 0.1f, 0.7f)), systems[0].startColor.colorMin);
            Same(Tinted(new Color(0.1f, 0.4f, 0.2f, 1f)), systems[0].startColor.colorMax);
            Same(Tinted(new Color(0.8f, 0.8f, 0.2f, 0.5f)), systems[0].particles[0].startColor);
            Same(Tinted(new Color(0.3f, 0.1f, 0.1f)), systems[0].trailColorOverTrail.gradient.colorKeys[0].color);
            // Alpha keys are kept as set; only colour keys change.
            Assert.Equal(0.4f, systems[0].trailColorOverTrail.gradient.alphaKeys[0].alpha);
            Same(Tinted(new Color(0.6f, 0.6f, 0.6f, 1f)), systems[1].custom2Color.color);
            Same(new Color(0.5f, 0.5f, 0.5f, 1f), systems[1].startColor.color);
            Same(new Color(0.5f, 0.5f, 0.5f, 1f), systems[1].particles[0].startColor);
            Same(Color.white, systems[2].startColor.color);
            Same(new Color(0.5f, 0.2f, 0.1f, 0.7f), plain.startColor.colorMin);
            Same(new Color(0.3f, 0.1f, 0.1f), trail.colorKeys[0].color);
            Same(Color.white, created[1].GetComponent<Light>().color);
        }

        private static string Diagnostics()
        {
            var folder = Path.Combine(BepInEx.Paths.BepInExRootPath, "AltStonePortalDiagnostics");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            return folder;
        }

        [Fact]
        public void ClientDiagnosticsWaitForThePlayerThenWriteTheReportAndEmissionImages()
        {
            var folder = Diagnostics();
            World.Start(World.Prefabs(), dedicated: false);
            // Three seconds without a local player must write nothing, because the report waits
            // for one.
            Loader.RunSeconds(3f);
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);

            Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
            // Just over a second after the player appears is enough for the report and images to
            // be written.
            Loader.RunSeconds(1.1f);

            var report = Directory.GetFiles(folder, "effects-*.txt").Single();
            Assert.Contains("Info Effect diagnostics written: " + report, Log);
            var text = File.ReadAllText(report);
            Assert.Contains("Client ready: True; ObjectDB ready: True", text);
            Assert.Contains("PATH portal_stone/_target_found_red activeSelf=True", text);
            Assert.Contains("  component TeleportWorld", text);
            Assert.Contains("  material slot 0 portal_stone_mat shader=Custom/Piece", text);
            Assert.Contains("    _EmissiveTex texture=portal_emissive 4x4", text);
            Assert.Contains("    _EmissionColor RGBA=1, 1, 1, 1", text);
            Assert.Contains("  light RGBA=1, 1, 1, 1 intensity=1 range=10", text);
            Assert.Contains("  startColor mode=Color", text);
            Assert.Contains("EffectList m_startEffects", text);
            Assert.Contains("OBJECT m_startEffects enabled=True: vfx_WishbonePing", text);
            Assert.Contains("EXPORT portal_stone/model slot=0 material=portal_stone_mat _EmissiveTex=portal_emissive", text);
            // Each exported image must begin with the same four signature bytes, so it is an
            // encoded image and not an empty file.
            foreach (var image in Directory.GetFiles(folder, "*.png"))
                Assert.Equal(new byte[] { 137, 80, 78, 71 }, File.ReadAllBytes(image).Take(4));
            // Two emission images are expected for slot 0.
            Assert.Equal(2, Directory.GetFiles(folder, "portal-emission-*-slot0-*.png").Length);
        }

        [Fact]
        public void HeadlessServerDiagnosticsGiveUpWaitingAfterTwoMinutesAndSkipTheImages()
        {
            var folder = Diagnostics();
            World.Start(World.Prefabs(), dedicated: true);
            // At 118 seconds, just under two minutes, nothing is written yet; four more seconds
            // pass the limit, and the report is written with the client marked not ready.
            Loader.RunSeconds(118f);
            Assert.False(Directory.Exists(folder) && Directory.GetFiles(folder).Length > 0);

            Loader.RunSeconds(4f);

            var text = File.ReadAllText(Directory.GetFiles(folder, "effects-*.txt").Single());
            Assert.Contains("Client ready: False; ObjectDB ready: True", text);
            Assert.Contains("Emission export skipped: no graphics device. Use a client.", text);
            Assert.Empty(Directory.GetFiles(folder, "*.png"));
        }
    }
}

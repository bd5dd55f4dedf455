/*
 * Changes the build cost of the game's stone portal piece and writes a diagnostics report about
 * its visual effects, all driven by Harmony patches that fire as game objects wake. When ZNetScene
 * wakes, Configure resolves three item prefabs and the stonecutter station, stores them on the
 * single Plugin instance and writes them onto the portal_stone prefab's Piece; later, every Piece
 * named portal_stone gets the same values before its own Awake runs. Separate postfixes add a
 * PortalRecolor component to stone portals and hand each created connection effect to
 * PortalRecolor.TintEffects. Configure also starts a coroutine that waits for the local player and
 * ObjectDB, then has EffectDiagnostics dump prefabs, materials, particles and the portal's
 * emissive texture to files under the BepInEx folder. Closing the scene stops that coroutine and
 * clears the stored recipe.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace AltStonePortal
{
    [BepInPlugin(PluginId, "Alt Stone Portal", "0.1.5")]
    public sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony id the patches are registered
        /// under.
        /// </summary>
        public const string PluginId = "local.altstoneportal";
        private const string StationPrefab = "piece_stonecutter";
        /// <summary>
        /// Set in Awake so the static Harmony patch classes can reach this plugin's state; every
        /// patch checks it for null first.
        /// </summary>
        private static Plugin instance;
        /// <summary>
        /// Null means no recipe is in force, either before the first successful Configure or after
        /// the scene closed; PieceReady does nothing while it is null.
        /// </summary>
        private Piece.Requirement[] requirements;
        private CraftingStation craftingStation;
        /// <summary>
        /// Handle of the running Diagnose coroutine, kept so a new scene or a scene close can stop
        /// a run that is still waiting.
        /// </summary>
        private Coroutine diagnosticRun;

        private void Awake()
        {
            instance = this;
            // Applies every nested [HarmonyPatch] class in this assembly, including those in
            // EffectDiagnostics' file.
            new Harmony(PluginId).PatchAll(typeof(Plugin).Assembly);
            Logger.LogInfo("Alt Stone Portal loaded; waiting for world prefabs.");
        }

        /// <summary>
        /// Runs on each ZNetScene wake. The stored values are cleared before any lookup, so if a
        /// lookup throws, requirements stays null and PieceReady stops applying stale values from
        /// an earlier scene. Every exception is caught and logged, so the game's own Awake is never
        /// interrupted.
        /// </summary>
        private void Configure(ZNetScene scene)
        {
            if (diagnosticRun != null) StopCoroutine(diagnosticRun);
            diagnosticRun = StartCoroutine(Diagnose(scene));
            requirements = null;
            craftingStation = null;
            try
            {
                var prefab = scene.GetPrefab("portal_stone");
                var piece = prefab == null ? null : prefab.GetComponent<Piece>();
                if (piece == null) throw new InvalidOperationException("portal_stone Piece was not found.");
                var stationPrefab = scene.GetPrefab(StationPrefab);
                var station = stationPrefab == null ? null : stationPrefab.GetComponent<CraftingStation>();
                if (station == null) throw new InvalidOperationException("Unknown crafting station: " + StationPrefab);
                // Resource throws on any unknown item, so the array is only built when all three
                // items resolve, and the recipe is applied whole or not at all.
                requirements = new[]
                {
                    Resource(scene, "Stone", 30), Resource(scene, "GreydwarfEye", 10), Resource(scene, "Wishbone", 1)
                };
                craftingStation = station;
                // Writes onto the prefab's own Piece; PieceReady covers the pieces that wake
                // afterwards.
                Apply(piece);
                Logger.LogInfo("Applied portal_stone recipe: Stone:30,GreydwarfEye:10,Wishbone:1; station: " + StationPrefab);
            }
            catch (Exception error) { Logger.LogError("Stone Portal recipe was not applied. " + error.Message); }
        }

        /// <summary>
        /// Polls once per second while the scene exists and either the local player or ObjectDB is
        /// still missing. The post-increment allows at most 120 waits (about two minutes); after
        /// that the report is written anyway and records which of the two was ready. Once ZNetScene
        /// is destroyed, Unity's null comparison makes scene test null, which ends the loop and
        /// skips the report.
        /// </summary>
        private IEnumerator Diagnose(ZNetScene scene)
        {
            int waits = 0;
            while (scene != null && (Player.m_localPlayer == null || ObjectDB.instance == null) && waits++ < 120)
                yield return new WaitForSeconds(1f);
            if (scene != null)
            {
                try { Logger.LogInfo("Effect diagnostics written: " + EffectDiagnostics.Write(scene)); }
                catch (Exception error) { Logger.LogError("Effect diagnostics failed: " + error); }
            }
            // Clears the handle so Configure and SceneClosed do not try to stop a coroutine that
            // has already finished.
            diagnosticRun = null;
        }

        /// <summary>
        /// Throws InvalidOperationException when the id has no prefab or the prefab has no
        /// ItemDrop, which makes Configure abandon the whole recipe. The amount is fixed, with zero
        /// added per level.
        /// </summary>
        private static Piece.Requirement Resource(ZNetScene scene, string id, int amount)
        {
            var prefab = scene.GetPrefab(id);
            var item = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (item == null) throw new InvalidOperationException("Unknown item prefab: " + id);
            return new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = 0, m_recover = true };
        }

        /// <summary>
        /// Assigns the same requirements array reference to every patched piece, so all of them
        /// share one array instance.
        /// </summary>
        private void Apply(Piece piece)
        {
            piece.m_resources = requirements;
            piece.m_craftingStation = craftingStation;
        }

        /// <summary>
        /// Matches the bare prefab name and the "(Clone)" name that instantiated objects get, and
        /// adds PortalRecolor only when the object does not have one yet.
        /// </summary>
        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        private static class PortalReady
        {
            [HarmonyPostfix]
            private static void Postfix(TeleportWorld __instance)
            {
                var name = __instance.gameObject.name;
                if (name != "portal_stone" && name != "portal_stone(Clone)") return;
                if (__instance.GetComponent<PortalRecolor>() == null) __instance.gameObject.AddComponent<PortalRecolor>();
            }
        }

        /// <summary>
        /// Sees the objects from every EffectList.Create call in the game and acts only on the
        /// stone portal connection effect. Each effect is wrapped separately, so one failure is
        /// logged without affecting the other effects or the game's call.
        /// </summary>
        [HarmonyPatch(typeof(EffectList), "Create")]
        private static class ConnectionEffectReady
        {
            [HarmonyPostfix]
            private static void Postfix(GameObject[] __result)
            {
                if (__result == null) return;
                foreach (var effect in __result)
                {
                    if (effect == null || effect.name != "fx_portal_stone_connected(Clone)") continue;
                    try { PortalRecolor.TintEffects(effect); }
                    catch (Exception error) { if (instance != null) instance.Logger.LogError("Connection recolor failed: " + error); }
                }
            }
        }

        /// <summary>
        /// Priority.Last makes this postfix run after postfixes of higher priority, so prefab
        /// changes made there are in place before Configure reads them.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneReady
        {
            [HarmonyPriority(Priority.Last), HarmonyPostfix]
            private static void Postfix(ZNetScene __instance) { if (instance != null) instance.Configure(__instance); }
        }

        /// <summary>
        /// A prefix, so the cost and station are in place before the body of Piece.Awake runs on
        /// that instance.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class PieceReady
        {
            [HarmonyPrefix]
            private static void Prefix(Piece __instance)
            {
                if (instance == null || instance.requirements == null) return;
                var name = __instance.gameObject.name;
                if (name == "portal_stone" || name == "portal_stone(Clone)") instance.Apply(__instance);
            }
        }

        /// <summary>
        /// After a scene is destroyed, pieces keep their last values, but PieceReady stops applying
        /// the recipe until the next scene runs Configure.
        /// </summary>
        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneClosed
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                if (instance == null) return;
                if (instance.diagnosticRun != null) instance.StopCoroutine(instance.diagnosticRun);
                instance.diagnosticRun = null;
                instance.requirements = null;
                instance.craftingStation = null;
            }
        }
    }

    /// <summary>
    /// Builds one text report; visited holds GameObject instance ids so a prefab reached through
    /// several fields or effect lists is walked only once. Each risky step runs through Check,
    /// which turns an exception into an ERROR line and lets the dump continue.
    /// </summary>
    internal sealed class EffectDiagnostics
    {
        private readonly System.Text.StringBuilder report = new System.Text.StringBuilder();
        private readonly HashSet<int> visited = new HashSet<int>();

        /// <summary>
        /// "R" with the invariant culture gives round-trip digits and a '.' separator in every
        /// locale, e.g. 0.1f prints as "0.1".
        /// </summary>
        private static string Number(float value) { return value.ToString("R", System.Globalization.CultureInfo.InvariantCulture); }
        private static string Rgba(Color c) { return Number(c.r) + ", " + Number(c.g) + ", " + Number(c.b) + ", " + Number(c.a); }
        private void Line(string text) { report.AppendLine(text); }
        private void Check(string label, Action action) { try { action(); } catch (Exception error) { Line("ERROR " + label + ": " + error); } }

        /// <summary>
        /// Writes the header, then the portal prefab, the Wishbone item (from the scene, falling
        /// back to ObjectDB) with its equip status effect, and the ping prefab, then the emission
        /// PNGs. The text file is written last so it includes the export lines. Folder creation and
        /// the file write are not wrapped, so their exceptions reach Diagnose's catch.
        /// </summary>
        internal static string Write(ZNetScene scene)
        {
            var dump = new EffectDiagnostics();
            dump.Line("Alt Stone Portal 0.1.5 effect diagnostics / UTC " + DateTime.UtcNow.ToString("O"));
            dump.Line("Unity " + Application.unityVersion + "; game assembly " + typeof(TeleportWorld).Assembly.FullName);
            dump.Line("Client ready: " + (Player.m_localPlayer != null) + "; ObjectDB ready: " + (ObjectDB.instance != null));
            dump.Line("Raw RGBA floats preserve HDR. Snapshot of loaded assets; no effects spawned or materials modified.");
            dump.Check("stone portal", () => dump.Object(scene.GetPrefab("portal_stone"), "portal_stone"));
            dump.Check("Wishbone", () =>
            {
                var item = scene.GetPrefab("Wishbone");
                if (item == null && ObjectDB.instance != null) item = ObjectDB.instance.GetItemPrefab("Wishbone");
                dump.Object(item, "Wishbone item");
                var drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop != null) dump.Fields(drop.m_itemData.m_shared.m_equipStatusEffect, "Wishbone equip status effect");
            });
            dump.Check("ping lookup", () => dump.Object(scene.GetPrefab("vfx_WishbonePing"), "vfx_WishbonePing direct lookup"));
            // Both the text report and the PNGs go into this folder, tied together by the same UTC
            // stamp with milliseconds.
            var folder = System.IO.Path.Combine(Paths.BepInExRootPath, "AltStonePortalDiagnostics");
            System.IO.Directory.CreateDirectory(folder);
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
            dump.Check("portal emission export", () => dump.ExportEmission(scene, folder, stamp));
            var path = System.IO.Path.Combine(folder, "effects-" + stamp + ".txt");
            System.IO.File.WriteAllText(path, dump.report.ToString(), System.Text.Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Walks from the runtime type up to, but not including, UnityEngine.Object, reading only
        /// the fields declared at each level so that each field is listed once. Only Color, float,
        /// Renderer, Component and EffectList values produce lines; fields of other types are read
        /// but not printed. EffectList entries recurse into Object, which the visited set keeps
        /// from looping.
        /// </summary>
        private void Fields(object target, string label)
        {
            Line("FIELDS " + label + ": " + (target == null ? "MISSING" : target.GetType().FullName));
            if (target == null) return;
            for (var type = target.GetType(); type != null && type != typeof(UnityEngine.Object); type = type.BaseType)
            foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
            Check(field.Name, () =>
            {
                object value = field.GetValue(target);
                if (value is Color color) Line(field.Name + " RGBA " + Rgba(color));
                else if (value is float number) Line(field.Name + " " + Number(number));
                else if (value is Renderer renderer) Line(field.Name + " -> " + PathOf(renderer.transform));
                else if (value is Component component) Line(field.Name + " -> " + PathOf(component.transform));
                else if (value is EffectList list) { Line("EffectList " + field.Name); if (list.m_effectPrefabs != null) foreach (var effect in list.m_effectPrefabs) if (effect != null) Object(effect.m_prefab, field.Name + " enabled=" + effect.m_enabled); }
            });
        }

        /// <summary>
        /// Builds a slash path from the root down, e.g. a child "Glow" under "model" under
        /// "portal_stone" gives "portal_stone/model/Glow".
        /// </summary>
        private static string PathOf(Transform node)
        {
            string path = node.name;
            while (node.parent != null) { node = node.parent; path = node.name + "/" + path; }
            return path;
        }

        /// <summary>
        /// The header line is written even for a missing or already visited root, but the hierarchy
        /// is walked only the first time; visited.Add returns false on a repeat.
        /// GetComponentsInChildren(true) includes inactive children.
        /// </summary>
        private void Object(GameObject root, string label)
        {
            Line("OBJECT " + label + ": " + (root == null ? "MISSING (not registered/loaded)" : root.name));
            if (root == null || !visited.Add(root.GetInstanceID())) return;
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
            {
                Line("PATH " + PathOf(transform) + " activeSelf=" + transform.gameObject.activeSelf);
                foreach (var component in transform.GetComponents<Component>())
                {
                    // A null entry here is a component whose script could not be loaded.
                    if (component == null) { Line("Missing component"); continue; }
                    Line("  component " + component.GetType().FullName);
                    var renderer = component as Renderer;
                    // Reads sharedMaterials, which in Unity does not create per-renderer material
                    // copies, so the snapshot leaves the assets unchanged.
                    if (renderer != null) Check("materials", () => { var materials = renderer.sharedMaterials; for (int slot = 0; slot < materials.Length; slot++) Material(materials[slot], slot); Line("  renderer property block present=" + renderer.HasPropertyBlock()); });
                    var light = component as Light;
                    if (light != null) Line("  light RGBA=" + Rgba(light.color) + " intensity=" + Number(light.intensity) + " range=" + Number(light.range));
                    var ps = component as ParticleSystem;
                    if (ps != null) Check("particles", () => Particles(ps));
                    // Portal components get a reflective field dump, which also reaches their
                    // effect lists.
                    if (component is TeleportWorld) Fields(component, "portal state");
                }
            }
        }

        /// <summary>
        /// Lists every shader property with its current value; each read is wrapped, so one failing
        /// property becomes an ERROR line. Property types other than the four handled are skipped
        /// silently.
        /// </summary>
        private void Material(Material material, int slot)
        {
            if (material == null) { Line("  material slot " + slot + " MISSING"); return; }
            var shader = material.shader;
            Line("  material slot " + slot + " " + material.name + " shader=" + (shader == null ? "MISSING" : shader.name));
            Line("  keywords=" + string.Join(",", material.shaderKeywords));
            if (shader == null) return;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                Check(name, () =>
                {
                    if (type == UnityEngine.Rendering.ShaderPropertyType.Color) Line("    " + name + " RGBA=" + Rgba(material.GetColor(name)));
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Vector) { var v = material.GetVector(name); Line("    " + name + " vector=" + Number(v.x) + "," + Number(v.y) + "," + Number(v.z) + "," + Number(v.w)); }
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range) Line("    " + name + "=" + Number(material.GetFloat(name)));
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Texture) { var texture = material.GetTexture(name); Line("    " + name + " texture=" + (texture == null ? "null" : texture.name + " " + texture.width + "x" + texture.height)); }
                });
            }
        }

        /// <summary>
        /// Which members of MinMaxGradient hold data depends on mode; RandomColor stores its colors
        /// in the gradient member, so it shares the Gradient branch.
        /// </summary>
        private void Gradient(string label, ParticleSystem.MinMaxGradient value)
        {
            Line("  " + label + " mode=" + value.mode);
            switch (value.mode)
            {
                case ParticleSystemGradientMode.Color: Line("    RGBA=" + Rgba(value.color)); break;
                case ParticleSystemGradientMode.TwoColors: Line("    min RGBA=" + Rgba(value.colorMin) + " max RGBA=" + Rgba(value.colorMax)); break;
                case ParticleSystemGradientMode.TwoGradients: GradientKeys(label + " min", value.gradientMin); GradientKeys(label + " max", value.gradientMax); break;
                case ParticleSystemGradientMode.Gradient: case ParticleSystemGradientMode.RandomColor: GradientKeys(label + " gradient", value.gradient); break;
            }
        }

        /// <summary>
        /// Skipped on a headless server. The renderer comes from TeleportWorld's m_model through
        /// reflection. For each material slot with an _EmissiveTex, the texture is blitted into a
        /// temporary linear ARGB32 render texture with sRGB writes off, so the sampled values are
        /// copied without conversion, read back and saved as the -linear PNG.
        /// </summary>
        private void ExportEmission(ZNetScene scene, string folder, string stamp)
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null) { Line("Emission export skipped: no graphics device. Use a client."); return; }
            var prefab = scene.GetPrefab("portal_stone");
            var teleport = prefab == null ? null : prefab.GetComponent<TeleportWorld>();
            var modelField = typeof(TeleportWorld).GetField("m_model", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
            var model = teleport == null || modelField == null ? null : modelField.GetValue(teleport) as Renderer;
            if (model == null) throw new InvalidOperationException("Portal m_model renderer unavailable.");
            var materials = model.sharedMaterials;
            bool found = false;
            for (int slot = 0; slot < materials.Length; slot++)
            {
                var material = materials[slot];
                if (material == null || !material.HasProperty("_EmissiveTex")) continue;
                var texture = material.GetTexture("_EmissiveTex");
                if (texture == null) continue;
                found = true;
                Line("EXPORT " + PathOf(model.transform) + " slot=" + slot + " material=" + material.name + " _EmissiveTex=" + texture.name);
                // Previous GPU state is captured before the try, so the finally block can restore
                // the active render texture and sRGB flag and free the temporaries even if
                // encoding or writing throws.
                var previous = RenderTexture.active; bool oldSrgb = GL.sRGBWrite; RenderTexture target = null; Texture2D raw = null;
                try
                {
                    target = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                    GL.sRGBWrite = false; Graphics.Blit(texture, target); RenderTexture.active = target;
                    raw = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false, true);
                    raw.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0); raw.Apply(false, false);
                    string basePath = System.IO.Path.Combine(folder, "portal-emission-" + stamp + "-slot" + slot);
                    System.IO.File.WriteAllBytes(basePath + "-linear.png", raw.EncodeToPNG());
                    var pixels = raw.GetPixels(); float sr = 0, sg = 0, sb = 0; int nonblack = 0;
                    // Means use only pixels whose brightest channel exceeds 0.01, taken before the
                    // pixel is overwritten: pixels (0.2,0,0) and (0.4,0,0) give 0.3,0,0, while
                    // (0.005,0.005,0.005) is left out. The preview then converts to gamma in a
                    // linear-space project and forces alpha to 1.
                    for (int i = 0; i < pixels.Length; i++) { var c = pixels[i]; if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) > 0.01f) { sr += c.r; sg += c.g; sb += c.b; nonblack++; } var shown = QualitySettings.activeColorSpace == ColorSpace.Linear ? c.gamma : c; shown.a = 1f; pixels[i] = shown; }
                    raw.SetPixels(pixels); raw.Apply(false, false);
                    System.IO.File.WriteAllBytes(basePath + "-preview.png", raw.EncodeToPNG());
                    Line("  activeColorSpace=" + QualitySettings.activeColorSpace + "; export=8-bit GPU sampled RGBA, not original compressed bytes/HDR");
                    Line("  RGBA copy: " + basePath + "-linear.png");
                    Line("  opaque display preview: " + basePath + "-preview.png");
                    if (nonblack > 0) Line("  mean sampled RGB for " + nonblack + " nonblack pixels: " + Number(sr / nonblack) + "," + Number(sg / nonblack) + "," + Number(sb / nonblack));
                }
                finally { RenderTexture.active = previous; GL.sRGBWrite = oldSrgb; if (raw != null) UnityEngine.Object.Destroy(raw); if (target != null) RenderTexture.ReleaseTemporary(target); }
            }
            // Reached without an export when no slot has an _EmissiveTex property with a texture
            // assigned.
            if (!found) Line("Emission export: no _EmissiveTex texture found on portal m_model materials.");
        }

        private void GradientKeys(string label, Gradient gradient)
        {
            if (gradient == null) return;
            Line("  " + label + " interpolation=" + gradient.mode);
            foreach (var key in gradient.colorKeys) Line("    color t=" + Number(key.time) + " RGBA=" + Rgba(key.color));
            foreach (var key in gradient.alphaKeys) Line("    alpha t=" + Number(key.time) + " a=" + Number(key.alpha));
        }

        /// <summary>
        /// Dumps every color source of the particle system; the custom data streams are expanded
        /// only when they are in Color mode.
        /// </summary>
        private void Particles(ParticleSystem ps)
        {
            Gradient("startColor", ps.main.startColor);
            Line("  colorOverLifetime enabled=" + ps.colorOverLifetime.enabled); Gradient("colorOverLifetime", ps.colorOverLifetime.color);
            Line("  colorBySpeed enabled=" + ps.colorBySpeed.enabled); Gradient("colorBySpeed", ps.colorBySpeed.color);
            Line("  trails enabled=" + ps.trails.enabled); Gradient("trail lifetime", ps.trails.colorOverLifetime); Gradient("trail length", ps.trails.colorOverTrail);
            var custom = ps.customData; Line("  customData enabled=" + custom.enabled);
            foreach (var stream in new[] { ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2 })
            {
                var mode = custom.GetMode(stream); Line("  " + stream + " mode=" + mode);
                if (mode == ParticleSystemCustomDataMode.Color) Gradient(stream.ToString(), custom.GetColor(stream));
            }
        }
    }
}

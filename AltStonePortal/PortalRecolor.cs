/*
 * Recolors a portal when it starts: it retints the TeleportWorld's found and unconnected colors,
 * the lights and particle systems under its "_target_found_red" child, and the model's emission.
 * Tint keeps each color's brightness, taken as its largest channel, but swaps its hue for the
 * fixed Hue. The emission texture is copied through a temporary render target into a grayscale
 * mask, so the tinted emission color alone sets the glow's hue. The material and mask made here
 * belong to the component and are destroyed in OnDestroy. A failure is logged, and any steps
 * already done stay applied.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace AltStonePortal {
  public sealed class PortalRecolor : MonoBehaviour {
    /// <summary>
    /// Target hue at full brightness; Tint scales it by each input color's brightness.
    /// </summary>
    private static readonly Color Hue = new Color(0.07352942f, 1f, 0.73164296f, 1f);
    /// <summary>
    /// Created in Start, assigned to the model's renderer, and destroyed in OnDestroy.
    /// </summary>
    private Material ownedMaterial;
    private Texture2D ownedMask;

    private void Start() {
      // Skips everything when there is no graphics device, as in a headless run, because MakeMask
      // needs Blit and ReadPixels.
      if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
        return;
      try {
        var target = GetComponent<TeleportWorld>();
        target.m_colorTargetfound = Tint(target.m_colorTargetfound);
        target.m_colorUnconnected = Tint(target.m_colorUnconnected);
        var red = transform.Find("_target_found_red");
        if (red != null)
          TintEffects(red.gameObject);

        var renderer = target.m_model;
        if (renderer == null) throw new System.InvalidOperationException("Missing portal model.");
        var original = renderer.sharedMaterial;
        if (original == null || !original.HasProperty("_EmissiveTex"))
          throw new System.InvalidOperationException("Missing portal emission material.");
        var source = original.GetTexture("_EmissiveTex");
        if (source == null)
          throw new System.InvalidOperationException("Missing portal emission texture.");
        ownedMask = MakeMask(source);
        // Copies the material so renderers still using the original shared material keep their
        // look.
        ownedMaterial = new Material(original);
        ownedMaterial.name = "AltStonePortal_Wishbone_Test";
        ownedMaterial.SetTexture("_EmissiveTex", ownedMask);
        ownedMaterial.SetColor("_EmissionColor", Tint(original.GetColor("_EmissionColor")));
        renderer.sharedMaterial = ownedMaterial;
        Debug.Log("AltStonePortal: Applied wishbone recolor to stone portal.");
      } catch (System.Exception ex) {
        Debug.LogError("AltStonePortal recolor failed: " + ex);
      }
    }

    private static Color Tint(Color color) {
      // Example: (0.2, 0.5, 0.1, 0.8) gives value 0.5 and returns about (0.037, 0.5, 0.366, 0.8),
      // with alpha kept.
      var value = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
      return new Color(Hue.r * value, Hue.g * value, Hue.b * value, color.a);
    }

    private static Gradient TintGradient(Gradient original) {
      if (original == null) return null;
      var keys = original.colorKeys;
      // colorKeys returns a copy, so the edited keys only take effect through SetKeys on a new
      // Gradient.
      for (var i = 0; i < keys.Length; i++) keys[i].color = Tint(keys[i].color);
      var result = new Gradient();
      result.SetKeys(keys, original.alphaKeys);
      result.mode = original.mode;
      return result;
    }

    /// <summary>
    /// MinMaxGradient is a struct, so editing the parameter and returning it yields a tinted copy.
    /// The default branch handles the modes that store their colors in the gradient field.
    /// </summary>
    private static ParticleSystem.MinMaxGradient TintGradient(
        ParticleSystem.MinMaxGradient original) {
      switch (original.mode) {
        case ParticleSystemGradientMode.Color:
          original.color = Tint(original.color);
          break;
        case ParticleSystemGradientMode.TwoColors:
          original.colorMin = Tint(original.colorMin);
          original.colorMax = Tint(original.colorMax);
          break;
        case ParticleSystemGradientMode.TwoGradients:
          original.gradientMin = TintGradient(original.gradientMin);
          original.gradientMax = TintGradient(original.gradientMax);
          break;
        default:
          original.gradient = TintGradient(original.gradient);
          break;
      }
      return original;
    }

    public static void TintEffects(GameObject root) {
      foreach (var light in root.GetComponentsInChildren<Light>(true))
        light.color = Hue;

      foreach (var system in root.GetComponentsInChildren<ParticleSystem>(true)) {
        // Particle systems with this name are left in their own colors.
        if (system.name == "Black_suck") continue;
        var main = system.main;
        var custom = system.customData;
        // When a custom data channel holds a color, that channel is tinted and startColor is left
        // alone.
        var needsRuntimeTint = custom.enabled &&
          (custom.GetMode(ParticleSystemCustomData.Custom1) ==
            ParticleSystemCustomDataMode.Color ||
           custom.GetMode(ParticleSystemCustomData.Custom2) ==
            ParticleSystemCustomDataMode.Color);
        if (needsRuntimeTint) {
          foreach (var channel in new[] {
              ParticleSystemCustomData.Custom1, ParticleSystemCustomData.Custom2}) {
            if (custom.GetMode(channel) == ParticleSystemCustomDataMode.Color)
              custom.SetColor(channel, TintGradient(custom.GetColor(channel)));
          }
        } else {
          main.startColor = TintGradient(main.startColor);
        }
        var trails = system.trails;
        if (trails.enabled)
          trails.colorOverTrail = TintGradient(trails.colorOverTrail);

        // Already-emitted particles keep the color they were born with, so they are read back and,
        // when startColor was tinted, rewritten too. count is how many GetParticles actually
        // filled.
        var particles = new ParticleSystem.Particle[system.particleCount];
        var count = system.GetParticles(particles);
        if (!needsRuntimeTint) {
          for (var i = 0; i < count; i++)
            particles[i].startColor = Tint(particles[i].startColor);
        }
        system.SetParticles(particles, count);
      }
    }

    private static Texture2D MakeMask(Texture source) {
      // Global render state is saved here and restored in finally, even on failure.
      var previous = RenderTexture.active;
      var previousSrgb = GL.sRGBWrite;
      RenderTexture surface = null;
      Texture2D result = null;
      try {
        surface = RenderTexture.GetTemporary(source.width, source.height, 0,
          RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        // A linear target with sRGB writes off makes the blit copy raw values with no gamma
        // conversion.
        GL.sRGBWrite = false;
        Graphics.Blit(source, surface);
        RenderTexture.active = surface;

        result = new Texture2D(source.width, source.height,
          TextureFormat.RGBA32, true, true);
        // ReadPixels reads from RenderTexture.active, so the surface must be active first.
        result.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
        var pixels = result.GetPixels();
        for (var i = 0; i < pixels.Length; i++) {
          var color = pixels[i];
          // Uses the same max-channel brightness as Tint, so the mask times the tinted emission
          // color gives Hue at the texture's original strength.
          var intensity = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
          pixels[i] = new Color(intensity, intensity, intensity, color.a);
        }
        result.SetPixels(pixels);

        result.name = "AltStonePortal_EmissionMask";
        result.wrapMode = source.wrapMode;
        result.filterMode = source.filterMode;
        // Builds mipmaps, uploads them, and drops the CPU-side pixel copy, which leaves the
        // texture non-readable.
        result.Apply(true, true);
        return result;
      } catch {
        // Frees the partly built texture, then rethrows to Start's catch.
        if (result != null) Object.Destroy(result);
        throw;
      } finally {
        RenderTexture.active = previous;
        GL.sRGBWrite = previousSrgb;
        if (surface != null) RenderTexture.ReleaseTemporary(surface);
      }
    }

    private void OnDestroy() {
      // Objects created at runtime are not freed with the GameObject, so they are destroyed here.
      if (ownedMaterial != null) Destroy(ownedMaterial);
      if (ownedMask != null) Destroy(ownedMask);
    }
  }
}

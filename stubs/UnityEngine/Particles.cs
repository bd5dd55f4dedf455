// Stand-in for Unity's ParticleSystem and Gradient. The system keeps its settings in plain public fields; its modules
// are views that read and write those fields, as Unity's module structs write through to their system.
using System;

namespace UnityEngine
{
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCustomData { Custom1, Custom2 }
    public enum ParticleSystemCustomDataMode { Disabled, Vector, Color }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color color, float time) { this.color = color; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        private GradientColorKey[] colors = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] alphas = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
        public GradientMode mode;

        public GradientColorKey[] colorKeys { get { return (GradientColorKey[])colors.Clone(); } set { colors = (GradientColorKey[])value.Clone(); } }
        public GradientAlphaKey[] alphaKeys { get { return (GradientAlphaKey[])alphas.Clone(); } set { alphas = (GradientAlphaKey[])value.Clone(); } }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public sealed class ParticleSystem : Component
    {
        public MinMaxGradient startColor = new MinMaxGradient(Color.white);
        public bool colorOverLifetimeEnabled, colorBySpeedEnabled, trailsEnabled, customDataEnabled;
        public MinMaxGradient lifetimeColor, speedColor, trailColorOverLifetime, trailColorOverTrail, custom1Color, custom2Color;
        public ParticleSystemCustomDataMode custom1Mode, custom2Mode;
        /// <summary>The live particles.</summary>
        public Particle[] particles = new Particle[0];

        public MainModule main { get { return new MainModule(this); } }
        /// <summary>
        /// Setting enabled or color on the returned struct changes only that copy, unlike Unity,
        /// whose colour modules write through to their particle system.
        /// </summary>
        public ColorModule colorOverLifetime { get { return new ColorModule { enabled = colorOverLifetimeEnabled, color = lifetimeColor }; } }
        public ColorModule colorBySpeed { get { return new ColorModule { enabled = colorBySpeedEnabled, color = speedColor }; } }
        public CustomDataModule customData { get { return new CustomDataModule(this); } }
        public TrailModule trails { get { return new TrailModule(this); } }
        public int particleCount { get { return particles.Length; } }

        public int GetParticles(Particle[] into)
        {
            int count = Math.Min(into.Length, particles.Length);
            Array.Copy(particles, into, count);
            return count;
        }

        public void SetParticles(Particle[] from, int size)
        {
            particles = new Particle[size];
            Array.Copy(from, particles, size);
        }

        public struct Particle { public Color startColor; }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color color, colorMin, colorMax;
            public Gradient gradient, gradientMin, gradientMax;
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public MinMaxGradient startColor { get { return system.startColor; } set { system.startColor = value; } }
        }

        /// <summary>A read-only view of the colour-over-lifetime or colour-by-speed module.</summary>
        public struct ColorModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public struct CustomDataModule
        {
            private readonly ParticleSystem system;
            internal CustomDataModule(ParticleSystem system) { this.system = system; }
            public bool enabled { get { return system.customDataEnabled; } }
            public ParticleSystemCustomDataMode GetMode(ParticleSystemCustomData stream) { return stream == ParticleSystemCustomData.Custom1 ? system.custom1Mode : system.custom2Mode; }
            public MinMaxGradient GetColor(ParticleSystemCustomData stream) { return stream == ParticleSystemCustomData.Custom1 ? system.custom1Color : system.custom2Color; }
            public void SetColor(ParticleSystemCustomData stream, MinMaxGradient gradient)
            {
                if (stream == ParticleSystemCustomData.Custom1) system.custom1Color = gradient; else system.custom2Color = gradient;
            }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem system;
            internal TrailModule(ParticleSystem system) { this.system = system; }
            /// <summary>
            /// Enabled and colorOverLifetime have getters only, so the trail module cannot switch
            /// trails on or change their lifetime colour, while Unity's module can set both.
            /// </summary>
            public bool enabled { get { return system.trailsEnabled; } }
            public MinMaxGradient colorOverLifetime { get { return system.trailColorOverLifetime; } }
            public MinMaxGradient colorOverTrail { get { return system.trailColorOverTrail; } set { system.trailColorOverTrail = value; } }
        }
    }
}

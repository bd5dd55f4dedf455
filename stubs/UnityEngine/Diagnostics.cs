// Stand-in for Unity's Debug, Application and the player settings the plug-ins read. Log messages go to
// Application.logMessageReceived, as Unity's do; the loader hands them on to the BepInEx log.
using System;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        public static void Log(object message) { Application.Report(message, LogType.Log); }
        public static void LogError(object message) { Application.Report(message, LogType.Error); }
        public static void LogException(Exception exception) { Application.Report(exception, LogType.Exception); }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static string unityVersion = "2022.3 (stand-in)";

        internal static void Report(object message, LogType type)
        {
            logMessageReceived?.Invoke(message == null ? "Null" : message.ToString(), "", type);
        }
    }

    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace = ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        /// <summary>Null on a headless server; the world sets a real device type for a client with graphics.</summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType = Rendering.GraphicsDeviceType.Null;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// Stand-in for Unity's input: the key codes the plug-ins name.
namespace UnityEngine
{
    public enum KeyCode { None = 0, Tab = 9, Return = 13, Escape = 27, Space = 32, E = 101, F = 102, G = 103, H = 104, LeftAlt = 308 }
}

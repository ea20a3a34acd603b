// Stand-in for UnityEngine: the one colour the mod's menu uses.
namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public static Color white => new() { r = 1f, g = 1f, b = 1f, a = 1f };
    }
}

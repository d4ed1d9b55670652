/*
 * Stand-in of the host game (UnityEngine): the little math that the stand-in uses.
 */
namespace UnityEngine;

public static class Mathf
{
    public static float Sqrt(float f) => (float)System.Math.Sqrt(f);

    public static float Max(float a, float b) => System.Math.Max(a, b);
}

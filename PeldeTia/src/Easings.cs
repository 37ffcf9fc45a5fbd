using System;

namespace PeldeTia
{
    /// <summary>
    /// Easing curves: Interpolate maps linear progress p (0..1) onto the chosen curve.
    /// </summary>
    public static class Easings
    {
        public enum Functions
        {
            Linear,
            QuadraticEaseInOut
        }

        public static float Interpolate(float p, Functions function)
        {
            switch (function)
            {
                case Functions.QuadraticEaseInOut:
                    return p < 0.5f ? 2 * p * p : -2 * p * p + 4 * p - 1;
                default:
                    return p;
            }
        }
    }
}

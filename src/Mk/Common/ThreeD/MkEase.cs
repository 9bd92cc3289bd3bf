namespace Mk.Common.ThreeD
{
    public static class MkEase
    {
        public enum EaseStyle
        {
            Linear,
            QuadEaseInOut
        }

        /// <summary>
        /// Eases t, clamped to 0..1, by the style; 0 gives 0 and 1 gives 1.
        /// </summary>
        public static float Ease(float t, EaseStyle style)
        {
            t = t < 0 ? 0 : t > 1 ? 1 : t;
            switch (style) {
                case EaseStyle.QuadEaseInOut: return t < 0.5f ? 2 * t * t : 1 - 2 * (1 - t) * (1 - t);
                default: return t;
            }
        }
    }
}

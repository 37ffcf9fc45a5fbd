namespace EventsApp
{
    /// <summary>
    /// Process-wide mutable values that stay zero until assigned. Pixels equal DIP times Density,
    /// so 360 DIP at 3.0 gives 1080 pixels.
    /// </summary>
    public static class Measures
    {
        public static int BottomCutOutPixel { get; set; }

        public static int TopCutOutPixel { get; set; }

        public static double AppNavigatAppNavigationBarInset_Right { get; set; }

        public static double AppNavigatAppNavigationBarInset_Left { get; set; }

        /// <summary>
        /// length in device independent pixels (DIP).
        /// </summary>
        public static double DisplayHeight_Dpi;

        /// <summary>
        /// length in device independent pixels (DIP)
        /// </summary>
        public static double DisplayWidth_Dpi;

        /// <summary>
        /// The scale used to translate device-independent pixels (dips) to actual screen 
        /// </summary>
        public static float Density;

        /// <summary>
        /// real length in pixel
        /// </summary>
        public static int DisplayHeight_Pixel;

        /// <summary>
        /// real length in pixel
        /// </summary>
        public static int DisplayWidth_Pixel;

        public static double AppNavigationBarHeight;

        public static double AndroidNavigationButtonBarHeight;

        public static double StatusBarHeight;
    }
}

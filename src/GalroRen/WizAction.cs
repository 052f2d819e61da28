namespace GalroRen
{
    // One control request for a bulb; unset fields are left unchanged.
    internal sealed class WizAction
    {
        /// <summary>
        /// Toggle, DimDelta and HasRgb use false or 0 to mean "not requested". R, G and B count
        /// only when HasRgb is set.
        /// </summary>
        public bool Toggle;
        public bool? Power;
        public int? Dimming;
        public int DimDelta;
        public int? Temp;
        public bool HasRgb;
        public int R;
        public int G;
        public int B;
        public int? Scene;
    }
}

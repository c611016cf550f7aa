/*
 * Holds four section offsets in millimetres, each defaulting to 300. Clone gives an independent
 * copy. ToFeet returns a new instance in feet for geometry code, leaving the original in
 * millimetres.
 */
namespace CreateSections
{
    public class SectionOffsetSettings
    {
        /// <summary>
        /// The millimetre-to-foot factor, 1/304.8.
        /// </summary>
        private const double MmToFt = 0.0032808398950131233;

        /// <summary>По умолчанию один отступ для площадки и типа разреза: 300 мм.</summary>
        public const double DefaultOffsetMm = 300.0;

        public double Top { get; set; } = DefaultOffsetMm;

        public double Bottom { get; set; } = DefaultOffsetMm;

        public double Left { get; set; } = DefaultOffsetMm;

        public double Right { get; set; } = DefaultOffsetMm;

        public SectionOffsetSettings Clone() => new SectionOffsetSettings { Top = Top, Bottom = Bottom, Left = Left, Right = Right };

        /// <summary>
        /// For example, 300 mm becomes about 0.984 ft. The result is already in feet, so converting
        /// it again would shrink the offsets a second time.
        /// </summary>
        public SectionOffsetSettings ToFeet() => new SectionOffsetSettings
        {
            Top = Top * MmToFt,
            Bottom = Bottom * MmToFt,
            Left = Left * MmToFt,
            Right = Right * MmToFt
        };

        public static SectionOffsetSettings CreateDefault() => new SectionOffsetSettings();
    }
}

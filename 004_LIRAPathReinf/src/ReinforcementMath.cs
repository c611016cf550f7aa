/*
 * Converts bar diameter and spacing in millimetres into the background steel area in cm²/m.
 */
using System;

namespace LIRA_PathReinf
{
    public static class ReinforcementMath
    {
        // Базовый фон: Ø/h → см²/м
        public static double BackgroundThresholdCm2PerM(int diameterMm, int spacingMm)
        {
            // Example: Ø12 at 200 gives 113.1·10/200 ≈ 5.65 cm²/m. A spacing below 1 counts as 1.
            return Math.PI * diameterMm * diameterMm / 4.0 * 10.0 / Math.Max(1, spacingMm);
        }
    }
}

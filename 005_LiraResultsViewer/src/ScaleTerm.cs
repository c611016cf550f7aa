namespace LiraResultsViewer
{
    public class ScaleTerm
    {
        public int S { get; set; }
        public int D { get; set; }

        /// <summary>
        /// For example, S=200 and D=12 give "S200ø12".
        /// </summary>
        public override string ToString() => $"S{S}ø{D}";

        /// <summary>
        /// Площадь армирования, см²/м, при шаге S (мм) и диаметре D (мм).
        /// </summary>
        public double AreaCm2PerM => System.Math.PI * D * D / 4 * 1000 / S / 100;
    }
}

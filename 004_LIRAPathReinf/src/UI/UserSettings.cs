using System;

namespace LIRA_PathReinf.UI
{
    [Serializable]
    public class UserSettings
    {
        // Директивы сетей 
        public string FirstMesh { get; set; }   // "По X"/"По Y"
        public string ThirdMesh { get; set; }   // "По X"/"По Y"

        // Фон
        public int BackgroundDiameterMm { get; set; }
        public int BackgroundSpacingMm { get; set; }

        // Защитный слой
        public int CoverTopMm { get; set; }
        public int CoverBottomMm { get; set; }

        // Зоны
        public bool LowX { get; set; }
        public bool LowY { get; set; }
        public bool TopX { get; set; }
        public bool TopY { get; set; }

        // Списки (как в окне)
        public string AddDiametersCsv { get; set; }
        public string AnchorageCsv { get; set; }
        public string PreferredLengthsCsv { get; set; }
        /// <summary>
        /// The default of 50 covers files that lack this field; a stored zero is still read as
        /// unset by the window.
        /// </summary>
        public int ToleranceMm { get; set; } = 50; // По умолчанию 50 мм

        // Оси — транспортируем как строки (для сериализации)
        // Формат для оси: "X;Y;Z" с InvariantCulture (через '.' как разделитель)
        public string AxisX { get; set; }
        public string AxisY { get; set; }
    }
}

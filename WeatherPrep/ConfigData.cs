namespace WeatherPrep
{
    /// <summary>
    /// The settings read from WeatherPrepConfig.xml, with the output file paths in the config folder.
    /// </summary>
    public class ConfigData
    {
        public string LAIDatabasePath;
        public string WeatherDatabasePath;
        public string Model;
        public string Nation;
        public string State;
        public string County;
        public string Place;
        public double MaximumLAI;
        public double EvergreenPercent;
        public VEGTYPE VegType;
        public double TreeHeight;
        public double WindSensorHeight;
        public int StartYear;
        public int EndYear;
        public string WeatherDataPath;
        public string PrecipDataPath;
    }
}

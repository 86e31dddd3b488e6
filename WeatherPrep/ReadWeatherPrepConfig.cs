/*
 * Builds a ConfigData from WeatherPrepConfig.xml in the given folder, with the LAI and
 * meteorological CSV paths fixed to files in that same folder. The XML is scanned once, element by
 * element. Each recognised start element has its text parsed into one field, and unrecognised
 * elements are skipped. After reading, zero heights and an end year before the start year are
 * replaced, and the settings are echoed to the console before the object is returned.
 */
using System.IO;
using System.Xml;

namespace WeatherPrep
{
            /// <summary>
            /// Read WeatherPrepConfig.xml and load the data.
            /// </summary>
    public static class ReadWeatherPrepConfig
    {
        public static ConfigData Load(string configFolder)
        {
			string config_xml_Path = Path.Combine(configFolder, "WeatherPrepConfig.xml");

			// Only these two paths come from the folder rather than from the XML.
			ConfigData config = new ConfigData 
			{
				LAIDatabasePath = Path.Combine(configFolder, "LAI.csv"), 
				WeatherDatabasePath = Path.Combine(configFolder, "Meteo.csv")
			};

		    using (XmlReader reader = XmlReader.Create(config_xml_Path)) 
			{
			    while (reader.Read()) 
				{
				    // Elements are matched by name at any depth, so a repeated element overwrites
				    // the earlier value.
				    if (reader.IsStartElement()) 
					{
				        switch (reader.Name) 
						{
				            case "Model":
				                // ReadString takes the text content of the current element and
				                // moves the reader past it.
				                config.Model = reader.ReadString();
				                break;

				            case "Nation":
								config.Nation = reader.ReadString();
								break;             

				            case "State":
								config.State = reader.ReadString();
								break;            

				            case "County":
								config.County = reader.ReadString();
								break;

				            case "Place":
								config.Place = reader.ReadString();
								break;             

				            case "MaximumLAI":
								// double.Parse follows the current culture's number format; text
								// it cannot parse throws FormatException, which ends the load.
								config.MaximumLAI = double.Parse(reader.ReadString());
								break;         

				            case "EvergreenPercent":
								config.EvergreenPercent = double.Parse(reader.ReadString());
								break;
				                        
							case "VegetationType":
								string vegType = reader.ReadString();
								// Only the exact, case-sensitive strings Tree, Shrub and Grass are
								// accepted; anything else, including an empty element, throws.
								switch (vegType) 
								{
									case "Tree":
										config.VegType = VEGTYPE.TREE;
										break;
									case "Shrub":
										config.VegType = VEGTYPE.SHRUB;
										break;
									case "Grass":
										config.VegType = VEGTYPE.GRASS;
										break;
									default:
										throw new System.Exception("Invalid VegetationType: " + vegType);
								}
								break;

				            case "Height_Tree_m":
				                config.TreeHeight = double.Parse(reader.ReadString());
				                break;

				            case "Height_WindSensor_m":
				                config.WindSensorHeight = double.Parse(reader.ReadString());
				                break;

				            case "StartYear":
				                config.StartYear = int.Parse(reader.ReadString());
				                break;

				            case "EndYear":
				                config.EndYear = int.Parse(reader.ReadString());
				                break;

				            case "SurfaceWeatherDataFile":
				                config.WeatherDataPath = reader.ReadString();
				                break;

				            case "PrecipitationDataCsv":
				                config.PrecipDataPath = reader.ReadString();
				                break;

					   } // end switch
				    } // end if

			    } // end while
			} // end using

			// An absent element and an explicit 0 are both replaced, giving a 12 m tree and a 10 m
			// sensor. For example, StartYear 2010 with EndYear 2005 becomes a single-year run of
			// 2010.
			if (config.TreeHeight == 0.0) config.TreeHeight = 12.0;
			if (config.WindSensorHeight == 0.0) config.WindSensorHeight = 10.0;
			if (config.EndYear < config.StartYear) config.EndYear = config.StartYear;

			System.Console.WriteLine("Below are the input data from: " + config_xml_Path + "\n");
			System.Console.WriteLine("Model is: " + config.Model);
			System.Console.WriteLine("Nation is: " + config.Nation);
			System.Console.WriteLine("State is: " + config.State);
			System.Console.WriteLine("County is: " + config.County);
			System.Console.WriteLine("Place is: " + config.Place);
			System.Console.WriteLine("MaximumLAI is: " + config.MaximumLAI.ToString());
			System.Console.WriteLine("EvergreenPercent is: " + config.EvergreenPercent.ToString());
			System.Console.WriteLine("VegetationType is: " + config.VegType.ToString());
			System.Console.WriteLine("Height_Tree_m is: " + config.TreeHeight.ToString());
			System.Console.WriteLine("Height_WindSensor_m is: " + config.WindSensorHeight.ToString());
			System.Console.WriteLine("StartYear is: " + config.StartYear.ToString());
			System.Console.WriteLine("EndYear is: " + config.EndYear.ToString());
			System.Console.WriteLine("Weather station data provided: " + config.WeatherDataPath);
			// The precipitation file is optional and is echoed only when a path was given.
			if (!string.IsNullOrEmpty(config.PrecipDataPath))
			{
				System.Console.WriteLine("Precipitation data provided: " + config.PrecipDataPath);
			}

            return config;
        }
    }
}

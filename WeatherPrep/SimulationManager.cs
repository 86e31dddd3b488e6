using System;
using LocationSpecies.Domain;
using NHibernate;
using SqlWeb.Data;

namespace WeatherPrep
{
    class SimulationManager
    {
        /// <summary>
        /// The WeatherPrep program reads WeatherPrepConfig.xml from the folder given on the command line,
        /// looks up the configured place in the Location Database and creates the weather output files
        /// from the surface weather station data named in that configuration.
        /// </summary>
        static void Main(string[] args)
        {
            // Without a folder nothing else can be located, so the program stops here with exit
            // code 1.
            if (args.Length == 0) 
            {
                System.Console.WriteLine("Please enter a path to the input data XML file at the command line, as illustrated below:");
				System.Console.WriteLine("\nWeatherPrep.exe  C:\\iTree\\WeatherPrep\\input_output");
				System.Environment.Exit(1);
			}			

			//Retrieve commandline input at args[0] to determine the location of the configuration file and others.
			 string configFolder = args[0];

			//////////////////////////////////////////////////////////////////////////////////////
			//FIRST, read the information in "WeatherPrepConfig.xml" that was set by the user:
			//////////////////////////////////////////////////////////////////////////////////////

			System.Console.WriteLine("Reading WeatherPrepConfig.xml from: " + configFolder + "\n");

			// Throws if WeatherPrepConfig.xml is missing or a numeric or VegetationType value
			// fails to parse, before any database session is opened.
			ConfigData config = ReadWeatherPrepConfig.Load(configFolder);

			////////////////////////////////////////////////////////
			// SECOND, read information from various appropriate data 
			//         sources, as needed.
			///////////////////////////////////////////////////////
			using (ISession NHibernate_Session = SessionHelper.OpenSession())
			{
				// Returns null when no location matches the names and throws when they match more
				// than one.
				var location = LocationData.LookupLocation(NHibernate_Session, config.Place, config.County, config.State, config.Nation);
			   CreateOutput create_Output = new CreateOutput(config.MaximumLAI, config.EvergreenPercent, 
				    					                     config.LAIDatabasePath, config.StartYear, config.EndYear, 
				                                             config.VegType, config.WeatherDataPath, config.PrecipDataPath, 
				                                             config.WeatherDatabasePath, config.Model, config.WindSensorHeight, 
				                                             config.TreeHeight);

				// All database reads for the output must happen inside this call, because the
				// session is disposed when the using block ends.
				create_Output.CreateOutputFiles(NHibernate_Session, location);
			}
			// Reached only when nothing above threw.
			System.Console.WriteLine("\nProgram completed successfully.");
        }
    }
}

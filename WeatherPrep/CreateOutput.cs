/*
 * Turns one location's site values and a station's hourly ISD-Lite records into two CSV files.
 * CreateOutputFiles loads the site through LocationData and prints its values. It then runs
 * WriteLAI and WriteMeteo in that order, and neither uses the other's output. WriteLAI splits the
 * maximum LAI into an evergreen part and a seasonal part for each calendar day. WriteMeteo shifts
 * each station hour by the site's GMT offset, keeps the hours that land in the year range, and
 * prefers the optional precipitation CSV over the station's own value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LocationSpecies.Domain;
using NHibernate;

namespace WeatherPrep
{
    /// <summary>
    /// Writes LAI.csv, the daily leaf area index, and Meteo.csv, the hourly weather in local standard
    /// time, from the site values in the location database and the surface weather station data.
    /// </summary>
    public class CreateOutput
    {
        // ISD-Lite marks a missing value with -9999 and a trace of precipitation with -1.
        private const int Missing = -9999;
        private const int Trace = -1;

        private readonly double _maximumLAI;
        private readonly double _evergreenPercent;
        private readonly string _laiPath;
        /// <summary>
        /// Both bounds are inclusive: LAI rows run from 1 January of _startYear to 31 December of
        /// _endYear, and Meteo rows are kept by their local year.
        /// </summary>
        private readonly int _startYear;
        private readonly int _endYear;
        private readonly VEGTYPE _vegType;
        private readonly string _weatherDataPath;
        private readonly string _precipDataPath;
        private readonly string _weatherOutputPath;
        private readonly string _model;
        private readonly double _windSensorHeight;
        private readonly double _treeHeight;

        public CreateOutput(double maximumLAI, double evergreenPercent, string laiPath, int startYear, int endYear,
                            VEGTYPE vegType, string weatherDataPath, string precipDataPath, string weatherOutputPath,
                            string model, double windSensorHeight, double treeHeight)
        {
            _maximumLAI = maximumLAI;
            _evergreenPercent = evergreenPercent;
            _laiPath = laiPath;
            _startYear = startYear;
            _endYear = endYear;
            _vegType = vegType;
            _weatherDataPath = weatherDataPath;
            _precipDataPath = precipDataPath;
            _weatherOutputPath = weatherOutputPath;
            _model = model;
            _windSensorHeight = windSensorHeight;
            _treeHeight = treeHeight;
        }

        /// <summary>
        /// Reads the site from the database, then writes both files.
        /// </summary>
        public void CreateOutputFiles(ISession session, Location location)
        {
            // The site is loaded before either writer runs, since WriteLAI takes its leaf days and
            // WriteMeteo takes its GMT offset and monthly ozone and albedo.
            LocationData site = new LocationData(session);
            site.ReadLocationData(location);

            System.Console.WriteLine("\nBelow are the site data from the Location Database:\n");
            System.Console.WriteLine("Latitude is: " + site.Latitude.ToString());
            System.Console.WriteLine("Longitude is: " + site.Longitude.ToString());
            System.Console.WriteLine("Elevation is: " + site.Elevation.ToString());
            System.Console.WriteLine("GMTOffset is: " + site.GMTOffset.ToString());
            System.Console.WriteLine("LeafOn_MidPoint_JD is: " + site.LeafOn_MidPoint_JD.ToString());
            System.Console.WriteLine("LeafOff_MidPoint_JD is: " + site.LeafOff_MidPoint_JD.ToString());

            WriteLAI(site);
            System.Console.WriteLine("\nLAI file for vegetation type " + _vegType.ToString() + " written: " + _laiPath);
            WriteMeteo(site);
            System.Console.WriteLine("Weather file for model " + _model + " written: " + _weatherOutputPath);
        }

        /// <summary>
        /// One row a day: the evergreen part of the maximum LAI all year, the rest added in the leaf-on
        /// season, which wraps the year end when leaf-on comes after leaf-off.
        /// </summary>
        private void WriteLAI(LocationData site)
        {
            // Example: a maximum of 5 with 20 percent evergreen gives 1 all year plus 4 in season,
            // so leafy days read 5 and the others 1.
            double evergreenLAI = _maximumLAI * _evergreenPercent / 100;
            double deciduousLAI = _maximumLAI * (1 - _evergreenPercent / 100);
            int leafOn = site.LeafOn_MidPoint_JD;
            int leafOff = site.LeafOff_MidPoint_JD;

            using (StreamWriter writer = new StreamWriter(_laiPath, false))
            {
                writer.WriteLine("Date,LAI");
                // Every calendar day is walked, 29 February included, so 2020 alone gives 366 rows
                // after the header.
                for (DateTime day = new DateTime(_startYear, 1, 1); day.Year <= _endYear; day = day.AddDays(1))
                {
                    int doy = day.DayOfYear;
                    // When leafOn <= leafOff the season is the closed range between them;
                    // otherwise it wraps the year end. Example: leafOn 280 and leafOff 120 make
                    // days 300 and 50 leafy and day 200 bare.
                    bool leafy = leafOn <= leafOff ? doy >= leafOn && doy <= leafOff : doy >= leafOn || doy <= leafOff;
                    double lai = evergreenLAI + (leafy ? deciduousLAI : 0);
                    // Invariant formatting keeps hyphens and a dot decimal separator; a whole
                    // value such as 5.0 is written as 5.
                    writer.WriteLine(day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + "," + Format(lai));
                }
            }
        }

        /// <summary>
        /// One row per ISD-Lite record whose local standard time falls in the years asked for.
        /// </summary>
        private void WriteMeteo(LocationData site)
        {
            Dictionary<DateTime, double> precipitation = ReadPrecipitation();
            // Power-law scaling with exponent 1/7 from sensor height to tree height. Example: 12
            // over 10 gives 1.2^(1/7), about 1.0264, so 3.6 m/s becomes about 3.695. Equal heights
            // give a factor of 1.
            double windFactor = Math.Pow(_treeHeight / _windSensorHeight, 1.0 / 7);

            using (StreamWriter writer = new StreamWriter(_weatherOutputPath, false))
            {
                writer.WriteLine("Date,Hour,Temperature_C,DewPoint_C,WindSpeed_m_s,Precipitation_mm,Ozone,Albedo");
                foreach (string line in File.ReadLines(_weatherDataPath))
                {
                    if (string.IsNullOrWhiteSpace(line))
                        continue;
                    // Each line holds whitespace-separated integers: temperature, dew point and
                    // wind speed are in tenths at indexes 4, 5 and 8, and hourly precipitation is
                    // in tenths of a millimetre at index 10. A token that is not an integer makes
                    // int.Parse throw out of WriteMeteo.
                    int[] f = Array.ConvertAll(line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries),
                                               s => int.Parse(s, CultureInfo.InvariantCulture));

                    // Station hours are UTC, and adding the offset gives local standard time.
                    // Example: with offset -5, 2020-01-01 05:00 becomes midnight, while 04:00
                    // becomes 2019-12-31 23:00 and is dropped below.
                    DateTime local = new DateTime(f[0], f[1], f[2], f[3], 0, 0).AddHours(site.GMTOffset);
                    if (local.Year < _startYear || local.Year > _endYear)
                        continue;

                    double rain;
                    // The precipitation CSV wins whenever it has this local hour. Otherwise a
                    // missing or trace station value counts as 0, and any other value is tenths,
                    // so 3 becomes 0.3.
                    if (!precipitation.TryGetValue(local, out rain))
                        rain = (f[10] == Missing || f[10] == Trace) ? 0 : f[10] / 10.0;

                    // A missing temperature, dew point or wind speed leaves an empty field. Ozone
                    // and albedo are picked by local month, with index 0 for January.
                    writer.WriteLine(string.Join(",",
                        local.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        local.Hour.ToString(CultureInfo.InvariantCulture),
                        f[4] == Missing ? "" : Format(f[4] / 10.0),
                        f[5] == Missing ? "" : Format(f[5] / 10.0),
                        f[8] == Missing ? "" : Format(f[8] / 10.0 * windFactor),
                        Format(rain),
                        Format(site.ozone[local.Month - 1]),
                        Format(site.AlbedoVal[local.Month - 1])));
                }
            }
        }

        /// <summary>
        /// The precipitation CSV, when one is named: a header, then date, local hour and millimetres.
        /// </summary>
        private Dictionary<DateTime, double> ReadPrecipitation()
        {
            var precipitation = new Dictionary<DateTime, double>();
            // With no path the map is empty, so every hour falls back to the station value.
            if (string.IsNullOrEmpty(_precipDataPath))
                return precipitation;

            // Skip(1) drops the header. The date plus the hour forms the same local DateTime key
            // that WriteMeteo builds, and a repeated hour keeps its last value.
            foreach (string line in File.ReadLines(_precipDataPath).Skip(1))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;
                string[] fields = line.Split(',');
                DateTime hour = DateTime.ParseExact(fields[0], "yyyy-MM-dd", CultureInfo.InvariantCulture)
                    .AddHours(int.Parse(fields[1], CultureInfo.InvariantCulture));
                precipitation[hour] = double.Parse(fields[2], CultureInfo.InvariantCulture);
            }
            return precipitation;
        }

        private static string Format(double value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}

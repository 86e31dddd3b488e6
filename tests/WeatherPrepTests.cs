/*
 * Tests WeatherPrep in two ways: by running the built program under Mono and reading what it
 * writes into example, and by calling LocationData, ReadWeatherPrepConfig, SessionHelper and
 * CreateOutput directly. ExampleRun runs the example folder at most once and is shared by the two
 * tests that read its CSV files, so they do not both write them. Tests that change the
 * configuration edit a copy in their own temporary folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using LocationSpecies.Domain;
using NHibernate;
using WeatherPrep;
using Xunit;

namespace Tests
{
    /// <summary>
    /// WeatherPrep's jobs against the location database that stubs/start loads into the SqlWeb stand-in.
    /// </summary>
    public class WeatherPrepTests
    {
        /// <summary>
        /// The test binaries sit four folders below the repository root, and every example path is
        /// built from here.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// The run happens on first use only, and its exit code is checked there, so a failed run
        /// fails each test that reads its files.
        /// </summary>
        private static readonly Lazy<string> ExampleRun = new Lazy<string>(() => {
            var run = RunWeatherPrep("example");
            Assert.Equal(0, run.Item1);
            return run.Item2;
        });

        /// <summary>
        /// Runs the built WeatherPrep.exe under Mono from the repository root; gives its exit code and output.
        /// </summary>
        private static Tuple<int, string> RunWeatherPrep(params string[] args)
        {
            // Each argument is wrapped in double quotes so that a folder with spaces stays one
            // argument.
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeatherPrep.exe") +
                "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) {
                WorkingDirectory = Root, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process process = Process.Start(start)) {
                // Standard output is read to the end before standard error, and the two are joined
                // so a test can search either one.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return Tuple.Create(process.ExitCode, output);
            }
        }

        /// <summary>
        /// Only the copy gets the one text substitution; the example's own configuration is left
        /// unchanged.
        /// </summary>
        private static string ExampleConfig(string folder, string replace, string with)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "WeatherPrepConfig.xml"),
                File.ReadAllText(Path.Combine(Root, "example", "WeatherPrepConfig.xml")).Replace(replace, with));
            return folder;
        }

        private static string[] Row(string file, string start)
        {
            // Single needs exactly one matching line, so the prefix ends with the comma after the
            // hour to tell hour 1 from hour 12.
            return File.ReadLines(Path.Combine(Root, "example", file)).Single(l => l.StartsWith(start)).Split(',');
        }

        [Fact]
        public void WithoutFolderShowsUsageAndExits1()
        {
            var run = RunWeatherPrep();
            Assert.Equal(1, run.Item1);
            Assert.Contains("Please enter a path", run.Item2);
        }

        [Fact]
        public void RunOnExampleWritesBothFiles()
        {
            string output = ExampleRun.Value;
            Assert.Contains("GMTOffset is: -5", output);
            Assert.EndsWith("Program completed successfully.", output.Trim());

            string[] lai = File.ReadAllLines(Path.Combine(Root, "example", "LAI.csv"));
            Assert.Equal("Date,LAI", lai[0]);
            // The header plus the 366 days of leap year 2020.
            Assert.Equal(367, lai.Length);
            // 20% evergreen of 5 all year; the rest from day 130 (9 May 2020) to day 290 (16 October).
            Assert.Equal(new[] { "2020-05-08,1", "2020-05-09,5", "2020-10-16,5", "2020-10-17,1" },
                new[] { lai[129], lai[130], lai[290], lai[291] });

            string[] meteo = File.ReadAllLines(Path.Combine(Root, "example", "Meteo.csv"));
            Assert.Equal("Date,Hour,Temperature_C,DewPoint_C,WindSpeed_m_s,Precipitation_mm,Ozone,Albedo", meteo[0]);
            // The header plus the five station hours that fall in 2020 local time.
            Assert.Equal(6, meteo.Length);
        }

        [Fact]
        public void MeteoRowsFollowLocalTimeAndStationRules()
        {
            // Forces the example run before the CSV is read.
            Assert.NotNull(ExampleRun.Value);
            // 05 UTC on 1 January is midnight local; 04 UTC fell in 2019 and was left out, as was 2021.
            string[] first = Row("Meteo.csv", "2020-01-01,0,");
            Assert.Equal(new[] { "-3.3", "-7.8" }, first.Skip(2).Take(2));
            // 36 tenths is 3.6 m/s, scaled from sensor height 10 to tree height 12 and compared to
            // 10 decimal places.
            Assert.Equal(3.6 * Math.Pow(12 / 10.0, 1 / 7.0), double.Parse(first[4]), 10);
            Assert.Equal(new[] { "0.3", "0.0361", "0.31" }, first.Skip(5));
            Assert.Equal(new[] { "2020-12-31", "23", "-0.6" }, Row("Meteo.csv", "2020-12-31,23,").Take(3));

            // Missing temperature and wind are empty; the precipitation CSV replaces the station's value.
            Assert.Equal(new[] { "", "-8", "", "2.5" }, Row("Meteo.csv", "2020-01-01,1,").Skip(2).Take(4));
            // A trace is 0; July takes July's ozone and albedo.
            Assert.Equal("0", Row("Meteo.csv", "2020-01-01,2,")[5]);
            Assert.Equal(new[] { "4", "0.0465", "0.15" }, Row("Meteo.csv", "2020-07-01,12,").Skip(5));
        }

        [Fact]
        public void UnknownPlaceWarnsAndFails()
        {
            // The config names a place the database lacks, so the run exits nonzero before its
            // success message.
            string folder = ExampleConfig(Path.Combine(Path.GetTempPath(), "weatherprep-unknown"), "Syracuse", "Atlantis");
            var run = RunWeatherPrep(folder);
            Assert.NotEqual(0, run.Item1);
            Assert.Contains("ReadLocationData function cannot find that Place", run.Item2);
            Assert.DoesNotContain("Program completed successfully.", run.Item2);
        }

        [Fact]
        public void ReadConfigAppliesDefaultsAndRefusesUnknownVegetation()
        {
            string folder = Path.Combine(Path.GetTempPath(), "weatherprep-config");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "WeatherPrepConfig.xml"),
                "<WeatherPrepConfig><Place>Syracuse</Place><VegetationType>Shrub</VegetationType><StartYear>2019</StartYear></WeatherPrepConfig>");
            // A config with only Place, VegetationType and StartYear shows the defaults: heights
            // 12 and 10, EndYear equal to StartYear, and output paths inside the folder.
            ConfigData config = ReadWeatherPrepConfig.Load(folder);
            Assert.Equal(VEGTYPE.SHRUB, config.VegType);
            Assert.Equal(12.0, config.TreeHeight);
            Assert.Equal(10.0, config.WindSensorHeight);
            Assert.Equal(2019, config.EndYear);
            Assert.Equal(Path.Combine(folder, "Meteo.csv"), config.WeatherDatabasePath);

            // This overwrites the same folder with the example config and lower-cases its
            // vegetation type. "Shrub" was accepted above, but "tree" is refused with a plain
            // Exception.
            ExampleConfig(folder, "<VegetationType>Tree", "<VegetationType>tree");
            var error = Assert.Throws<Exception>(() => ReadWeatherPrepConfig.Load(folder));
            Assert.Equal("Invalid VegetationType: tree", error.Message);
        }

        [Fact]
        public void LocationDatabaseJobs()
        {
            // Sessions opened together on first use all wait for the one session factory.
            SessionHelper.GetInstance().Dispose();
            // The helper was disposed just before, so both parallel calls find no session factory
            // yet, and each must still get a usable session.
            var opening = new[] { Task.Run(() => SessionHelper.OpenSession()), Task.Run(() => SessionHelper.OpenSession()) };
            foreach (var open in opening)
                open.Result.Dispose();

            using (ISession session = SessionHelper.OpenSession()) {
                Assert.True(session.IsOpen);

                // LookupLocation leaves out the park named like the place, for that nation only.
                Location syracuse = LocationData.LookupLocation(session, "Syracuse", "Onondaga", "New York", "United States of America");
                Assert.Equal(LocationType.Place, syracuse.Type);
                Location park = LocationData.LookupLocation(session, "Grampians", "", "Victoria", "Australia");
                Assert.Equal(LocationType.Park, park.Type);
                // A name with no matching location gives null rather than throwing.
                Assert.Null(LocationData.LookupLocation(session, "Atlantis", "", "", "United States of America"));

                // The time zone is the county's and the ozone table the state's.
                var site = new LocationData(session);
                site.ReadLocationData(syracuse);
                Assert.Equal(new[] { 43.0481, -76.1474, 121 }, new[] { site.Latitude, site.Longitude, site.Elevation });
                Assert.Equal(new[] { 130, 290 }, new[] { site.LeafOn_MidPoint_JD, site.LeafOff_MidPoint_JD });
                Assert.Equal(-5, site.GMTOffset);
                Assert.Equal(0.0361, site.ozone[0]);
                // Index 0 is January and 11 is December, the same way CreateOutput indexes by
                // month.
                Assert.Equal(0.034, site.ozone[11]);
                Assert.Equal(0.27, site.AlbedoVal[11]);

                // Leaf days 0 and 0 become a season from day 0 to day 365.
                var liverpool = new LocationData(session);
                // Only the place and county are given, and the empty state and nation still find
                // it.
                liverpool.ReadLocationData(LocationData.LookupLocation(session, "Liverpool", "Onondaga", "", ""));
                Assert.Equal(new[] { 0, 365 }, new[] { liverpool.LeafOn_MidPoint_JD, liverpool.LeafOff_MidPoint_JD });
            }
        }

        [Fact]
        public void LeafOnSeasonWrapsTheYearEnd()
        {
            string folder = Path.Combine(Path.GetTempPath(), "weatherprep-wrap");
            Directory.CreateDirectory(folder);
            string lai = Path.Combine(folder, "LAI.csv");
            using (ISession session = SessionHelper.OpenSession()) {
                Location grampians = LocationData.LookupLocation(session, "Grampians", "", "Victoria", "Australia");
                // Maximum LAI 4 at 50 percent evergreen gives 2 all year and 4 in season. Equal
                // heights of 10 make the wind factor 1, and the empty precipitation path leaves
                // station values only.
                new CreateOutput(4, 50, lai, 2021, 2021, VEGTYPE.TREE, Path.Combine(Root, "example", "Syracuse_2020_ISD-Lite.txt"),
                    "", Path.Combine(folder, "Meteo.csv"), "Hydro", 10, 10).CreateOutputFiles(session, grampians);
            }
            // Leaf-on is day 280 and leaf-off day 120: leafy from 7 October to 30 April.
            string[] rows = File.ReadAllLines(lai);
            // 2021 is not a leap year, so row n is day n: 120 is 30 April and 280 is 7 October.
            Assert.Equal(new[] { "2021-01-01,4", "2021-04-30,4", "2021-05-01,2", "2021-10-06,2", "2021-10-07,4" },
                new[] { rows[1], rows[120], rows[121], rows[279], rows[280] });
        }
    }
}

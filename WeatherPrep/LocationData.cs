/*
 * Resolves a place given as place, county, state and nation names to a Location entity through
 * NHibernate, and copies the site values a weather run needs into public fields. LookupLocation is
 * static and runs first. An instance built on the same session then has ReadLocationData called,
 * which fills position, elevation and leaf dates and then runs the time zone, ozone and albedo
 * readers in that order, each in its own transaction. Time zone and ozone values missing on the
 * location are taken from the nearest ancestor reached through its relation rows.
 */
using System;
using System.Linq;
using LocationSpecies.Domain;
using NHibernate;
using NHibernate.Criterion;
using NHibernate.Linq;

namespace WeatherPrep
{
    public class LocationData
    {
        private readonly ISession _s;
        public double Latitude;
        public double Longitude;
        public int LeafOff_MidPoint_JD;
        public int LeafOn_MidPoint_JD;
        public double Elevation;
        public double GMTOffset; //GMTOffset

		/// <summary>
		/// Monthly ozone values, where index 0 holds the month whose enum value is 1; months absent
		/// from the source table stay at 0.
		/// </summary>
		public double[] ozone;

		//ID from the LocationDatabase of the AlbedoStation chosen  
		public int AlbedoStID;
		//Albedo type chosen by user.
		public int albedo;
		/// <summary>
		/// Monthly albedo of the location's albedo station, indexed the same way as ozone.
		/// </summary>
		public double[] AlbedoVal;
		public double CoeffA;
		public double CoeffC;
		public double CoeffPHI;
		public double TerrainFactor;

        public static Location LookupLocation(ISession NHibernate_Session, string place, string county, string state, string nation)
        {
            using (NHibernate_Session.BeginTransaction())
            {
                var names = new[]
                {
                    place, county, state, nation
                };
                var excludedTypes = new[] {LocationType.Park, LocationType.Reservation};
                var query = NHibernate_Session.QueryOver<Location>();
				// Parks and reservations are dropped from the candidates only when the nation
				// string is exactly "United States of America"; any other spelling keeps them.
				bool is_it_USA = nation == "United States of America";
                if (is_it_USA)
                    query = query.Where(loc => !loc.Type.IsIn(excludedTypes));
                // Each non-empty name narrows the query. The first is matched against the location
                // itself, and each later one is matched after joining through Relations to a
                // Parent from the entity the query currently points at, so the names are matched
                // step by step up the parent chain. An empty name adds no filter and no join.
                for (int i = 0; i < names.Length; i++)
                 if (!String.IsNullOrEmpty(names[i]))
                    query = ((i > 0) ? query.JoinQueryOver(l => l.Relations).JoinQueryOver(r => r.Parent) : query)
                        .Where(loc => loc.Name.IsLike(names[i]));
                // Projects the root Location rather than a joined parent and marks the query
                // cacheable; when nothing matches the result is null.
                return query.Select(Projections.RootEntity()).Cacheable().SingleOrDefault<Location>();
            }
        }

        public LocationData(ISession NHibernate_Session)
        {
            ozone = new double[12];
            AlbedoVal = new double[12];
            _s = NHibernate_Session;
        }

        public void ReadLocationData(Location location)
        {
            try
            {
                using (var transaction = _s.BeginTransaction())
                {
                    Latitude = location.Latitude;
                    Longitude = location.Longitude;
                    Elevation = location.Elevation;
                    LeafOff_MidPoint_JD = location.GrowthPeriod.LeafOffDays;
                    LeafOn_MidPoint_JD = location.GrowthPeriod.LeafOnDays;
                    
					// When neither leaf date is set, leaf-off becomes day 365, giving LeafOn 0 and
					// LeafOff 365.
					if (LeafOff_MidPoint_JD == 0 && LeafOn_MidPoint_JD == 0) 
					{
						LeafOff_MidPoint_JD = 365;
					}
					
					transaction.Commit();
                }
                // These readers open their own transactions, so they run only after the
                // transaction above has committed.
                ReadTimezoneData(location);			/////from database
                ReadOzoneData(location);			/////from database
                ReadAlbedoData(location);			/////from database
            }
            catch (Exception)
            {
				// Any exception from this method or from the three readers lands here. The message
				// names the place as the likely cause, and the exception is rethrown unchanged.
				System.Console.Write("\n");
				System.Console.Write("Warning: Apparent error in WeatherPrepConfig.xml. ReadLocationData function cannot find that Place.\n");
				System.Console.Write("Suggestion: If the place does not exist in the i-Tree Location Database, then create it with Add to Database.\n");
                throw; 
            }
    	}

        private void ReadTimezoneData(Location location)
        {
            UTCTimeZone timezone;
            using (var transaction = _s.BeginTransaction())
            {
                timezone = location.TimeZone;
                // Climbs one level per pass: the single relation with a non-null Code gives the
                // parent. The loop stops at the first level that has a time zone, or when no such
                // relation exists.
                while (!(location is null) && timezone is null)
                {
                    var activeRelations =_s.QueryOver<LocationRelation>().Where(r => r.Location == location && r.Code != null);
                    LocationRelation relation = activeRelations.Cacheable().SingleOrDefault();
                    location = !(relation is null) ? relation.Parent : null;
                    timezone = location?.TimeZone;
                }
                // Unlike ozone, a time zone missing at every level stops the run.
                if (timezone is null)
                    throw new Exception("No time zone is set for the location or its parents.");
                GMTOffset = timezone.Offset;
                transaction.Commit();
            }
        }

        private void ReadOzoneData(Location location)
        {
            System.Collections.Generic.IDictionary<Month, double> ozoneTable = null;
            using (var transaction = _s.BeginTransaction())
            {
                var currentStateLat = location.StateLat;
                while (!(location is null) && currentStateLat is null)
                {
                    var activeRelations =_s.QueryOver<LocationRelation>().Where(r => r.Location == location && r.Code != null);
                    LocationRelation relation = activeRelations.Cacheable().SingleOrDefault();
                    location = !(relation is null) ? relation.Parent : null;
                    currentStateLat = location?.StateLat;
                }
                // If no level has StateLat, an empty table is used and the ozone array keeps its
                // current values.
                ozoneTable = currentStateLat?.OzoneValues ?? new System.Collections.Generic.Dictionary<Month, double>();
                transaction.Commit();
            }
            foreach (var kvp in ozoneTable)
                ozone[(int)kvp.Key - 1] = kvp.Value;
        }

        private void ReadAlbedoData(Location location)
        {
            try
            {
                using (var transaction = _s.BeginTransaction())
                {
                    // A location without an AlbedoStation throws here, and ReadLocationData then
                    // reports it with its place warning.
                    AlbedoStID = location.AlbedoStation.Id;
                    CoeffA = location.AlbedoStation.CoefficientA;
                    CoeffC = location.AlbedoStation.CoefficientC;
                    CoeffPHI = location.AlbedoStation.CoefficientPhi;
                    foreach (var kvp in location.AlbedoStation.Albedo.Values)
                        AlbedoVal[(int)kvp.Key - 1] = kvp.Value;
                    transaction.Commit();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}

// Stand-in for the maker's LocationSpecies.Domain library, which is not served: only the members
// WeatherPrep uses, mapped by LocationSpecies.hbm.xml onto the tables of LocationSpecies.sql.
using System.Collections.Generic;

namespace LocationSpecies.Domain
{
    /// <summary>
    /// January is 1, so a month less one indexes a twelve-value array.
    /// </summary>
    public enum Month
    {
        January = 1, February, March, April, May, June, July, August, September, October, November, December
    }

    public enum LocationType
    {
        Nation, State, County, Place, Park, Reservation
    }

    /// <summary>
    /// A nation, state, county, place, park or reservation; Relations lead to its parents.
    /// </summary>
    public class Location
    {
        public virtual int Id { get; set; }
        public virtual string Name { get; set; }
        public virtual LocationType Type { get; set; }
        public virtual double Latitude { get; set; }
        public virtual double Longitude { get; set; }
        public virtual double Elevation { get; set; }
        public virtual GrowthPeriod GrowthPeriod { get; set; }
        public virtual UTCTimeZone TimeZone { get; set; }
        public virtual StateLat StateLat { get; set; }
        public virtual AlbedoStation AlbedoStation { get; set; }
        public virtual IEnumerable<LocationRelation> Relations { get; set; }
    }

    /// <summary>
    /// Days of the year at the middle of leaf-on and leaf-off.
    /// </summary>
    public class GrowthPeriod
    {
        public virtual int LeafOnDays { get; set; }
        public virtual int LeafOffDays { get; set; }
    }

    /// <summary>
    /// Links a location to a parent; the relation with a Code is the one to climb.
    /// </summary>
    public class LocationRelation
    {
        public virtual int Id { get; set; }
        public virtual Location Location { get; set; }
        public virtual Location Parent { get; set; }
        public virtual string Code { get; set; }
    }

    public class UTCTimeZone
    {
        public virtual int Id { get; set; }
        public virtual double Offset { get; set; }
    }

    /// <summary>
    /// Monthly ozone values of a state and latitude band.
    /// </summary>
    public class StateLat
    {
        public virtual int Id { get; set; }
        public virtual IDictionary<Month, double> OzoneValues { get; set; }
    }

    public class AlbedoStation
    {
        public virtual int Id { get; set; }
        public virtual double CoefficientA { get; set; }
        public virtual double CoefficientC { get; set; }
        public virtual double CoefficientPhi { get; set; }
        public virtual Albedo Albedo { get; set; }
    }

    /// <summary>
    /// Monthly albedo values of a station.
    /// </summary>
    public class Albedo
    {
        public virtual IDictionary<Month, double> Values { get; set; }
    }

    /// <summary>
    /// One row of _DatabaseRegistry; row 4 holds the database version.
    /// </summary>
    public class RegistryEntry
    {
        public virtual int Id { get; set; }
        public virtual string Value { get; set; }
    }
}

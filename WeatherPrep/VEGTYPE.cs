/*
 * Defines four vegetation categories, each pinned to an explicit integer code from 0 to 3.
 */
using NHibernate;
using LocationSpecies.Domain;
using System.Data.SqlClient;

namespace WeatherPrep
{
    public enum VEGTYPE
    {
        TREE = 0,
        SHRUB = 1,
        GRASS = 2,
        CORN = 3,
    }
}

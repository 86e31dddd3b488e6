/*
 * Builds one shared NHibernate session factory for the location and species library and hands out
 * sessions from it. The first call to GetInstance creates the factory. It loads a
 * binary-serialized Configuration cached under the user's application data folder. When that file
 * is missing, out of date or unreadable, it configures from an embedded XML resource and writes a
 * new cache file. Before the factory is built, the database's major version is checked against the
 * library's product version, and afterwards the factory's cache is evicted when the version read
 * through it differs from the one read straight from the database. Disposing the helper closes the
 * factory and clears the shared instance so that a later call builds a new one.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;

using NHibernate;
using NHibernate.Cfg;

using SqlWeb.Data;

namespace WeatherPrep
{
    public class SessionHelper : IDisposable
    {
        /// <summary>
        /// Null until the first GetInstance call, and null again after the instance held here is
        /// disposed.
        /// </summary>
        private static SessionHelper _instance;
        private static readonly object _instanceLock = new object();
        private ISessionFactory _sf;
        private bool _disposed;

        private SessionHelper()
        {
            _disposed = false;
            _sf = null;
        }

        /// <summary>
        /// The first check skips the lock once the helper exists, and the second check, inside the
        /// lock, stops a thread that waited from building a second factory. If building throws,
        /// _instance stays null and the next call tries again.
        /// </summary>
        public static SessionHelper GetInstance()
        {
            if (_instance == null)
            {
                // One thread builds the session factory while the others wait on the lock, and the
                // helper is stored only once its factory is built.
                lock (_instanceLock)
                {
                    if (_instance == null)
                    {
                        SessionHelper helper = new SessionHelper();
                        helper.CreateSessionFactory();
                        _instance = helper;
                    }
                }
            }
            return _instance;
        }

        public ISessionFactory SessionFactory
        {
            get { return _sf; }
        }

        /// <summary>
        /// Each call opens a new session, which the caller owns and must dispose.
        /// </summary>
        public static ISession OpenSession()
        {
            return GetInstance().SessionFactory.OpenSession();
        }

        private void CreateSessionFactory()
        {
            // Builds only when no factory exists or the existing one is closed; the constructor
            // leaves _sf null, so the first call always builds.
            if (_sf == null || _sf.IsClosed)
            {
                Assembly library = typeof(LocationSpecies.Domain.Location).Assembly;

                Configuration config = GetNHConfig(library);
                // Null here means the cache file is missing, its timestamp differs from the
                // library's, or it could not be read back as a Configuration.
                if (config == null)
                {
                    Assembly exe = Assembly.GetExecutingAssembly();
                    config = new Configuration().Configure(exe, "WeatherPrep.LocationSpecies.cfg.xml");
                    UpdateNHConfig(library, config);
                }
                // This needs to be called prior to building the session factory so as to ensure that the db version of the data matches the struct version of the library
                VerifyDatabaseVersion(config, library);
                // If the version check throws, execution never reaches this line and _sf stays
                // null.
                _sf = config.BuildSessionFactory();
                ValidateCache(config);
            }
        }

        /// <summary>
        /// The file name joins the library's assembly name, the NHibernate assembly's file version
        /// and ".cfg", so a different NHibernate version looks for a different file instead of
        /// reading one written by another version.
        /// </summary>
        private string GetConfigFile(Assembly lib)
        {
            System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(Configuration).Assembly.Location);
            string folder = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "i-Tree", "WeatherPrep");
            string file = lib.GetName().Name + "." + version.FileVersion + ".cfg";
            return Path.Combine(folder, file);
        }

        /// <summary>
        /// A cache file counts as valid only when its last write time equals the library file's,
        /// which UpdateNHConfig stamps on it; rebuilding the library changes the library's time and
        /// forces a fresh configuration.
        /// </summary>
        private bool ConfigValid(string cfgFile, Assembly lib)
        {
            if (!File.Exists(cfgFile))
                return false;
            FileInfo cfgInfo = new FileInfo(cfgFile);
            FileInfo libInfo = new FileInfo(lib.Location);
            return libInfo.LastWriteTime == cfgInfo.LastWriteTime;
        }

        private Configuration GetNHConfig(Assembly lib)
        {
            string cfgFile = GetConfigFile(lib);
            if (!ConfigValid(cfgFile, lib))
                return null;
            try
            {
                using (FileStream fs = new FileStream(cfgFile, FileMode.Open))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // Gives null if the file holds some other type, which the caller treats like a
                    // missing cache.
                    return formatter.Deserialize(fs) as Configuration;
                }
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        private void UpdateNHConfig(Assembly lib, Configuration config)
        {
            string cfgFile = GetConfigFile(lib);
            string folder = Path.GetDirectoryName(cfgFile);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            using (FileStream fs = new FileStream(cfgFile, FileMode.Create))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                formatter.Serialize(fs, config);
            }
            FileInfo libInfo = new FileInfo(lib.Location);
            // Runs after the stream is disposed, so no later write changes the timestamp that
            // ConfigValid compares.
            File.SetLastWriteTime(cfgFile, libInfo.LastWriteTime);
        }
        
        private void VerifyDatabaseVersion(Configuration config, Assembly assembly)
        {
            Version dbVer = GetDatabaseVersion(config);
            Version asbVer = GetAssemblyProductVersion(assembly);
            // Only the major part must match: database 3.2 with library 3.5 passes, database 4.0
            // with library 3.5 throws, and so does a database without a version.
            if (dbVer == null || dbVer.Major != asbVer.Major)
                throw new Exception("i-Tree Data version is incompatible with domain version.");
        }

        /// <summary>
        /// Opens its own connection from the configured connection string and reads registry row 4
        /// directly, bypassing NHibernate. No row or DBNull gives null, and a value the Version
        /// constructor cannot parse throws.
        /// </summary>
        private Version GetDatabaseVersion(Configuration config)
        {
            string connString = config.Properties["connection.connection_string"];

            using (System.Data.Common.DbConnection conn = new SqlWebConnection(connString))
            using (System.Data.Common.DbCommand cmd = new SqlWebCommand())
            {
                conn.Open();

                cmd.Connection = conn;
                cmd.CommandText = "SELECT r.Value FROM _DatabaseRegistry r WHERE RegistryId = 4";
                object obj = cmd.ExecuteScalar();
                return (obj == null || obj == DBNull.Value) ? null : new Version(Convert.ToString(obj));
            }
        }

        /// <summary>
        /// Throws if the product version string is not in a form the Version constructor accepts,
        /// such as one carrying a text suffix.
        /// </summary>
        private Version GetAssemblyProductVersion(Assembly assembly)
        {
            System.Diagnostics.FileVersionInfo version = System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location);
            return new Version(version.ProductVersion);
        }

        /// <summary>
        /// Compares registry entry 4 as read through the session factory, which may be answered
        /// from its cache, with the same row read straight from the database. Version's != compares
        /// values, so 3.1 against 3.1 matches, and two nulls match as well.
        /// </summary>
        private void ValidateCache(Configuration config)
        {
            Version cacheVersion = GetCacheVersion();
            Version databaseVersion = GetDatabaseVersion(config);

            if (databaseVersion != cacheVersion)
            {
                ClearCache();
                GetCacheVersion();
            }
        }

        /// <summary>
        /// Returns null when entry 4 is missing or its value is empty.
        /// </summary>
        private Version GetCacheVersion()
        {
            Version version = null;
            using (ISession session = _sf.OpenSession())
            using (ITransaction trans = session.BeginTransaction())
            {
                LocationSpecies.Domain.RegistryEntry entry = session.Get<LocationSpecies.Domain.RegistryEntry>(4);
                if (!string.IsNullOrEmpty(entry?.Value))
                {
                    version = new Version(entry.Value);
                }
                trans.Commit();
            }
            return version;
        }

        /// <summary>
        /// Evicts every entity and collection region the factory has metadata for, plus the query
        /// cache, so later reads go to the database.
        /// </summary>
        private void ClearCache()
        {
            foreach (string name in _sf.GetAllClassMetadata().Keys)
            {
                _sf.EvictEntity(name);
            }
            foreach (string name in _sf.GetAllCollectionMetadata().Keys)
            {
                _sf.EvictCollection(name);
            }
            _sf.EvictQueries();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// A second call returns at once because _disposed is already set.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (_disposed)
                return;
            if (disposing)
            {
                if (_sf != null && !_sf.IsClosed)
                {
                    _sf.Dispose();
                    _sf = null;
                }
            }
            // Clears the shared reference only if it still points at this helper, so disposing an
            // older helper never removes one built later.
            Interlocked.CompareExchange(ref _instance, null, this);
            _disposed = true;
        }
    }
}

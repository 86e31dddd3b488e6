using System;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Net;
using Newtonsoft.Json;
using SqlWeb.Data;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The SqlWeb.Data jobs, run against the SqlWeb stand-in that stubs/start runs on 127.0.0.1:8088.
    /// </summary>
    public class SqlWebDataTests
    {
        /// <summary>
        /// The database name is appended to this prefix, so Open("mysql") reaches a different
        /// database than the default.
        /// </summary>
        private const string Service = "Data Source=http://127.0.0.1:8088/;Database=";
        private const string Database = "sqlweb_tests";

        static SqlWebDataTests()
        {
            // Runs before any test in the class. It connects through mysql because sqlweb_tests
            // may not exist yet, and IF NOT EXISTS lets later runs reuse the database.
            Execute("mysql", "CREATE DATABASE IF NOT EXISTS " + Database);
        }

        private static SqlWebConnection Open(string database = Database)
        {
            var connection = new SqlWebConnection(Service + database);
            connection.Open();
            return connection;
        }

        private static int Execute(string database, string sql, params object[] values)
        {
            // The connection is disposed as soon as the statement returns, so Execute suits setup
            // statements and row counts, not readers.
            using (var connection = Open(database))
                return Command(connection, sql, values).ExecuteNonQuery();
        }

        private static DbCommand Command(DbConnection connection, string sql, params object[] values)
        {
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (object value in values) {
                // A DbParameter is added as it is, keeping its name. Any other value, null
                // included, becomes an unnamed parameter for the next ? placeholder, and the
                // collection names it p0, p1 and so on.
                DbParameter parameter = value as DbParameter ?? command.CreateParameter();
                if (!(value is DbParameter))
                    parameter.Value = value;
                command.Parameters.Add(parameter);
            }
            return command;
        }

        [Fact]
        public void ConnectsAndChangesDatabase()
        {
            var connection = new SqlWebConnection(Service + Database);
            Assert.Equal(ConnectionState.Closed, connection.State);
            connection.Open();
            Assert.Equal(ConnectionState.Open, connection.State);
            Assert.Equal(Database, Command(connection, "SELECT DATABASE()").ExecuteScalar());

            // ChangeDatabase affects the commands sent after it on the same open connection.
            connection.ChangeDatabase("mysql");
            Assert.Equal("mysql", Command(connection, "SELECT DATABASE()").ExecuteScalar());
            connection.Close();
            Assert.Equal(ConnectionState.Closed, connection.State);

            // Without a Database key the command is sent with no database.
            using (var bare = new SqlWebConnection("Data Source=http://127.0.0.1:8088/")) {
                bare.Open();
                // A row still comes back, holding NULL, so ExecuteScalar gives DBNull.Value rather
                // than null.
                Assert.Equal(DBNull.Value, Command(bare, "SELECT DATABASE()").ExecuteScalar());
            }
        }

        [Fact]
        public void ReadsTypedValues()
        {
            Execute(Database, "CREATE OR REPLACE TABLE reading (Id INT PRIMARY KEY, Big BIGINT, Ratio DOUBLE, " +
                "Amount DECIMAL(8,2), Label VARCHAR(20), Stamp DATETIME, Flag BIT(1), Data BLOB, Note TEXT)");
            // Row 7 fills every column type, while row 8 leaves all but the key NULL so that
            // IsDBNull can be checked.
            Execute(Database, "INSERT INTO reading VALUES (7, 9000000000, 2.5, 12.34, 'seven', '2021-03-04 05:06:07', 1, " +
                "x'0102030405', '42'), (8, NULL, NULL, NULL, NULL, NULL, NULL, NULL, NULL)");

            using (var connection = Open())
            using (DbDataReader reader = Command(connection, "SELECT * FROM reading ORDER BY Id").ExecuteReader()) {
                Assert.True(reader.HasRows);
                Assert.True(reader.Read());
                Assert.Equal(7, reader.GetInt32(0));
                Assert.Equal(9000000000L, reader.GetInt64(1));
                Assert.Equal(2.5, reader.GetDouble(2));
                Assert.Equal(12.34m, reader.GetDecimal(3));
                // GetOrdinal falls back to a case-insensitive match, so "label" finds the Label
                // column.
                Assert.Equal("seven", reader.GetString(reader.GetOrdinal("label")));
                Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7), reader.GetDateTime(5));
                Assert.True(reader.GetBoolean(6));
                Assert.Equal("Amount", reader.GetName(3));
                Assert.Equal("NEWDECIMAL", reader.GetDataTypeName(3));
                Assert.Equal(typeof(decimal), reader.GetFieldType(3));

                // GetBytes and GetChars in chunks; a chunk past the end reads nothing.
                var bytes = new byte[3];
                // A null buffer returns the full length, 5. Offset 0 then copies 1, 2, 3, and
                // offset 3 copies only 4 and 5 into the start, leaving the third byte at 3, hence
                // {4, 5, 3}. Offset 5 is the end and copies nothing.
                Assert.Equal(5, reader.GetBytes(7, 0, null, 0, 0));
                Assert.Equal(3, reader.GetBytes(7, 0, bytes, 0, 3));
                Assert.Equal(2, reader.GetBytes(7, 3, bytes, 0, 3));
                Assert.Equal(new byte[] { 4, 5, 3 }, bytes);
                Assert.Equal(0, reader.GetBytes(7, 5, bytes, 0, 3));
                var chars = new char[4];
                // Only three characters of "seven" remain after index 2, so 3 comes back although
                // four were asked for.
                Assert.Equal(3, reader.GetChars(4, 2, chars, 0, 4));
                Assert.Equal("ven", new string(chars, 0, 3));

                // A TEXT column arrives as bytes, which the typed getters read as UTF-8 text.
                Assert.Equal(42, reader.GetInt32(8));
                Assert.Equal("42", reader.GetString(8));

                var values = new object[20];
                // With an array larger than the row, GetValues returns the column count, 9.
                Assert.Equal(9, reader.GetValues(values));
                Assert.Equal(new object[] { 7, new DateTime(2021, 3, 4, 5, 6, 7) }, new[] { values[0], values[5] });

                Assert.True(reader.Read());
                Assert.True(reader.IsDBNull(1));
                Assert.False(reader.Read());
            }

            // DataTable.Load takes each column's field type, DATE and TIME included.
            var table = new DataTable();
            using (var connection = Open())
            using (DbDataReader reader = Command(connection, "SELECT Id, CAST(Stamp AS DATE) AS Day, CAST(Stamp AS TIME) AS Clock, Note " +
                "FROM reading WHERE Id = 7").ExecuteReader())
                table.Load(reader);
            // DATE and TIME columns load as strings, while the TEXT column loads as a byte array,
            // decoded here as UTF-8.
            Assert.Equal(new object[] { 7, "2021-03-04", "05:06:07", "42" },
                new[] { table.Rows[0][0], table.Rows[0][1], table.Rows[0][2], System.Text.Encoding.UTF8.GetString((byte[])table.Rows[0][3]) });
        }

        [Fact]
        public void GetOrdinalPrefersExactCase()
        {
            using (var connection = Open())
            using (DbDataReader reader = Command(connection, "SELECT 1 AS Id, 2 AS ID, 3 AS Name").ExecuteReader()) {
                // An exact-case match wins, so Id and ID find separate columns. NAME matches Name
                // only without case and finds 2, and an unknown name throws.
                Assert.Equal(0, reader.GetOrdinal("Id"));
                Assert.Equal(1, reader.GetOrdinal("ID"));
                Assert.Equal(2, reader.GetOrdinal("NAME"));
                Assert.Throws<IndexOutOfRangeException>(() => reader.GetOrdinal("Missing"));
            }
        }

        [Fact]
        public void ExecuteScalarReadsFirstValueOrNull()
        {
            using (var connection = Open()) {
                Assert.Equal(3, Command(connection, "SELECT 3, 4 UNION SELECT 5, 6").ExecuteScalar());
                // No rows at all gives null, unlike the DBNull of a row that holds NULL.
                Assert.Null(Command(connection, "SELECT 1 FROM DUAL WHERE 1 = 0").ExecuteScalar());
            }
        }

        [Fact]
        public void ExecuteNonQueryRunsStatementAndCountsReturnedRows()
        {
            Execute(Database, "CREATE OR REPLACE TABLE counted (Id INT)");
            // ExecuteNonQuery counts the rows a statement returns, not the rows it changes. The
            // INSERT returns none and gives 0, while the SELECT gives 3.
            Assert.Equal(0, Execute(Database, "INSERT INTO counted VALUES (1), (2), (3)"));
            Assert.Equal(3, Execute(Database, "SELECT * FROM counted"));
        }

        [Fact]
        public void ParametersReachDatabaseIntact()
        {
            Execute(Database, "CREATE OR REPLACE TABLE params (Text VARCHAR(100), Flag BIT(1), Stamp DATETIME(6), " +
                "Data BLOB, Ratio DOUBLE, Single FLOAT, Amount DECIMAL(12,4), Nothing INT)");
            // The text holds both kinds of quote, a backslash, a question mark that must not
            // become a placeholder, a newline, a comma and non-ASCII letters.
            string text = "it's \"quoted\" \\ back? new\nline, Åsa ñandú";
            // 1234560 ticks is 0.123456 s, which the DATETIME(6) column keeps to the microsecond.
            var stamp = new DateTime(2020, 1, 2, 3, 4, 5).AddTicks(1234560);
            var data = new byte[] { 0, 1, 0x7F, 0x80, 0xFF };
            // The eight values fill the eight ? placeholders in order; null becomes SQL NULL and
            // is read back through IsDBNull(7).
            Execute(Database, "INSERT INTO params VALUES (?, ?, ?, ?, ?, ?, ?, ?)",
                text, true, stamp, data, 0.1, 1.25f, 1234.5678m, null);

            using (var connection = Open())
            using (DbDataReader reader = Command(connection, "SELECT * FROM params WHERE Text = :text AND Flag = :flag",
                new SqlWebParameter(":text", text), new SqlWebParameter("@flag", true)).ExecuteReader()) {
                Assert.True(reader.Read());
                Assert.Equal(text, reader.GetString(0));
                Assert.True(reader.GetBoolean(1));
                Assert.Equal(stamp, reader.GetDateTime(2));
                Assert.Equal(data, (byte[])reader.GetValue(3));
                Assert.Equal(0.1, reader.GetDouble(4));
                Assert.Equal(1.25f, reader.GetFloat(5));
                Assert.Equal(1234.5678m, reader.GetDecimal(6));
                Assert.True(reader.IsDBNull(7));
            }

            // A negative number keeps its ASCII minus under a culture that writes another sign.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try {
                var minus = (CultureInfo)CultureInfo.InvariantCulture.Clone();
                // U+2212 replaces the hyphen-minus in the current culture, yet -5 still reaches
                // the server as a number and comes back as a long.
                minus.NumberFormat.NegativeSign = "\u2212";
                CultureInfo.CurrentCulture = minus;
                using (var connection = Open())
                    Assert.Equal(-5L, Command(connection, "SELECT ?", -5).ExecuteScalar());
            }
            finally {
                // The culture is restored in finally so a failed assertion does not leave the
                // altered culture for later work on this thread.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void NonFiniteParametersAreRefusedBeforeSending()
        {
            // The service URL answers nothing, so only a check made before sending gives SqlWebException.
            using (var connection = new SqlWebConnection("Data Source=http://127.0.0.1:1/;Database=x")) {
                connection.Open();
                // Non-finite double and float values are refused with SqlWebException; a request
                // sent to port 1 would raise WebException instead.
                Assert.Throws<SqlWebException>(() => Command(connection, "SELECT ?", double.NaN).ExecuteScalar());
                Assert.Throws<SqlWebException>(() => Command(connection, "SELECT ?", float.PositiveInfinity).ExecuteScalar());
            }
        }

        [Fact]
        public void TableDirectReadsWholeTableAndQuotesBackticks()
        {
            // A doubled backtick escapes the quote, so the table is literally named odd`name.
            Execute(Database, "CREATE OR REPLACE TABLE `odd``name` (Id INT)");
            Execute(Database, "INSERT INTO `odd``name` VALUES (1), (2)");
            using (var connection = Open()) {
                DbCommand command = Command(connection, "odd`name");
                // TableDirect treats CommandText as a bare table name, doubles the backtick inside
                // it and reads every row, so ExecuteNonQuery counts 2.
                command.CommandType = CommandType.TableDirect;
                Assert.Equal(2, command.ExecuteNonQuery());
            }
        }

        [Fact]
        public void DatabaseErrorsAndUnreachableServiceAreRaised()
        {
            using (var connection = Open()) {
                var error = Assert.Throws<SqlWebException>(() => Command(connection, "SELECT * FROM no_such_table").ExecuteReader());
                // The server's error number is carried through in ErrorCode.
                Assert.Equal(1146, error.ErrorCode);
            }
            using (var connection = new SqlWebConnection("Data Source=http://127.0.0.1:1/;Database=x")) {
                connection.Open();
                // Nothing answers on port 1, and that transport failure surfaces as WebException
                // rather than SqlWebException.
                Assert.Throws<WebException>(() => Command(connection, "SELECT 1").ExecuteScalar());
            }
        }

        [Fact]
        public void GetSchemaTableDescribesColumns()
        {
            Execute(Database, "CREATE OR REPLACE TABLE described (Id INT PRIMARY KEY, Code VARCHAR(10) UNIQUE, Note VARCHAR(30))");
            using (var connection = Open())
            using (DbDataReader reader = Command(connection, "SELECT * FROM described").ExecuteReader()) {
                // One schema row per column, in column order. The primary key is non-null and
                // marked as key and identity, the UNIQUE column as key and unique, and the plain
                // column allows null.
                DataTable schema = reader.GetSchemaTable();
                Assert.Equal(3, schema.Rows.Count);
                DataRow id = schema.Rows[0], code = schema.Rows[1], note = schema.Rows[2];
                Assert.Equal(new object[] { 0, 1, 2 }, new[] { id["ColumnOrdinal"], code["ColumnOrdinal"], note["ColumnOrdinal"] });
                Assert.Equal("Code", code["ColumnName"]);
                Assert.Equal(false, id["AllowDBNull"]);
                Assert.Equal(true, note["AllowDBNull"]);
                Assert.Equal(true, id["IsKey"]);
                Assert.Equal(true, id["IsIdentity"]);
                Assert.Equal(true, code["IsKey"]);
                Assert.Equal(true, code["IsUnique"]);
                Assert.Equal(false, note["IsKey"]);
            }
        }

        [Fact]
        public void BeginTransactionHoldsConnectionAndLevel()
        {
            using (var connection = Open()) {
                DbTransaction transaction = connection.BeginTransaction(IsolationLevel.Serializable);
                Assert.IsType<SqlWebTransaction>(transaction);
                Assert.Same(connection, transaction.Connection);
                Assert.Equal(IsolationLevel.Serializable, transaction.IsolationLevel);
                // Commit ends the transaction before the using block disposes the connection.
                transaction.Commit();
            }
        }

        [Fact]
        public void FactoryCreatesConnectionAndCommand()
        {
            DbProviderFactory factory = new SqlWebFactory();
            DbConnection connection = factory.CreateConnection();
            // The connection string is set after the factory creates the connection, and the
            // command is tied to it through Connection.
            connection.ConnectionString = Service + Database;
            connection.Open();
            DbCommand command = factory.CreateCommand();
            command.Connection = connection;
            command.CommandText = "SELECT 5";
            Assert.Equal(5, command.ExecuteScalar());
        }

        [Fact]
        public void MetaFlagsConvertToAndFromJson()
        {
            // An array of names and numbers combines by OR, with 2 giving primary_key here and the
            // unknown name dropped. A lone name or number also converts, a boolean throws, and
            // writing gives an array of names.
            Assert.Equal(SqlMetaFlags.not_null | SqlMetaFlags.primary_key,
                JsonConvert.DeserializeObject<SqlMetaFlags>("[\"not_null\", 2, \"no_such_flag\"]"));
            Assert.Equal(SqlMetaFlags.blob, JsonConvert.DeserializeObject<SqlMetaFlags>("\"blob\""));
            Assert.Equal(SqlMetaFlags.unique_key, JsonConvert.DeserializeObject<SqlMetaFlags>("4"));
            Assert.Throws<JsonReaderException>(() => JsonConvert.DeserializeObject<SqlMetaFlags>("true"));
            Assert.Equal("[\"not_null\",\"num\"]", JsonConvert.SerializeObject(SqlMetaFlags.not_null | SqlMetaFlags.num));
        }

        [Fact]
        public void ParameterCollectionKeepsItsNameIndex()
        {
            DbParameterCollection parameters = new SqlWebCommand().Parameters;
            parameters.Add(new SqlWebParameter());
            parameters.Add(new SqlWebParameter("@b", 2));
            parameters.Add(new SqlWebParameter());
            // Only unnamed parameters are counted for default names, so the third one added is p1,
            // not p2.
            Assert.Equal("p0", parameters[0].ParameterName);
            Assert.Equal("p1", parameters[2].ParameterName);

            // A prefix is ignored in lookup, and a name that differs only by prefix or case is refused.
            Assert.Equal(1, parameters.IndexOf(":b"));
            Assert.True(parameters.Contains("?B"));
            // "b" clashes with "@b" once the prefix is dropped, so Add throws.
            Assert.Throws<ArgumentException>(() => parameters.Add(new SqlWebParameter("b", 3)));

            // Inserting at 0 shifts every later position by one, and the index follows, moving b
            // to 2 and p1 to 3.
            parameters.Insert(0, new SqlWebParameter("a", 1));
            Assert.Equal(2, parameters.IndexOf("b"));
            Assert.Equal(3, parameters.IndexOf("p1"));

            // Removing p0 at position 1 moves b and p1 down by one.
            parameters.RemoveAt("p0");
            Assert.Equal(0, parameters.IndexOf("a"));
            Assert.Equal(1, parameters.IndexOf("b"));
            Assert.Equal(2, parameters.IndexOf("p1"));

            // Renaming through the parameter updates the collection's index: b disappears and c
            // takes position 1.
            parameters[1].ParameterName = "c";
            Assert.Equal(-1, parameters.IndexOf("b"));
            Assert.Equal(1, parameters.IndexOf("@c"));

            // After a replacement by index, the new parameter is renamed in place and the old one no longer touches the index.
            DbParameter replaced = parameters[0];
            parameters[0] = new SqlWebParameter("d", 4);
            parameters[0].ParameterName = "e";
            Assert.Equal(0, parameters.IndexOf("e"));
            // The replaced parameter was a, and renaming it leaves the index alone, so a new f can
            // still be added, at position 3.
            replaced.ParameterName = "f";
            parameters.Add(new SqlWebParameter("f", 6));
            Assert.Equal(3, parameters.IndexOf("f"));
        }
    }
}

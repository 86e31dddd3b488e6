/*
 * Exposes one in-memory result, made of column metadata plus rows of raw values, through the
 * DbDataReader interface. Read advances a row enumerator. Every value access goes through
 * getValue, which passes the raw cell and its column metadata to DataConverter.UnescapeValue. Each
 * typed getter returns that value directly when it already has the wanted type. Otherwise it
 * decodes byte arrays as UTF-8 text and converts with the invariant culture. Column names resolve
 * to ordinals through an exact-case dictionary, which is tried before a case-insensitive one.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Globalization;
using System.Collections;

namespace SqlWeb.Data
{
    public class SqlWebDataReader : DbDataReader
    {
        private SqlResult _result;
        private bool _closed;
        /// <summary>
        /// Walks result.data one row at a time, and its Current row is the one every getter reads.
        /// </summary>
        private IEnumerator<object[]> _rows;
        /// <summary>
        /// Both maps are filled once from result.meta. When names repeat, the later column
        /// overwrites the earlier entry, so lookups resolve to the last column with that name.
        /// </summary>
        private IDictionary<string, int> _cs_ordinals;
        private IDictionary<string, int> _ci_ordinals;

        internal SqlWebDataReader(SqlResult result)
        {
            _result = result;
            _closed = false;
            _cs_ordinals = new Dictionary<string, int>();
            // Names differing only in case share one entry here, so the last such column wins in
            // this map while the exact-case map still tells them apart.
            _ci_ordinals = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            int i = 0;
            foreach (var meta in result.meta)
            {
                _cs_ordinals[meta.name] = i;
                _ci_ordinals[meta.name] = i;
                ++i;
            }

            // The enumerator starts before the first row, so Read must be called before any value
            // is read.
            _rows = result.data.GetEnumerator();
        }

        public override void Close()
        {
            // Only sets the flag that IsClosed reports; rows stay readable afterwards.
            _closed = true;
        }

        public override int Depth { get { return 0; } }

        /// <summary>
        /// The metadata count also bounds every valid ordinal for the getters.
        /// </summary>
        public override int FieldCount { get { return _result.meta.Count; } }

        public override bool GetBoolean(int ordinal)
        {
            var value = this[ordinal];
            // The indexer has already unescaped the value, so a bool is returned as is.
            if (value is bool) {
                return (bool) value;
            }

            // Byte arrays are decoded as UTF-8 so that text such as "True" or "false" can be
            // parsed below.
            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    // A decoding failure is reported as InvalidCastException.
                    throw new InvalidCastException();
                }
            }

            // Strings and other values go through Convert with the invariant culture, so parsing
            // does not depend on the thread's locale.
            return Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }

        public override byte GetByte(int ordinal)
        {
            var value = this[ordinal];
            if (value is byte) {
                return (byte) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                // Raw bytes yield their first byte rather than parsed text, unlike the other
                // numeric getters.
                return data[0];
            }

            return Convert.ToByte(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Copies from the cell's bytes, with strings encoded as UTF-8 first. A null buffer asks
        /// for the total length, and out-of-range offsets copy nothing and return 0.
        /// </summary>
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length)
        {
            var value = this[ordinal];
            byte[] data = null;

            if (value is byte[]) {
                data = (byte[]) value;
            }
            else if (value is string) {
                data = System.Text.Encoding.UTF8.GetBytes((string) value);
            }

            if (data != null) {
                if (buffer == null) {
                    return data.Length;
                }

                if (bufferOffset >= buffer.Length || bufferOffset < 0) {
                    return 0;
                }

                if (dataOffset >= data.Length || dataOffset < 0) {
                    return 0;
                }

                // Copies no more than what remains after dataOffset: with 10 bytes, dataOffset 4
                // and length 8, count is min(8, 6) = 6.
                long count = Math.Min(length, data.Length - dataOffset);
                Array.Copy(data, dataOffset, buffer, bufferOffset, count);

                return count;
            }

            // Cells that are neither bytes nor strings, including null, cannot be read this way.
            throw new InvalidCastException();
        }

        public override char GetChar(int ordinal)
        {
            var value = this[ordinal];

            string value_str = value as string;

            if (value_str != null) {
                // Only the first character of the text is returned.
                return value_str[0];
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    return System.Text.Encoding.UTF8.GetString(data)[0];
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            return Convert.ToChar(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Works like GetBytes but on characters: text is used as is and bytes are decoded as
        /// UTF-8, so offsets and counts are in chars, not bytes.
        /// </summary>
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length)
        {
            var value = this[ordinal];
            char[] data = null;

            string value_str = value as string;

            if (value_str != null) {
                data = value_str.ToCharArray();
            }
            else if (value is byte[]) {
                byte[] src_data = (byte[]) value;

                try {
                    data = System.Text.Encoding.UTF8.GetString(src_data).ToCharArray();
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            if (data != null) {
                if (buffer == null) {
                    return data.Length;
                }

                if (bufferOffset >= buffer.Length || bufferOffset < 0) {
                    return 0;
                }

                if (dataOffset >= data.Length || dataOffset < 0) {
                    return 0;
                }

                long count = Math.Min(length, data.Length - dataOffset);
                Array.Copy(data, dataOffset, buffer, bufferOffset, count);

                return count;
            }

            throw new InvalidCastException();
        }

        public override string GetDataTypeName(int ordinal)
        {
            // Returns the server's native type name unchanged, such as LONG or VAR_STRING.
            return _result.meta[ordinal].native_type;
        }

        public override DateTime GetDateTime(int ordinal)
        {
            var value = this[ordinal];
            if (value is DateTime) {
                return (DateTime) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        public override decimal GetDecimal(int ordinal)
        {
            var value = this[ordinal];
            if (value is decimal) {
                return (decimal) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            // With the invariant culture the decimal separator is '.', so the text "1.5" gives 1.5
            // whatever the thread culture.
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        public override double GetDouble(int ordinal)
        {
            var value = this[ordinal];
            if (value is double) {
                return (double) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        public override IEnumerator GetEnumerator()
        {
            return new DbEnumerator(this);
        }

        /// <summary>
        /// Maps the native type name from column metadata to a CLR type. Integer types switch to
        /// their unsigned form when the unsigned flag is set, so LONG with unsigned gives uint.
        /// </summary>
        public override Type GetFieldType(int ordinal) {
            var meta = _result.meta[ordinal];

            switch (meta.native_type) {
                case "BIT":
                    return typeof(bool);
                case "SHORT":
                    if (meta.flags.HasFlag(SqlMetaFlags.unsigned)) {
                        return typeof(ushort);
                    }
                    return typeof(short);
                case "LONG":
                    if (meta.flags.HasFlag(SqlMetaFlags.unsigned)) {
                        return typeof(uint);
                    }
                    return typeof(int);
                case "LONGLONG":
                    if (meta.flags.HasFlag(SqlMetaFlags.unsigned)) {
                        return typeof(ulong);
                    }
                    return typeof(long);
                case "FLOAT":
                    return typeof(float);
                case "DOUBLE":
                    return typeof(double);
                case "BLOB":
                    return typeof(byte[]);
                case "STRING":
                case "VAR_STRING":
                default:
                    // Text columns flagged binary are reported as byte[], matching how such values
                    // come back as raw bytes. Every other native type, such as DATE or TIME, is read
                    // the same way as text, as DataConverter.UnescapeValue does.
                    if (meta.flags.HasFlag(SqlMetaFlags.binary)) {
                        return typeof(byte[]);
                    }
                    return typeof(string);
                // Placing default above these cases does not change matching, so DATETIME still
                // maps to DateTime.
                case "DATETIME":
                    return typeof(DateTime);
                case "NEWDECIMAL":
                case "NUMERIC":
                case "DECIMAL":
                    return typeof(decimal);
            }
        }

        public override float GetFloat(int ordinal)
        {
            var value = this[ordinal];
            if (value is float) {
                return (float) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            return Convert.ToSingle(value, CultureInfo.InvariantCulture);
        }

        public override Guid GetGuid(int ordinal)
        {
            var value = this[ordinal];

            string value_str = value as string;

            if (value_str != null) {
                try {
                    // Text must be in a format Guid.Parse accepts, and parse errors become
                    // InvalidCastException.
                    return Guid.Parse(value_str);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            byte[] data = value as byte[];

            if (data != null) {
                // Only a 16-byte array forms a Guid; any other length falls through to the throw
                // below.
                if (data.Length == 16) {
                    return new Guid(data);
                }
            }

            throw new InvalidCastException();
        }

        public override short GetInt16(int ordinal)
        {
            var value = this[ordinal];
            if (value is short) {
                return (short) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            // Text outside the short range, such as "40000", makes Convert throw
            // OverflowException.
            return Convert.ToInt16(value, CultureInfo.InvariantCulture);
        }

        public override int GetInt32(int ordinal)
        {
            var value = this[ordinal];
            if (value is int) {
                return (int) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                try {
                    value = System.Text.Encoding.UTF8.GetString(data);
                }
                catch {
                    throw new InvalidCastException();
                }
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public override long GetInt64(int ordinal)
        {
            var value = this[ordinal];
            if (value is long) {
                return (long) value;
            }

            byte[] data = value as byte[];

            if (data != null) {
                value = System.Text.Encoding.UTF8.GetString(data);
            }

            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public override string GetName(int ordinal)
        {
            return _result.meta[ordinal].name;
        }

        public override int GetOrdinal(string name)
        {
            if (name == null) {
                throw new ArgumentNullException("name");
            }

            int rv;

            // An exact-case match is tried first so that columns whose names differ only in case
            // resolve to the right one; the case-insensitive map is the fallback.
            if (_cs_ordinals.TryGetValue(name, out rv)) {
                return rv;
            }

            if (_ci_ordinals.TryGetValue(name, out rv)) {
                return rv;
            }

            // Unknown names throw rather than returning -1.
            throw new IndexOutOfRangeException();
        }

        public override DataTable GetSchemaTable()
        {
            // Builds one row per column in metadata order, so ColumnOrdinal matches the ordinals
            // the getters use.
            DataTable table = new DataTable();
            table.Columns.AddRange(new DataColumn[] {
                new DataColumn("AllowDBNull", typeof(bool)),
                new DataColumn("ColumnName", typeof(string)),
                new DataColumn("ColumnOrdinal", typeof(int)),
                new DataColumn("ColumnSize", typeof(int)),
                new DataColumn("DataTypeName", typeof(string)),
                new DataColumn("IsIdentity", typeof(bool)),
                new DataColumn("IsUnique", typeof(bool)),
                new DataColumn("IsKey", typeof(bool)),
                new DataColumn("Precision", typeof(int)),
            });
            int i = 0;
            foreach (SqlMeta meta in _result.meta) {
                DataRow row = table.NewRow();
                // The flag tests below are read from the column metadata flags.
                row["AllowDBNull"] = !meta.flags.HasFlag(SqlMetaFlags.not_null);
                row["ColumnName"] = meta.name;
                row["ColumnOrdinal"] = i++;
                row["ColumnSize"] = meta.len;
                row["DataTypeName"] = meta.native_type;
                row["IsIdentity"] = meta.flags.HasFlag(SqlMetaFlags.primary_key);
                row["IsUnique"] = meta.flags.HasFlag(SqlMetaFlags.unique_key);
                // Any one of the three key bits makes the column a key.
                row["IsKey"] = (meta.flags & (SqlMetaFlags.primary_key | SqlMetaFlags.unique_key | SqlMetaFlags.multiple_key)) != 0;
                row["Precision"] = meta.precision;
                table.Rows.Add(row);
            }
            return table;
        }

        public override string GetString(int ordinal)
        {
            object value = this[ordinal];

            string value_str = value as string;

            if (value_str != null) {
                return value_str;
            }

            byte[] data = value as byte[];

            if (data != null) {
                // Bytes are decoded as UTF-8, while other non-string values such as numbers are
                // formatted with the invariant culture below.
                return System.Text.Encoding.UTF8.GetString(data);
            }

            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public override object GetValue(int ordinal)
        {
            return this[ordinal];
        }

        /// <summary>
        /// Copies row values unescaped the same way as GetValue. Returns the number of values
        /// copied, limited by the shorter of array and column count.
        /// </summary>
        public override int GetValues(object[] values)
        {
            int loops = Math.Min(values.Length, _result.meta.Count);

            for (int i = 0; i < loops; i++) {
                values[i] = getValue(i);
            }

            return loops;
        }

        /// <summary>
        /// Depends only on the row count, not on the reader's position, so it stays true after the
        /// last row has been read.
        /// </summary>
        public override bool HasRows { get { return _result.data.Count != 0; } }

        public override bool IsClosed { get { return _closed; } }

        public override bool IsDBNull(int ordinal)
        {
            // Tests the raw cell before any unescaping, so only a null stored in the row counts as
            // DBNull.
            return CurrentRow[ordinal] == null;
        }

        public override bool NextResult()
        {
            // Each reader carries a single result, so there is no next one to move to.
            return false;
        }

        public override bool Read()
        {
            // Each true return makes the next row current, and false means the rows are exhausted.
            return _rows.MoveNext();
        }

        /// <summary>
        /// Reports the number of rows in the result.
        /// </summary>
        public override int RecordsAffected { get { return _result.data.Count; } }

        public override object this[string name] {
            get {
                // Name lookups follow GetOrdinal, so an unknown name throws.
                return getValue(GetOrdinal(name));
            }
        }

        public override object this[int ordinal] {
            get {
                return getValue(ordinal);
            }
        }

        /// <summary>
        /// All value getters and IsDBNull read cells from this row.
        /// </summary>
        private object[] CurrentRow {
            get {
                return _rows.Current;
            }
        }

        private object getValue(int ordinal)
        {
            var meta = _result.meta[ordinal];

            // Every typed getter and GetValues route through here, so the converter's result is
            // what they cast or parse.
            return DataConverter.UnescapeValue(CurrentRow[ordinal], meta);
        }
    }
}

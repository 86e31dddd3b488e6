/*
 * Defines the parameter type codes, the column flag bits, and the small records that carry column
 * metadata and error status for a result. SqlMeta values drive the data reader's type mapping,
 * column names and schema rows.
 */
namespace SqlWeb.Data 
{
    using System;
    using Newtonsoft.Json;

    /// <summary>
    /// Values 1 to 7 overlap as bits, so each is a separate code rather than a combinable flag. The
    /// three high bits sit above all of them and can be ORed onto one code.
    /// </summary>
    [Flags]
    public enum PDOParam : uint {
        NULL         = 1,
        INT          = 2,
        STR          = 3,
        LOB          = 4,
        STMT         = 5,
        BOOL         = 6,
        ZVAL         = 7,
        INPUT_OUTPUT = 0x80000000,
        STR_NATL     = 0x40000000,
        STR_CHR      = 0x20000000,
    }

    [Flags, JsonConverter(typeof(FlagConverter<SqlMetaFlags>))]
    public enum SqlMetaFlags {
        not_null      = 1 <<  0,
        primary_key   = 1 <<  1,
        unique_key    = 1 <<  2,
        multiple_key  = 1 <<  3,
        blob          = 1 <<  4,
        unsigned      = 1 <<  5,
        zerofill      = 1 <<  6,
        binary        = 1 <<  7,
        @enum         = 1 <<  8,
        auto_increment= 1 <<  9,
        timestamp     = 1 << 10,
        set           = 1 << 11,
        no_default_value = 1 << 12,
        on_update_now = 1 << 13,
        num           = 1 << 15,
    }

    /// <summary>
    /// Describes one result column. The reader uses its fields as the native type name, flag bits,
    /// name, length and precision.
    /// </summary>
    internal struct SqlMeta {
        public string native_type;
        public PDOParam pdo_type;
        public SqlMetaFlags flags;
        public string table;
        public string name;
        public int len;
        public int precision;
    }

    internal struct SqlStatus {
        public int errno;
        public string error;
    }
}

/*
 * Holds one command parameter's name, value and ADO.NET settings as plain properties. The name is
 * the only property with logic: while the parameter belongs to a collection, renaming it first
 * asks that collection to move its name index.
 */
using System.Data;
using System.Data.Common;

namespace SqlWeb.Data
{
    public class SqlWebParameter : DbParameter
    {
        private string _name;

        public SqlWebParameter()
        {
        }

        public SqlWebParameter(string parameterName, object value)
        {
            this.ParameterName = parameterName;
            this.Value = value;
        }

        public SqlWebParameter(string parameterName, object value, int size)
            : this(parameterName, value)
        {
            Size = size;
        }

        /// <summary>
        /// Set by the owning collection when the parameter is added, and cleared when it is removed
        /// or replaced.
        /// </summary>
        internal SqlWebParameterCollection Collection {
            get;
            set;
        }

        public override DbType DbType { get; set; }

        public override ParameterDirection Direction { get; set; }

        public override bool IsNullable { get; set; }

        public override string ParameterName {
            get {
                return _name;
            }

            set {
                if (value != _name) {
                    if (Collection != null) {
                        // The collection is told before _name changes, so if it rejects the new
                        // name by throwing, the parameter keeps its old one.
                        Collection.ParameterNameChanged(this, _name, value);
                    }
                    _name = value;
                }
            }
        }

        public override void ResetDbType()
        {
            DbType = DbType.AnsiString;
        }

        public override int Size { get; set; }

        public override string SourceColumn { get; set; }

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; }

        public override object Value { get; set; }
    }
}

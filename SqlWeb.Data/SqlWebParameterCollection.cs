/*
 * Keeps a command's parameters in list order, alongside a case-insensitive map from each
 * parameter's name to its list position. Names are stored with one leading '@', ':' or '?'
 * removed, so "@id", ":ID" and "id" all refer to one entry. Each add, insert, removal and
 * replacement updates both structures together, shifting stored positions when list order moves.
 * It also sets or clears each parameter's back-reference, so renames made through the parameter
 * reach ParameterNameChanged. Parameters added without a name receive a generated one.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Collections;
using System.Data.SqlTypes;

namespace SqlWeb.Data
{
    internal class SqlWebParameterCollection : DbParameterCollection
    {
        private List<SqlWebParameter> _items;
        /// <summary>
        /// Position of each parameter, keyed by trimmed name, which must agree with _items after
        /// every change.
        /// </summary>
        private Dictionary<string, int> _ciIndexHash;

        public SqlWebParameterCollection()
        {
            _items = new List<SqlWebParameter>();
            _ciIndexHash = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
        }

        public override int Add(object value)
        {
            // Appends at the end and returns the new position; a value that is not a
            // SqlWebParameter throws.
            return AddInternal(value as SqlWebParameter, -1);
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values) {
                // Items are added one at a time, so a bad or duplicate item throws after the
                // earlier ones are already in.
                AddInternal(value as SqlWebParameter, -1);
            }
        }

        public override void Clear()
        {
            // Parameters are detached first so that later renames no longer call into this
            // collection.
            foreach (SqlWebParameter p in _items) {
                p.Collection = null;
            }
            _items.Clear();
            _ciIndexHash.Clear();
        }

        public override bool Contains(string value)
        {
            return IndexOf(TrimmedParameterName(value)) >= 0;
        }

        public override bool Contains(object value)
        {
            SqlWebParameter test = value as SqlWebParameter;
            if (test == null) { 
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }
            return _items.Contains(test);
        }

        public override void CopyTo(Array array, int index)
        {
            _items.ToArray().CopyTo(array, index);
        }

        public override int Count {
            get {
                return _items.Count;
            }
        }

        public override IEnumerator GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            int i = IndexOf(parameterName);
            if (i < 0) {
                throw new ArgumentException("Parameter not found in collection.", "parameterName");
            }

            return _items[i];
        }

        protected override DbParameter GetParameter(int index)
        {
            return _items[index];
        }

        public override int IndexOf(string parameterName)
        {
            string paramName = TrimmedParameterName(parameterName);

            int value;
            // Lookup uses the trimmed name, so prefix and case do not matter. A null name reaches
            // the dictionary, which throws ArgumentNullException.
            if (_ciIndexHash.TryGetValue(paramName, out value)) {
                return value;
            }

            return -1;
        }

        public override int IndexOf(object value)
        {
            SqlWebParameter test = value as SqlWebParameter;
            if (test == null) {
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }

            return _items.IndexOf(test);
        }

        public override void Insert(int index, object value)
        {
            SqlWebParameter test = value as SqlWebParameter;
            if (test == null) {
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }

            AddInternal(test, index);
        }

        public override bool IsFixedSize
        {
            get { return ((IList) _items).IsFixedSize; }
        }

        public override bool IsReadOnly
        {
            get { return ((IList) _items).IsReadOnly; }
        }

        public override bool IsSynchronized
        {
            get { return ((ICollection) _items).IsSynchronized; }
        }

        public override void Remove(object value)
        {
            SqlWebParameter test = value as SqlWebParameter;
            if (test == null) {
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }

            int index = this.IndexOf(test);
            // A parameter that is not in the collection leaves it unchanged.
            if (index < 0) {
                return;
            }
            // With a, b and c at positions 0, 1 and 2, removing b drops its name and then shifts
            // c's entry from 2 to 1.
            _items.Remove(test);
            test.Collection = null;

            string paramName = TrimmedParameterName(test.ParameterName);
            _ciIndexHash.Remove(paramName);
            UpdateHashes(index, false);
        }

        public override void RemoveAt(string parameterName)
        {
            // The name is looked up first, so an unknown name throws before anything is removed.
            this.Remove(this[parameterName]);
        }

        public override void RemoveAt(int index)
        {
            this.Remove(_items[index]);
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            int i = IndexOf(parameterName);
            if (i < 0) {
                throw new ArgumentException("Parameter not found in collection.", "parameterName");
            }

            SetParameter(i, value);
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            SqlWebParameter test = value as SqlWebParameter;
            if (test == null) {
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }

            SqlWebParameter oldValue = _items[index];
            string oldName = TrimmedParameterName(oldValue.ParameterName);
            string newName = TrimmedParameterName(test.ParameterName);

            // A new name already used by another parameter is refused before anything changes.
            CheckNameFree(test.ParameterName, index);

            // The replacement takes the same position, so no other entries shift.
            _ciIndexHash.Remove(oldName);
            _items[index] = test;
            _ciIndexHash.Add(newName, index);
            // The old parameter is detached so that its later renames leave this map alone.
            oldValue.Collection = null;
            test.Collection = this;
        }

        public override object SyncRoot
        {
            get { return ((ICollection) _items).SyncRoot; }
        }

        private int AddInternal(SqlWebParameter value, int index)
        {
            if (value == null) {
                throw new ArgumentException("Arugment must be of type SqlWebParameter", "value");
            }

            if (string.IsNullOrEmpty(value.ParameterName)) {
                // An unnamed parameter gets the first free name of the form p0, p1 and so on
                // before the duplicate check.
                value.ParameterName = NextParameterName();
            }

            CheckNameFree(value.ParameterName, -1);

            // An index of -1 means append, and the new entry's position is then the last index.
            if (index == -1) {
                _items.Add(value);
                index = _items.Count - 1;
            }
            else {
                _items.Insert(index, value);
                // Entries at or above the insertion point move up one before the new name is
                // added, so the new entry is not shifted: inserting x at 1 into a(0), b(1) moves b
                // to 2, then x gets 1.
                UpdateHashes(index, true);
            }

            string paramName = TrimmedParameterName(value.ParameterName);
            _ciIndexHash.Add(paramName, index);

            // Attached only after both structures are updated, so renames from now on reach
            // ParameterNameChanged.
            value.Collection = this;

            return index;
        }

        private void UpdateHashes(int index, bool addEntry)
        {
            // Walks every item's name and moves its stored position by one when it lies at or
            // above index: up for an insert, down for a removal.
            for (int i = 0; i < this.Count; ++i) {
                string paramName = TrimmedParameterName(_items[i].ParameterName);
                UpdateHash(_ciIndexHash, paramName, index, addEntry);
            }
        }

        void UpdateHash(Dictionary<string, int> hash, string parameterName, int index, bool addEntry)
        {
            // Names with no entry, such as one just removed, are skipped.
            if (!hash.ContainsKey(parameterName)) {
                return;
            }

            int value = hash[parameterName];

            if (value >= index) {
                hash[parameterName] = addEntry ? ++value : --value;
            }
        }

        /// <summary>
        /// Throws when the name is already used by a parameter other than the one at index.
        /// </summary>
        void CheckNameFree(string parameterName, int index)
        {
            int existing = IndexOf(parameterName);
            if (existing >= 0 && existing != index) {
                throw new ArgumentException("Parameter with name provided has already been defined.", parameterName);
            }
        }

        string TrimmedParameterName(string name)
        {
            // Only one leading marker is removed, so "@x" becomes "x"; null or empty names come
            // back as given.
            if (!string.IsNullOrEmpty(name)) {
                if (name[0] == '@' || name[0] == ':' || name[0] == '?') {
                    return name.Substring (1);
                }
            }

            return name;
        }

        string NextParameterName ()
        {
            int i = 0;
            while (true) {
                // With p0 and p1 already taken, the loop returns p2.
                string name = string.Format ("p{0}", i);
                if (IndexOf (name) < 0) {
                    return name;
                }
                ++i;
            }
        }

        /// <summary>
        /// Moves the index entry from the old name to the new one. A new name that clashes with
        /// another parameter in the collection throws before the index changes.
        /// </summary>
        internal void ParameterNameChanged(SqlWebParameter p, string oldName, string newName)
        {
            // Runs from the parameter's setter before its name changes, so the old name still
            // finds the parameter's position.
            int value = this.IndexOf(oldName);
            CheckNameFree(newName, value);
            _ciIndexHash.Remove(TrimmedParameterName(oldName));
            _ciIndexHash.Add(TrimmedParameterName(newName), value);
        }
    }
}

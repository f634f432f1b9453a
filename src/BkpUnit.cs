/*
 * Holds a named, categorized entry with a line position and a count, plus that many unit-name
 * slots created the first time Referenced is set true; AddUnit fills the slots and GetUnit reads
 * them.
 */
using System;

namespace pfslib
{
    public class BkpUnit
    {
        #region Private Vars

        private String _name;
        private string _category;
        private int _linepos;
        private int _count;
        private Boolean _referenced;
        private Boolean _loaded;
        private string[] _units;

        #endregion Private Vars

        #region Public Methods

        public BkpUnit(String name, string category, int linepos, int count)
        {
            // Assign the values        
            _name = name;
            _category = category;
            _linepos = linepos;
            _count = count;
            _referenced = false;
            _loaded = false;
        }

        #endregion Public Methods

        #region Public Properties

        internal Boolean Referenced
        { get { return _referenced; } set { _referenced = value; if (_referenced== true && _units == null) _units = new string[_count]; } }

        internal Boolean Loaded
        { get { return _loaded; } set { _loaded = value; } }

        internal string Category
        { get { return _category; } }

        internal int Position
        { get { return _linepos; } }

        internal int Count
        { get { return _count; } }

        #endregion Properties
 
        internal void AddUnit (int pos, string unitname)
        {
            // Indexes at or past Count are ignored; writing needs Referenced set true first, since
            // that creates the slots.
            if (pos >= _count)
                return;
            _units[pos] = unitname;
        }

        internal string GetUnit(int pos)
        {
            // An index past the end gives an empty string, while a slot never filled gives null.
            if (pos >= _count)
                return "";
            return _units[pos];
        }
    }
}

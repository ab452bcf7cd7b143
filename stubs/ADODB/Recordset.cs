// Stand-in for Microsoft's ADO interop assembly (adodb.dll): a disconnected, in-memory Recordset that
// really holds its fields and rows, with the members that the product's code calls. No provider behind it.
using System;
using System.Collections;
using System.Collections.Generic;

namespace ADODB
{
    public enum CursorLocationEnum { adUseServer = 2, adUseClient = 3 }
    public enum CursorTypeEnum { adOpenUnspecified = -1, adOpenForwardOnly = 0, adOpenKeyset = 1, adOpenDynamic = 2, adOpenStatic = 3 }
    public enum LockTypeEnum { adLockUnspecified = -1, adLockReadOnly = 1, adLockPessimistic = 2, adLockOptimistic = 3, adLockBatchOptimistic = 4 }
    public enum DataTypeEnum { adInteger = 3, adVarChar = 200, adVarWChar = 202 }
    public enum FieldAttributeEnum { adFldUnspecified = -1 }

    public class Connection
    {
        public string ConnectionString { get; set; }
    }

    public class Field
    {
        private readonly Recordset _recordset;
        private readonly int _index;

        internal Field(Recordset recordset, int index, string name, DataTypeEnum type, int definedSize)
        {
            _recordset = recordset;
            _index = index;
            Name = name;
            Type = type;
            DefinedSize = definedSize;
        }

        public string Name { get; private set; }
        public DataTypeEnum Type { get; private set; }
        public int DefinedSize { get; private set; }

        /// <summary>The value of this field in the current row</summary>
        public object Value
        {
            get { return _recordset.CurrentRow()[_index]; }
            set { _recordset.CurrentRow()[_index] = value; }
        }
    }

    public class Fields : IEnumerable
    {
        private readonly Recordset _recordset;
        private readonly List<Field> _fields = new List<Field>();

        internal Fields(Recordset recordset)
        {
            _recordset = recordset;
        }

        public int Count { get { return _fields.Count; } }

        public Field this[int index] { get { return _fields[index]; } }

        public Field this[string name]
        {
            get
            {
                Field field = _fields.Find(f => String.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
                if (field == null)
                    throw new IndexOutOfRangeException("Item cannot be found in the collection corresponding to the requested name: " + name);
                return field;
            }
        }

        public void Append(string name, DataTypeEnum type, int definedSize, FieldAttributeEnum attrib, object fieldValue)
        {
            if (_recordset.IsOpen)
                throw new InvalidOperationException("Fields can't be appended to an open recordset");
            _fields.Add(new Field(_recordset, _fields.Count, name, type, definedSize));
        }

        public IEnumerator GetEnumerator()
        {
            return _fields.GetEnumerator();
        }
    }

    public class Recordset
    {
        private readonly List<object[]> _rows = new List<object[]>();
        private int _position = -1;

        public Recordset()
        {
            Fields = new Fields(this);
        }

        public Fields Fields { get; private set; }
        public object ActiveConnection { get; set; }
        public CursorLocationEnum CursorLocation { get; set; }
        public CursorTypeEnum CursorType { get; set; }
        public LockTypeEnum LockType { get; set; }
        internal bool IsOpen { get; private set; }

        public int RecordCount { get { return _rows.Count; } }
        public bool EOF { get { return _position < 0 || _position >= _rows.Count; } }

        /// <summary>Opens the recordset on the fields appended so far (no source: a disconnected recordset)</summary>
        public void Open(object source, object activeConnection, CursorTypeEnum cursorType, LockTypeEnum lockType, int options)
        {
            // Every argument is ignored, so no source is run and no connection is used; the real
            // ADO Open runs the source through the connection when one is given. Here only the
            // appended fields make up the recordset.
            IsOpen = true;
        }

        public void AddNew(object fieldList, object values)
        {
            if (!IsOpen)
                throw new InvalidOperationException("Operation is not allowed when the object is closed");
            _rows.Add(new object[Fields.Count]);
            _position = _rows.Count - 1;
        }

        /// <summary>The values are written into the current row as they are set, so there is nothing left to save</summary>
        public void Update(object fields, object values)
        {
            // The fields and values arguments are ignored; in ADO, Update assigns those values to
            // the current row before saving it. Here it only checks that a current row exists.
            CurrentRow();
        }

        public void MoveFirst()
        {
            _position = 0;
        }

        public void MoveNext()
        {
            _position++;
        }

        internal object[] CurrentRow()
        {
            if (EOF)
                throw new InvalidOperationException("Either BOF or EOF is True, or the current record has been deleted");
            return _rows[_position];
        }
    }

    public class RecordsetClass : Recordset
    {
    }
}

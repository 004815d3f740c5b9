// Stand-in for ADO (outside code, a COM library that does not exist here): the ADODB types that
// src/ADODB/Interop.ADODB.cs names but does not hold, and a recordset over a DataTable.
namespace ADODB
{
    using System;
    using System.Collections;
    using System.Data;

    public interface _ADO { }
    public interface Field20 { }
    public interface Recordset15 { }
    public interface Recordset20 { }
    public interface Recordset21 { }
    public interface Fields15 { }
    public interface Fields20 { }
    public interface _Collection { }

    public class Recordset : _Recordset
    {
        public readonly DataTable Table;
        public readonly string TableName;
        private int iRow;

        public Recordset(DataTable table, string tableName)
        {
            Table = table;
            TableName = tableName;
        }

        public Fields Fields { get { return new RecordsetFields(this); } }

        public bool EOF { get { return iRow >= Table.Rows.Count; } }

        public DataRow Row { get { return Table.Rows[iRow]; } }

        /// <summary>
        /// In this stub FieldList and Values are ignored and only an empty row is added; ADO's
        /// AddNew also assigns the given values.
        /// </summary>
        public void AddNew(object FieldList = null, object Values = null)
        {
            Table.Rows.Add(Table.NewRow());
            iRow = Table.Rows.Count - 1;
        }

        /// <summary>
        /// This stub has no EOF check, unlike ADO, which raises an error when MoveNext is called at
        /// EOF.
        /// </summary>
        public void MoveNext()
        {
            iRow++;
        }

        public void Close()
        {
            Table.Dispose();
        }
    }

    public class RecordsetFields : Fields
    {
        private readonly Recordset rs;

        public RecordsetFields(Recordset recordset)
        {
            rs = recordset;
        }

        public Field this[object Index]
        {
            get { return new RecordsetField(rs, Index is string ? rs.Table.Columns[(string)Index] : rs.Table.Columns[Convert.ToInt32(Index)]); }
        }

        public IEnumerator GetEnumerator()
        {
            foreach (DataColumn column in rs.Table.Columns)
                yield return new RecordsetField(rs, column);
        }
    }

    public class RecordsetField : Field
    {
        private readonly Recordset rs;
        private readonly DataColumn column;

        public RecordsetField(Recordset recordset, DataColumn dataColumn)
        {
            if (dataColumn == null)
                throw new IndexOutOfRangeException("Item cannot be found in the collection.");
            rs = recordset;
            column = dataColumn;
        }

        public dynamic Value
        {
            get { return rs.Row[column]; }
            set { rs.Row[column] = value ?? DBNull.Value; }
        }

        public int ActualSize
        {
            get { object value = rs.Row[column]; return value is DBNull ? 0 : Convert.ToString(value).Length; }
        }
    }
}

/*
 * COM interop declarations for the ADO field, recordset and field-collection interfaces. Each
 * interface is bound to its COM interface by its Guid, and its members are called by DispId.
 * Together they allow reading a recordset row by row: get Fields, index a Field, read its Value,
 * then call MoveNext until EOF and call Close.
 */
namespace ADODB
{
    using System;
    using System.Collections;
    using System.Reflection;
    using System.Runtime.InteropServices;

    [ComImport, DefaultMember("Value"), TypeIdentifier, Guid("00000569-0000-0010-8000-00AA006D2EA4")]
    public interface Field : ADODB.Field20, ADODB._ADO
    {
        /// <summary>
        /// Value is DispId 0, the default member named in DefaultMember, and it marshals as a
        /// VARIANT, so a column of any type comes back through dynamic.
        /// </summary>
        dynamic Value { [DispId(0)] [return: MarshalAs(UnmanagedType.Struct)] get; [DispId(0)] [param: In, MarshalAs(UnmanagedType.Struct)] set; }

        int ActualSize { [DispId(0x455)] get; }
    }

    [ComImport, TypeIdentifier, DefaultMember("Fields"), Guid("00000556-0000-0010-8000-00AA006D2EA4")]
    public interface _Recordset : ADODB.Recordset21, ADODB.Recordset20, ADODB.Recordset15, ADODB._ADO
    {
        [DispId(0x3ec)]
        void AddNew([Optional, MarshalAs(UnmanagedType.Struct), In] object FieldList, [In, Optional, MarshalAs(UnmanagedType.Struct)] object Values);
        Fields Fields { [DispId(0)] [return: MarshalAs(UnmanagedType.Interface)] get; }
        [DispId(0x3fa)]
        void MoveNext();
        [DispId(0x3f6)]
        void Close();
        bool EOF { [DispId(0x3ee)] get; }
    }

    [ComImport, Guid("00000564-0000-0010-8000-00AA006D2EA4"), TypeIdentifier]
    public interface Fields : ADODB.Fields20, ADODB.Fields15, ADODB._Collection, IEnumerable
    {
        /// <summary>
        /// The `new` modifier hides the indexer inherited from the base interfaces; the index is
        /// passed as a VARIANT, so it can be a column name or an ordinal.
        /// </summary>
        new Field this[[In, MarshalAs(UnmanagedType.Struct)] object Index] { [return: MarshalAs(UnmanagedType.Interface)] [DispId(0)] get; }
    }
}

/*
 * Declares the COM database interface through which command text runs against a COM component by
 * late-bound dispatch. executeScalar returns a VARIANT; executeReader and executeQuery return
 * IDispatch objects. updateRecordset takes such an object back together with an integer flag. The
 * profile indexer reads and writes named string values as BSTRs.
 */
namespace codataLib
{
    using Microsoft.CSharp.RuntimeBinder;
    using System;
    using System.Dynamic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("6439229D-613D-4F9E-BEE5-C7C864F9EE4F")]
    public interface Icolloa_dbs
    {
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(5)]
        dynamic executeScalar([In, MarshalAs(UnmanagedType.BStr)] string commandText);
        /// <summary>
        /// affected is an optional In/Out VARIANT passed by ref, so a count can be reported back
        /// through it while the result object is returned.
        /// </summary>
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(3)]
        dynamic executeReader([In, MarshalAs(UnmanagedType.BStr)] string commandText, [In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object affected);
        [return: MarshalAs(UnmanagedType.IDispatch)]
        [DispId(7)]
        dynamic executeQuery([In, MarshalAs(UnmanagedType.BStr)] string commandText, [In, Optional, Out, MarshalAs(UnmanagedType.Struct)] ref object affected);
        [DispId(8)]
        void updateRecordset([In, MarshalAs(UnmanagedType.IDispatch)] object prs, [In] int flag);
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(6)]
        object executeNonQuery([In, MarshalAs(UnmanagedType.BStr)] string commandText);
        /// <summary>
        /// IndexerName gives the indexer the name profile, and its get and set share DispId 11, so
        /// COM sees one read/write property.
        /// </summary>
        [IndexerName("profile")]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [return: MarshalAs(UnmanagedType.BStr)] [DispId(11)] get; [DispId(11)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
    }
}

/*
 * Declares a COM service interface with a single eval call that passes a package and an expression
 * as BSTRs, plus optional context and reserved VARIANTs.
 */
namespace comsLib
{
    using Microsoft.CSharp.RuntimeBinder;
    using System;
    using System.Dynamic;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("6D3F4041-9432-4D7A-BFCE-E532563BEACF")]
    public interface Icolloa_service
    {
        [return: MarshalAs(UnmanagedType.Struct)]
        [DispId(2)]
        object eval([In, MarshalAs(UnmanagedType.BStr)] string package, [In, MarshalAs(UnmanagedType.BStr)] string expression, [In, Optional, MarshalAs(UnmanagedType.Struct)] object context, [In, Optional, MarshalAs(UnmanagedType.Struct)] object reserved);
    }
}

/*
 * Declares a COM sessions interface: notifyX takes a uid list with an optional message and count,
 * and close takes an integer flag.
 */
namespace couserLib
{
    using Microsoft.CSharp.RuntimeBinder;
    using System;
    using System.Dynamic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("F6A0CA0E-22D9-4484-A1DF-6B0401A132D0")]
    public interface Icolloa_sessions
    {
        [DispId(4)]
        void notifyX([In, MarshalAs(UnmanagedType.BStr)] string uidList, [In, Optional, MarshalAs(UnmanagedType.BStr)] string message, [In, Optional] int count);
        void close([In] int flag);
    }
}

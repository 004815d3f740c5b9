/*
 * Declares a COM utility interface with named string settings, reached through an indexer called
 * setting whose get and set share DispId 6, and a now call.
 */
namespace cosvrLib
{
    using Microsoft.CSharp.RuntimeBinder;
    using System;
    using System.Dynamic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("A2F99B48-5672-45DD-8E02-E32B63CD37F9")]
    public interface Icolloa_utility
    {
        [IndexerName("setting")]
        string this[[In, MarshalAs(UnmanagedType.BStr)] string name] { [return: MarshalAs(UnmanagedType.BStr)] [DispId(6)] get; [DispId(6)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }
        [DispId(4)]
        DateTime now();
    }
}

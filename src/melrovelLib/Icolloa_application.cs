/*
 * Declares the COM application interface. It loads and unloads an application by path and creates
 * sessions. It also gets and sets named objects, reads license strings, sets options, fetches
 * factories by name and exposes the configuration through late binding. The objects member is
 * written as explicit get_objects and set_objects methods.
 */
namespace melrovelLib
{
    using Microsoft.CSharp.RuntimeBinder;
    using System;
    using System.Dynamic;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    [ComImport, TypeIdentifier, Guid("8521CC1E-5732-460D-827E-ECAFD8BA194B")]
    public interface Icolloa_application
    {
        string path
        {
            [DispId(1)] [return: MarshalAs(UnmanagedType.BStr)] get;
        }

        [DispId(5)]
        void load([In, MarshalAs(UnmanagedType.BStr)] string path, [In, Optional, MarshalAs(UnmanagedType.BStr)] string reserved);
        /// <summary>
        /// set_objects and get_objects share DispId 3 and are marked SpecialName, so COM treats
        /// them as the put and get of one indexed property, objects, with a VARIANT index.
        /// </summary>
        [SpecialName, DispId(3)]
        void set_objects([In, MarshalAs(UnmanagedType.Struct)] object index, [In, MarshalAs(UnmanagedType.IDispatch)] object pVal);
        [DispId(7)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object newSession();
        [DispId(6)]
        void unload([In, MarshalAs(UnmanagedType.BStr)] string reserved);
        [SpecialName, DispId(3)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object get_objects([In, MarshalAs(UnmanagedType.Struct)] object index);
        /// <summary>
        /// The license indexer is read-only under DispId 2; its name parameter has no In attribute,
        /// unlike the other BSTR parameters.
        /// </summary>
        [IndexerName("license")]
        string this[[MarshalAs(UnmanagedType.BStr)] string name] { [DispId(2)] [return: MarshalAs(UnmanagedType.BStr)] get; }
        void setOption([In, MarshalAs(UnmanagedType.BStr)] string name, [In, MarshalAs(UnmanagedType.Struct)] object value);
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object getFactory([In, MarshalAs(UnmanagedType.BStr)] string name);
        /// <summary>
        /// The loaded configuration; its sDingTalkConfiguration is "" when the configuration does
        /// not set it.
        /// </summary>
        dynamic configuration { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }
}

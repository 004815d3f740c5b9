namespace melrovelLib
{
    using System;
    using System.Runtime.InteropServices;

    public interface Icolloa_form
    {
        /// <summary>
        /// The next free value of a table's numeric id column.
        /// </summary>
        int getUniqueId([In, MarshalAs(UnmanagedType.BStr)] string tableName, [In, MarshalAs(UnmanagedType.BStr)] string fieldName);
    }
}

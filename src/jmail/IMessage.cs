/*
 * Declares a COM interface that .NET code uses to drive an external message object. Each property
 * accessor and method carries a DispId, and calls reach the COM object's members by those numbers
 * rather than by name. Strings cross the boundary as BSTRs. The Headers, Recipients and
 * Attachments properties return further COM interfaces rather than managed data. Several method
 * parameters are marked Optional, so callers may leave them out. No behaviour lives here; every
 * result comes from the COM object the runtime wraps.
 */
namespace jmail {
    using System;
    using System.Runtime.InteropServices;
    
    
    /// <summary>
    /// ComImport tells the runtime that instances come from an existing COM object and never from a
    /// managed implementation. The GUID must match that object's interface identifier, or a cast to
    /// this type fails. TypeIdentifier with the same GUID lets the runtime treat this definition as
    /// equivalent to other definitions that carry that GUID.
    /// </summary>
    [ComImport()]
    [GuidAttribute("3A037057-57F0-4904-A1E0-AD0EA2FB564E")]
    [TypeIdentifier()]
    public interface IMessage {
        
        /// <summary>
        /// Date Property
        /// </summary>
        DateTime Date {
            // Date has no setter, so it can only be read through this interface. The COM side
            // matches on the number 5, not on the property name.
            [DispId(5)]
            get;
        }
        
        /// <summary>
        /// Headers Property
        /// </summary>
        Headers Headers {
            // The result is marshalled as an interface pointer and wrapped in a runtime proxy, so
            // later calls on Headers also go across the COM boundary.
            [DispId(8)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Recipients Collection
        /// </summary>
        Recipients Recipients {
            // Recipients arrives the same way as Headers, as an interface pointer under DispId 9.
            [DispId(9)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Attachments Collection
        /// </summary>
        Attachments Attachments {
            [DispId(10)]
            [return: MarshalAs(UnmanagedType.Interface)]
            get;
        }
        
        /// <summary>
        /// Subject Property
        /// </summary>
        string Subject {
            // The getter and setter share DispId 24, so both address one COM property; only the
            // kind of call differs, a property get or a property put.
            [DispId(24)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // In marks the argument as flowing only into the COM object; the managed string is
            // converted to a BSTR for the call.
            [DispId(24)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// From Property
        /// </summary>
        string From {
            [DispId(25)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(25)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Body Property
        /// </summary>
        string Body {
            [DispId(27)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(27)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Priority Property
        /// </summary>
        byte Priority {
            // The byte type limits Priority to 0 through 255 on the managed side; any meaning of
            // those values rests with the COM object.
            [DispId(28)]
            get;
            [DispId(28)]
            [param: In()]
            set;
        }
        
        /// <summary>
        /// ContentType Property
        /// </summary>
        string ContentType {
            // ContentType here belongs to the message itself, and it sits under a different DispId
            // from the ContentType parameter of AddAttachment.
            [DispId(29)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(29)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Send Method
        /// </summary>
        [DispId(1)]
        bool Send([In()] [MarshalAs(UnmanagedType.BStr)] string mailServer, [In()] [Optional()] bool enque);
        
        /// <summary>
        /// Charset Property
        /// </summary>
        string Charset {
            [DispId(19)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(19)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// ContentTransferEncoding Property
        /// </summary>
        string ContentTransferEncoding {
            [DispId(20)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(20)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Encoding Property
        /// </summary>
        string Encoding {
            [DispId(22)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(22)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Log Property
        /// </summary>
        string Log {
            // Log declares only a getter, so it is read-only through this interface, unlike
            // Logging under DispId 32.
            [DispId(31)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }
        
        /// <summary>
        /// Logging Property
        /// </summary>
        bool Logging {
            // Logging can be both read and written under DispId 32, which is separate from Log at
            // 31.
            [DispId(32)]
            get;
            [DispId(32)]
            [param: In()]
            set;
        }
        
        /// <summary>
        /// HTMLBody Property
        /// </summary>
        string HTMLBody {
            [DispId(33)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(33)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// Close Method
        /// </summary>
        [DispId(34)]
        void Close();
        
        /// <summary>
        /// ISOEncodeHeaders Property
        /// </summary>
        bool ISOEncodeHeaders {
            // ISOEncodeHeaders and Silent are both readable and writable bool properties, each
            // with a getter and setter sharing a single DispId.
            [DispId(35)]
            get;
            [DispId(35)]
            [param: In()]
            set;
        }
        
        /// <summary>
        /// Silent Property
        /// </summary>
        bool Silent {
            [DispId(38)]
            get;
            [DispId(38)]
            [param: In()]
            set;
        }
        
        /// <summary>
        /// AddRecipient Method
        /// </summary>
        [DispId(54)]
        void AddRecipient([In()] [MarshalAs(UnmanagedType.BStr)] string emailAddress, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string recipientName, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string PGPKey);
        
        /// <summary>
        /// AddRecipientCC Method
        /// </summary>
        [DispId(59)]
        void AddRecipientCC([In()] [MarshalAs(UnmanagedType.BStr)] string emailAddress, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string recipientName, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string PGPKey);
        
        /// <summary>
        /// AddAttachment Method
        /// </summary>
        [DispId(67)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string AddAttachment([In()] [MarshalAs(UnmanagedType.BStr)] string FileName, [In()] [Optional()] bool isInline, [In()] [Optional()] [MarshalAs(UnmanagedType.BStr)] string ContentType);
        
        /// <summary>
        /// MailServerUserName Property
        /// </summary>
        string MailServerUserName {
            // The user name follows the same pattern as the other string properties: one DispId
            // for both accessors, and a BSTR in each direction.
            [DispId(71)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(71)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
        
        /// <summary>
        /// MailServerPassWord Property
        /// </summary>
        string MailServerPassWord {
            // The password property declares a getter as well as a setter, so the value can be
            // read back through this interface under DispId 72.
            [DispId(72)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(72)]
            [param: In()]
            [param: MarshalAs(UnmanagedType.BStr)]
            set;
        }
    }
}

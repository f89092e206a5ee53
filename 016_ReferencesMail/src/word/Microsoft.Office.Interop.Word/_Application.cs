/*
 * Declares the managed view of the Word application COM interface, exposing its name, document
 * collections, visibility, screen updating, printer, quitting and printing. Each member carries a
 * DispId and is implemented by the COM object rather than by managed code, so every call crosses
 * into Word through interop marshaling.
 */
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.CodeDom.Compiler;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ComImport with this Guid makes the runtime treat the interface as an existing COM interface
    /// identified by that IID; DefaultMember makes Name the default member.
    /// </summary>
    [ComImport, DefaultMember("Name"), Guid("00020970-0000-0000-C000-000000000046")]
    public interface _Application
    {
        [DispId(0)]
        string Name { [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] [return: MarshalAs(UnmanagedType.BStr)] get; }

        [DispId(6)]
        Documents Documents { [MethodImpl(MethodImplOptions.InternalCall), DispId(6)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        [DispId(3)]
        Document ActiveDocument { [MethodImpl(MethodImplOptions.InternalCall), DispId(3)] [return: MarshalAs(UnmanagedType.Interface)] get; }

        /// <summary>
        /// Visible and ScreenUpdating are read-write; their setter parameters are marked In, so the
        /// value is marshaled only into Word.
        /// </summary>
        [DispId(23)]
        bool Visible { [MethodImpl(MethodImplOptions.InternalCall), DispId(23)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(23)] [param: In] set; }

        [DispId(0x1a)]
        bool ScreenUpdating { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1a)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x1a)] [param: In] set; }

        /// <summary>
        /// The printer name is marshaled as a COM BSTR in both directions.
        /// </summary>
        [DispId(0x42)]
        string ActivePrinter { [MethodImpl(MethodImplOptions.InternalCall), DispId(0x42)] [return: MarshalAs(UnmanagedType.BStr)] get; [MethodImpl(MethodImplOptions.InternalCall), DispId(0x42)] [param: In, MarshalAs(UnmanagedType.BStr)] set; }

        /// <summary>
        /// Every argument is an optional VARIANT passed by reference; C# callers can pass
        /// Type.Missing, or omit it, so that Word applies its own default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1105)]
        void Quit([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveChanges, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OriginalFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object RouteDocument);
        /// <summary>
        /// PrintOut takes nineteen such optional VARIANTs; any argument passed as missing is left
        /// to Word's default.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(448)]
        void PrintOut([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Background, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Append, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Range, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OutputFileName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object From, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object To, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Item, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Copies, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Pages, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PageType, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PrintToFile, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Collate, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FileName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ActivePrinterMacGX, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ManualDuplexPrint, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PrintZoomColumn, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PrintZoomRow, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PrintZoomPaperWidth, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object PrintZoomPaperHeight);
    }
}

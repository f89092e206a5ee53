/*
 * Declares the managed view of the Word document COM interface, exposing its name and full path,
 * closing it, and saving it under a new name or format. Calls are dispatched to the Word COM
 * object through interop, with strings marshaled as BSTRs.
 */
namespace Microsoft.Office.Interop.Word
{
    using System;
    using System.CodeDom.Compiler;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// The Guid is the interface's COM IID; ComImport means the interface has no managed
    /// implementation, and Name is the default member.
    /// </summary>
    [ComImport, DefaultMember("Name"), Guid("0002096B-0000-0000-C000-000000000046")]
    public interface _Document
    {
        [DispId(0)]
        string Name { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(0)] get; }

        [DispId(1)]
        string FullName { [return: MarshalAs(UnmanagedType.BStr)] [MethodImpl(MethodImplOptions.InternalCall), DispId(1)] get; }

        /// <summary>
        /// Close takes the same kind of arguments as Application.Quit: optional VARIANTs by
        /// reference, which can be passed as missing so that Word uses its defaults.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1105)]
        void Close([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveChanges, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object OriginalFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object RouteDocument);
        /// <summary>
        /// SaveAs takes sixteen optional VARIANTs; a caller that only names the target file can
        /// pass Type.Missing for the other fifteen.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(376)]
        void SaveAs([Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FileName, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object FileFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object LockComments, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Password, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AddToRecentFiles, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object WritePassword, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object ReadOnlyRecommended, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object EmbedTrueTypeFonts, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveNativePictureFormat, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveFormsData, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object SaveAsAOCELetter, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object Encoding, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object InsertLineBreaks, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AllowSubstitutions, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object LineEnding, [Optional, In, MarshalAs(UnmanagedType.Struct)] ref object AddBiDiMarks);
    }
}

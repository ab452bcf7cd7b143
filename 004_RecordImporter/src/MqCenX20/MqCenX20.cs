/*
 * Declares a COM interface through which managed code adds and updates records in an external COM
 * component, passing each record as a BSTR string. The methods have no managed bodies, so each
 * call goes through the runtime's COM interop. The GUID ties this declaration to the native
 * interface.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
namespace MqCenX20
{
    /// <summary>
    /// ComImport together with TypeIdentifier lets the runtime treat any declaration with this same
    /// GUID as one type, even across assemblies.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("A9D9C9F3-13F1-11D5-9798-0001032347A0")]
    [System.Runtime.InteropServices.TypeIdentifierAttribute()]
    public  interface _CMqRecordsMgr
    {

        /// <summary>
        /// The DispId pins this method to its native member. The record string and URL-decode flag
        /// are optional and passed by reference, so the component may change them. The flag
        /// defaults to false.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809349)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        int Add(
            [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string strRecordInformation, 
            [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.DefaultParameterValueAttribute(false)] ref bool blnUrlDecode, [System.Runtime.InteropServices.InAttribute()] bool blnConvertFieldValuesToUTF16ForSave = false);

        /// <summary>
        /// Unlike Add, the record string here is required, and the record ID is also passed by
        /// reference. The UTF-16 flag is input only and defaults to false.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1610809350)]
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        bool Update(
            [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)] ref string strRecordInformation, 
            [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] ref int lngRecordID, 
            [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.OptionalAttribute()] [System.Runtime.InteropServices.DefaultParameterValueAttribute(false)] ref bool blnUrlDecode, [System.Runtime.InteropServices.InAttribute()] bool blnConvertFieldValuesToUTF16ForSave = false);
    }
}

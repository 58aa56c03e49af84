/*
 * Declares the standard OLE interface for obtaining a window handle from a COM object.
 */
using System;
using System.Runtime.InteropServices;

namespace BRALEVEX.OutlookAddin.Sidebar
{
    [ComImport]
    [Guid("00000114-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IOleWindow
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so check it before trusting hwnd.
        /// </summary>
        [PreserveSig]
        int GetWindow(out IntPtr hwnd);

        [PreserveSig]
        int ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool enterMode);
    }
}

/*
 * Declares the Office add-in connection interface as an existing COM dual interface, which the
 * host uses to drive the add-in's lifecycle. It also declares the two mode enums passed to its
 * connect and disconnect calls.
 */
using System;
using System.Runtime.InteropServices;

namespace BRALEVEX.OutlookAddin.Com
{
    [ComImport]
    [Guid("B65AD801-ABAF-11D0-BB8B-00A0C90F2744")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDTExtensibility2
    {
        /// <summary>
        /// The application and the add-in instance arrive as IDispatch objects, and custom is a
        /// by-ref SAFEARRAY of VARIANTs, so the DispIds and marshalling must stay as declared.
        /// </summary>
        [DispId(1)] void OnConnection([MarshalAs(UnmanagedType.IDispatch)] object application, ExtConnectMode connectMode, [MarshalAs(UnmanagedType.IDispatch)] object addInInstance, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(2)] void OnDisconnection(ExtDisconnectMode removeMode, [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(3)] void OnAddInsUpdate([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(4)] void OnStartupComplete([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
        [DispId(5)] void OnBeginShutdown([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)] ref Array custom);
    }

    /// <summary>
    /// These are fixed integers matched across the COM boundary, so renumbering a member changes
    /// which host mode it maps to.
    /// </summary>
    public enum ExtConnectMode
    {
        AfterStartup = 0,
        Startup = 1,
        External = 2,
        CommandLine = 3,
        Solution = 4,
        UISetup = 5,
    }

    public enum ExtDisconnectMode
    {
        HostShutdown = 0,
        UserClosed = 1,
        UISetupComplete = 2,
        SolutionClosed = 3,
    }
}

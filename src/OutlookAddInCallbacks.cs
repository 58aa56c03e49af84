/*
 * Declares the COM-visible callback interface that the Office ribbon invokes, and the RibbonX
 * markup that binds controls to those callbacks. Office resolves each onLoad, onAction, getImage
 * and getPressed attribute by method name, so a name in the XML and its method here must change
 * together. The Explorer markup adds a toggle button to the mail tab plus the shared context
 * menus. The Item markup carries only the context menus.
 */
using System;
using System.Runtime.InteropServices;
using BRALEVEX.OutlookAddin.Ipc;
using BRALEVEX.OutlookAddin.Sidebar;
using BRALEVEX.OutlookAddin.Infrastructure;
using Microsoft.Office.Core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace BRALEVEX.OutlookAddin
{
    /// <summary>
    /// Dual with fixed DispIds so that late-bound callers reach each method by a stable id.
    /// </summary>
    [ComVisible(true)]
    [Guid("1EAD0D24-C00D-4F68-A938-E403848FA11B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IAddInRibbonCallbacks
    {
        [DispId(1)] void OnRibbonLoad(IRibbonUI ribbonUi);
        [DispId(2)] void OnDial(IRibbonControl control);
        [DispId(3)] void OnContextDial(IRibbonControl control);
        [DispId(4)] string GetConnectionLabel(IRibbonControl control);
        [DispId(5)] void OnHangup(IRibbonControl control);
        [DispId(6)] bool GetHangupEnabled(IRibbonControl control);
        /// <summary>
        /// The toggle button's onAction passes the new pressed state, hence the extra bool.
        /// </summary>
        [DispId(7)] void OnToggleSidebar(IRibbonControl control, bool pressed);
        [DispId(8)] bool GetSidebarPressed(IRibbonControl control);
        /// <summary>
        /// Returns object so the implementation can hand back any image form the ribbon accepts.
        /// The button's tag value is readable here through the control.
        /// </summary>
        [DispId(9)] object GetRibbonImage(IRibbonControl control);
    }

    internal static class RibbonXml
    {
        /// <summary>
        /// Only this markup names onLoad, so only Explorer ribbons deliver the IRibbonUI to
        /// OnRibbonLoad.
        /// </summary>
        internal const string Explorer =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\" onLoad=\"OnRibbonLoad\">\r\n" +
            "  <ribbon>\r\n" +
            "    <tabs>\r\n" +
            "      <tab idMso=\"TabMail\">\r\n" +
            "        <group id=\"BralevexGroup\" label=\"Hosted by: YOU.\">\r\n" +
            "          <toggleButton id=\"BralevexSidebarToggle\"\r\n" +
            "                        label=\"BRALEVEX\"\r\n" +
            "                        size=\"large\"\r\n" +
            "                        tag=\"bralevex-32\"\r\n" +
            "                        getImage=\"GetRibbonImage\"\r\n" +
            "                        screentip=\"BRALEVEX-Seitenleiste ein- oder ausblenden\"\r\n" +
            "                        supertip=\"Zeigt die BRALEVEX-Seitenleiste mit Kollegen, Anrufliste, Chat und Kontakten im aktiven Outlook-Fenster.\"\r\n" +
            "                        getPressed=\"GetSidebarPressed\"\r\n" +
            "                        onAction=\"OnToggleSidebar\" />\r\n" +
            "        </group>\r\n" +
            "      </tab>\r\n" +
            "    </tabs>\r\n" +
            "  </ribbon>\r\n" +
            ContextMenus +
            "\r\n</customUI>";

        internal const string Item =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n" +
            "<customUI xmlns=\"http://schemas.microsoft.com/office/2009/07/customui\">\r\n" +
            ContextMenus +
            "\r\n</customUI>";

        /// <summary>
        /// Shared by both markups through compile-time const concatenation. Mail items, contact
        /// items and selected text each get a button with its own id but the same OnContextDial
        /// handler.
        /// </summary>
        private const string ContextMenus =
            "  <contextMenus>\r\n" +
            "    <contextMenu idMso=\"ContextMenuMailItem\">\r\n" +
            "      <button id=\"BralevexMailContextDial\"\r\n" +
            "              label=\"Mit BRALEVEX anrufen\"\r\n" +
            "              onAction=\"OnContextDial\" />\r\n" +
            "    </contextMenu>\r\n" +
            "    <contextMenu idMso=\"ContextMenuContactItem\">\r\n" +
            "      <button id=\"BralevexContactContextDial\"\r\n" +
            "              label=\"Mit BRALEVEX anrufen\"\r\n" +
            "              onAction=\"OnContextDial\" />\r\n" +
            "    </contextMenu>\r\n" +
            "    <contextMenu idMso=\"ContextMenuText\">\r\n" +
            "      <button id=\"BralevexTextContextDial\"\r\n" +
            "              label=\"Mit BRALEVEX anrufen\"\r\n" +
            "              onAction=\"OnContextDial\" />\r\n" +
            "    </contextMenu>\r\n" +
            "  </contextMenus>";
    }
}

// Stand-in for Microsoft's Office interop assembly (Microsoft.Office.Core): only the
// types and members that the BRALEVEX add-in calls. Outlook itself is not here; see stubs/OutlookHost.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string ribbonId);
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string controlId);
    }

    public interface IRibbonControl
    {
        string Tag { get; }
    }

    public interface ICustomTaskPaneConsumer
    {
        void CTPFactoryAvailable(ICTPFactory ctpFactory);
    }

    public interface ICTPFactory
    {
        CustomTaskPane CreateCTP(string ctpAxId, string ctpTitle, object ctpParentWindow);
    }

    public delegate void CustomTaskPaneEventHandler(CustomTaskPane customTaskPaneInst);

    public interface CustomTaskPane
    {
        object ContentControl { get; }
        bool Visible { get; set; }
        int Width { get; set; }
        MsoCTPDockPosition DockPosition { get; set; }
        MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }
        void Delete();
        event CustomTaskPaneEventHandler VisibleStateChange;
        event CustomTaskPaneEventHandler DockPositionStateChange;
    }

    /// <summary>
    /// Office also has Top (1), Bottom (3) and Floating (4).
    /// </summary>
    public enum MsoCTPDockPosition
    {
        msoCTPDockPositionLeft = 0,
        msoCTPDockPositionRight = 2,
    }

    /// <summary>
    /// Office also has None (0), NoHorizontal (2) and NoVertical (3).
    /// </summary>
    public enum MsoCTPDockPositionRestrict
    {
        msoCTPDockPositionRestrictNoChange = 1,
    }
}

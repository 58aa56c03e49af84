// Stand-in for Microsoft's Outlook interop assembly (Microsoft.Office.Interop.Outlook): only the
// types and members that the BRALEVEX add-in calls. The objects behind them come from stubs/OutlookHost.
namespace Microsoft.Office.Interop.Outlook
{
    public interface Application
    {
        NameSpace Session { get; }
        Explorers Explorers { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
    }

    public interface NameSpace
    {
        Recipient CurrentUser { get; }
        Folders Folders { get; }
    }

    public interface Recipient
    {
        string Name { get; }
    }

    public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer explorer);

    public interface ExplorersEvents_Event
    {
        event ExplorersEvents_NewExplorerEventHandler NewExplorer;
    }

    public interface Explorers : ExplorersEvents_Event
    {
        int Count { get; }
        Explorer this[object index] { get; }
    }

    public delegate void ExplorerEvents_10_CloseEventHandler();

    public interface ExplorerEvents_10_Event
    {
        event ExplorerEvents_10_CloseEventHandler Close;
    }

    public interface Explorer : ExplorerEvents_10_Event
    {
        Selection Selection { get; }
    }

    public interface Selection
    {
        int Count { get; }
        object this[object index] { get; }
    }

    public interface Inspector
    {
        object CurrentItem { get; }
        object WordEditor { get; }
        bool IsWordMail();
    }

    public interface MAPIFolder
    {
        Folders Folders { get; }
        Items Items { get; }
        OlItemType DefaultItemType { get; }
    }

    public interface Folders
    {
        int Count { get; }
        MAPIFolder this[object index] { get; }
    }

    public interface Items
    {
        int Count { get; }
        object this[object index] { get; }
    }

    public interface MailItem
    {
        string Subject { get; }
        string Body { get; }
    }

    public interface ContactItem
    {
        string FullName { get; }
        string CompanyName { get; }
        string AssistantTelephoneNumber { get; }
        string BusinessTelephoneNumber { get; }
        string Business2TelephoneNumber { get; }
        string BusinessFaxNumber { get; }
        string CallbackTelephoneNumber { get; }
        string CarTelephoneNumber { get; }
        string CompanyMainTelephoneNumber { get; }
        string HomeTelephoneNumber { get; }
        string Home2TelephoneNumber { get; }
        string HomeFaxNumber { get; }
        string ISDNNumber { get; }
        string MobileTelephoneNumber { get; }
        string OtherTelephoneNumber { get; }
        string OtherFaxNumber { get; }
        string PagerNumber { get; }
        string PrimaryTelephoneNumber { get; }
        string RadioTelephoneNumber { get; }
        string TelexNumber { get; }
        string TTYTDDTelephoneNumber { get; }
    }

    /// <summary>
    /// Outlook's enum also has appointment (1), task (3), journal (4), note (5), post (6) and
    /// distribution list (7) items.
    /// </summary>
    public enum OlItemType
    {
        olMailItem = 0,
        olContactItem = 2,
    }
}

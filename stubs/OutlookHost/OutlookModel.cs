// Stands in for Outlook's object model as the BRALEVEX add-in sees it through stubs/Office: Application,
// NameSpace, Explorers/Explorer/Selection, Inspector (with a Word editor's selection), folders and items,
// filled from a data file. Windows live in HostForms.cs; this part needs no window.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using Panel = System.Windows.Forms.Panel;
using DockStyle = System.Windows.Forms.DockStyle;
using Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
    public sealed class HostApplication : Application
    {
        readonly HostSession _session;
        readonly HostExplorers _explorers = new HostExplorers();
        HostExplorer _activeExplorer;
        HostInspector _activeInspector;

        public HostApplication(string userName, IList<HostFolder> folders)
        {
            _session = new HostSession(userName, folders);
        }

        // Data file: {"currentUser": "...", "folders": [{"name", "type": "mail"|"contacts", "items": [...], "folders": [...]}]};
        // a contact item has FullName, CompanyName and Outlook's telephone fields, a mail item Subject and Body.
        public static HostApplication Load(string path)
        {
            return Parse(File.ReadAllText(path));
        }

        public static HostApplication Parse(string json)
        {
            var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            var folders = new List<HostFolder>();
            foreach (Dictionary<string, object> folder in List(data, "folders")) folders.Add(ReadFolder(folder));
            return new HostApplication(Text(data, "currentUser"), folders);
        }

        public NameSpace Session { get { return _session; } }
        public Explorers Explorers { get { return _explorers; } }
        public IList<HostFolder> RootFolders { get { return _session.Roots; } }

        public Explorer ActiveExplorer() { return _activeExplorer; }
        public Inspector ActiveInspector() { return _activeInspector; }

        public HostExplorer OpenExplorer(HostFolder folder)
        {
            var explorer = new HostExplorer(folder);
            _explorers.List.Add(explorer);
            Activate(explorer);
            _explorers.RaiseNewExplorer(explorer);
            return explorer;
        }

        public void CloseExplorer(HostExplorer explorer)
        {
            explorer.RaiseClose();
            _explorers.List.Remove(explorer);
            if (_activeExplorer == explorer) _activeExplorer = _explorers.List.Count > 0 ? _explorers.List[_explorers.List.Count - 1] : null;
        }

        public HostInspector OpenInspector(object item)
        {
            var inspector = new HostInspector(item);
            Activate(inspector);
            return inspector;
        }

        public void CloseInspector(HostInspector inspector)
        {
            if (_activeInspector == inspector) _activeInspector = null;
        }

        // The window the user works in: an explorer, or an inspector while its window is active.
        public void Activate(object window)
        {
            _activeInspector = window as HostInspector;
            if (window is HostExplorer) _activeExplorer = (HostExplorer)window;
        }

        static HostFolder ReadFolder(Dictionary<string, object> data)
        {
            bool contacts = Text(data, "type") == "contacts";
            var folder = new HostFolder(Text(data, "name"), contacts ? OlItemType.olContactItem : OlItemType.olMailItem);
            foreach (Dictionary<string, object> item in List(data, "items"))
            {
                if (contacts)
                {
                    var fields = new Dictionary<string, string>();
                    foreach (var pair in item) fields[pair.Key] = Convert.ToString(pair.Value);
                    folder.ItemList.Add(new HostContact(fields));
                }
                else folder.ItemList.Add(new HostMail(Text(item, "Subject"), Text(item, "Body")));
            }
            foreach (Dictionary<string, object> child in List(data, "folders")) folder.Children.Add(ReadFolder(child));
            return folder;
        }

        static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) ? Convert.ToString(value) : string.Empty;
        }

        static System.Collections.IEnumerable List(Dictionary<string, object> data, string key)
        {
            object value;
            return data.TryGetValue(key, out value) && value is System.Collections.IEnumerable ? (System.Collections.IEnumerable)value : new object[0];
        }
    }

    public sealed class HostSession : NameSpace, Recipient
    {
        internal HostSession(string userName, IList<HostFolder> roots)
        {
            Name = userName;
            Roots = roots;
        }

        public string Name { get; private set; }
        public IList<HostFolder> Roots { get; private set; }
        public Recipient CurrentUser { get { return this; } }
        public Folders Folders { get { return new HostFolders(Roots); } }
    }

    public sealed class HostExplorers : Explorers
    {
        internal readonly List<HostExplorer> List = new List<HostExplorer>();

        public int Count { get { return List.Count; } }
        public Explorer this[object index] { get { return List[Convert.ToInt32(index) - 1]; } }
        public event ExplorersEvents_NewExplorerEventHandler NewExplorer;

        internal void RaiseNewExplorer(HostExplorer explorer)
        {
            var handler = NewExplorer;
            if (handler != null) handler(explorer);
        }
    }

    public sealed class HostExplorer : Explorer
    {
        public HostExplorer(HostFolder folder)
        {
            CurrentFolder = folder;
            Frame = new Panel { Dock = DockStyle.Fill };
        }

        public HostFolder CurrentFolder { get; set; }
        public readonly List<object> SelectedItems = new List<object>();
        public readonly List<HostTaskPane> TaskPanes = new List<HostTaskPane>();

        // The window's client area: the explorer window puts its lists here, task panes dock at its side.
        public Panel Frame { get; private set; }

        public Selection Selection { get { return new HostItems(new List<object>(SelectedItems)); } }
        public event ExplorerEvents_10_CloseEventHandler Close;

        internal void RaiseClose()
        {
            var handler = Close;
            if (handler != null) handler();
        }
    }

    public sealed class HostInspector : Inspector
    {
        public HostInspector(object item)
        {
            CurrentItem = item;
            SelectedText = () => string.Empty;
        }

        public object CurrentItem { get; private set; }
        public Func<string> SelectedText { get; set; }
        public bool IsWordMail() { return CurrentItem is MailItem; }
        public object WordEditor { get { return IsWordMail() ? new WordEditorSelection(this) : null; } }
    }

    // Stands in for Word's document behind Inspector.WordEditor: Application.Selection.Text is the text selected in the inspector.
    public sealed class WordEditorSelection
    {
        readonly HostInspector _inspector;

        internal WordEditorSelection(HostInspector inspector) { _inspector = inspector; }

        public object Application { get { return this; } }
        public object Selection { get { return this; } }
        /// <summary>
        /// With nothing selected this gives an empty string, whereas Word's Selection.Text for a
        /// collapsed selection gives the character after the insertion point.
        /// </summary>
        public string Text { get { return _inspector.SelectedText(); } }
    }

    public sealed class HostFolder : MAPIFolder
    {
        public HostFolder(string name, OlItemType itemType)
        {
            Name = name;
            DefaultItemType = itemType;
        }

        public string Name { get; private set; }
        public OlItemType DefaultItemType { get; private set; }
        public readonly List<HostFolder> Children = new List<HostFolder>();
        public readonly List<object> ItemList = new List<object>();
        public Folders Folders { get { return new HostFolders(Children); } }
        public Items Items { get { return new HostItems(ItemList); } }
    }

    public sealed class HostFolders : Folders
    {
        readonly IList<HostFolder> _list;

        internal HostFolders(IList<HostFolder> list) { _list = list; }

        public int Count { get { return _list.Count; } }
        /// <summary>
        /// Outlook's Folders also accept a folder name as index; here a name makes Convert.ToInt32
        /// throw FormatException, and an index outside 1..Count throws ArgumentOutOfRangeException
        /// where Outlook raises a COMException.
        /// </summary>
        public MAPIFolder this[object index] { get { return _list[Convert.ToInt32(index) - 1]; } }
    }

    // Outlook's one-based Items and Selection collections.
    public sealed class HostItems : Items, Selection
    {
        readonly IList<object> _list;

        internal HostItems(IList<object> list) { _list = list; }

        public int Count { get { return _list.Count; } }
        /// <summary>
        /// Outlook's Items also accept a string matched against the default property; here a string
        /// makes Convert.ToInt32 throw FormatException, and an index outside 1..Count throws
        /// ArgumentOutOfRangeException instead of Outlook's COMException.
        /// </summary>
        public object this[object index] { get { return _list[Convert.ToInt32(index) - 1]; } }
    }

    public sealed class HostMail : MailItem
    {
        public HostMail(string subject, string body)
        {
            Subject = subject;
            Body = body;
        }

        public string Subject { get; private set; }
        public string Body { get; private set; }
        public override string ToString() { return Subject; }
    }

    public sealed class HostContact : ContactItem
    {
        readonly Dictionary<string, string> _fields;

        public HostContact(Dictionary<string, string> fields) { _fields = fields; }

        public IEnumerable<KeyValuePair<string, string>> Fields { get { return _fields; } }

        string F(string name)
        {
            string value;
            return _fields.TryGetValue(name, out value) ? value : string.Empty;
        }

        public string FullName { get { return F("FullName"); } }
        public string CompanyName { get { return F("CompanyName"); } }
        public string AssistantTelephoneNumber { get { return F("AssistantTelephoneNumber"); } }
        public string BusinessTelephoneNumber { get { return F("BusinessTelephoneNumber"); } }
        public string Business2TelephoneNumber { get { return F("Business2TelephoneNumber"); } }
        public string BusinessFaxNumber { get { return F("BusinessFaxNumber"); } }
        public string CallbackTelephoneNumber { get { return F("CallbackTelephoneNumber"); } }
        public string CarTelephoneNumber { get { return F("CarTelephoneNumber"); } }
        public string CompanyMainTelephoneNumber { get { return F("CompanyMainTelephoneNumber"); } }
        public string HomeTelephoneNumber { get { return F("HomeTelephoneNumber"); } }
        public string Home2TelephoneNumber { get { return F("Home2TelephoneNumber"); } }
        public string HomeFaxNumber { get { return F("HomeFaxNumber"); } }
        public string ISDNNumber { get { return F("ISDNNumber"); } }
        public string MobileTelephoneNumber { get { return F("MobileTelephoneNumber"); } }
        public string OtherTelephoneNumber { get { return F("OtherTelephoneNumber"); } }
        public string OtherFaxNumber { get { return F("OtherFaxNumber"); } }
        public string PagerNumber { get { return F("PagerNumber"); } }
        public string PrimaryTelephoneNumber { get { return F("PrimaryTelephoneNumber"); } }
        public string RadioTelephoneNumber { get { return F("RadioTelephoneNumber"); } }
        public string TelexNumber { get { return F("TelexNumber"); } }
        public string TTYTDDTelephoneNumber { get { return F("TTYTDDTelephoneNumber"); } }
        public override string ToString() { return string.IsNullOrEmpty(CompanyName) ? FullName : FullName + " (" + CompanyName + ")"; }
    }
}

// Stands in for Outlook.exe: loads the BRALEVEX add-in from its ProgId and drives it through the lifecycle
// Outlook runs (OnConnection, CTPFactoryAvailable, OnStartupComplete, ..., OnBeginShutdown, OnDisconnection).
// Start: mono OutlookHost.exe [data.json]   (default: sample-data.json beside the program)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BRALEVEX.OutlookAddin.Com;
using Microsoft.Office.Core;
using Forms = System.Windows.Forms;

namespace OutlookHost
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-data.json");
            Forms.Application.EnableVisualStyles();
            new OutlookSession(HostApplication.Load(path)).Run();
        }
    }

    public sealed class OutlookSession : Forms.ApplicationContext
    {
        public const string AddInProgId = "BRALEVEX.OutlookAddin";
        readonly HostApplication _application;
        readonly Dictionary<string, HostRibbon> _itemRibbons = new Dictionary<string, HostRibbon>();
        object _addIn;
        HostRibbon _explorerRibbon;
        int _windows;

        public OutlookSession(HostApplication application)
        {
            _application = application;
        }

        public void Run()
        {
            _addIn = ComRegistry.Create(AddInProgId);
            var extensibility = (IDTExtensibility2)_addIn;
            Array custom = new object[0];
            // Passes the add-in object itself as the AddInInst argument, whereas Office passes a
            // COMAddIn object that describes the add-in.
            extensibility.OnConnection(_application, ExtConnectMode.Startup, _addIn, ref custom);
            var consumer = _addIn as ICustomTaskPaneConsumer;
            if (consumer != null) consumer.CTPFactoryAvailable(new HostTaskPaneFactory());
            _explorerRibbon = new HostRibbon(_addIn, "Microsoft.Outlook.Explorer");
            OpenExplorerWindow();
            extensibility.OnStartupComplete(ref custom);
            Forms.Application.Run(this);
            extensibility.OnBeginShutdown(ref custom);
            extensibility.OnDisconnection(ExtDisconnectMode.HostShutdown, ref custom);
        }

        internal void OpenExplorerWindow()
        {
            HostFolder folder = _application.RootFolders.FirstOrDefault();
            while (folder != null && folder.ItemList.Count == 0 && folder.Children.Count > 0) folder = folder.Children[0];
            HostExplorer explorer = _application.OpenExplorer(folder);
            var form = new ExplorerForm(this, _application, explorer, _explorerRibbon);
            form.FormClosed += delegate { _application.CloseExplorer(explorer); };
            Show(form);
        }

        internal void OpenInspectorWindow(object item)
        {
            string ribbonId = item is HostContact ? "Microsoft.Outlook.Contact" : "Microsoft.Outlook.Mail.Read";
            HostRibbon ribbon;
            if (!_itemRibbons.TryGetValue(ribbonId, out ribbon))
            {
                ribbon = new HostRibbon(_addIn, ribbonId);
                _itemRibbons[ribbonId] = ribbon;
            }
            Show(new InspectorForm(_application, _application.OpenInspector(item), ribbon));
        }

        // Outlook runs on while any of its windows is open, explorer or item window, and ends with the last one.
        void Show(Forms.Form form)
        {
            _windows++;
            form.FormClosed += delegate { if (--_windows == 0) ExitThread(); };
            form.Show();
        }
    }
}

// Stands in for the parts of Office that Outlook lends its add-ins: the ProgId lookup in the registry,
// custom task panes (ICTPFactory, CustomTaskPane) and the Fluent UI host that reads an add-in's customUI XML
// and calls its callbacks by name, as Office does through IDispatch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace OutlookHost
{
    // HKCR\<ProgId>\CLSID as RegAsm /codebase writes it: here the registered assemblies are searched for the class with that [ProgId].
    public static class ComRegistry
    {
        static readonly string[] RegisteredAssemblies = { "BRALEVEX.OutlookAddin" };

        public static object Create(string progId)
        {
            foreach (string name in RegisteredAssemblies)
            {
                Type[] types;
                try { types = Assembly.Load(name).GetTypes(); }
                catch (ReflectionTypeLoadException exception) { types = exception.Types; }
                foreach (Type type in types.Where(t => t != null))
                {
                    var attribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                    if (attribute != null && attribute.Value == progId) return Activator.CreateInstance(type);
                }
            }
            throw new COMException("Klasse nicht registriert: " + progId, unchecked((int)0x80040154));
        }
    }

    public sealed class HostTaskPaneFactory : ICTPFactory
    {
        public CustomTaskPane CreateCTP(string ctpAxId, string ctpTitle, object ctpParentWindow)
        {
            var explorer = ctpParentWindow as HostExplorer;
            // Outlook also takes an Inspector as parent window; here anything but a HostExplorer
            // throws ArgumentException.
            if (explorer == null) throw new ArgumentException("Kein Outlook-Fenster.", "ctpParentWindow");
            var pane = new HostTaskPane(explorer, ctpTitle, (Control)ComRegistry.Create(ctpAxId));
            explorer.TaskPanes.Add(pane);
            return pane;
        }
    }

    // A pane docked at the side of its explorer window's frame, with a splitter so the user can change its width.
    public sealed class HostTaskPane : CustomTaskPane
    {
        readonly HostExplorer _explorer;
        readonly Control _control;
        readonly Panel _panel = new Panel { Dock = DockStyle.Right, Width = 300, Visible = false };
        readonly Splitter _splitter = new Splitter { Dock = DockStyle.Right, Visible = false, MinExtra = 200 };
        bool _visible;
        MsoCTPDockPosition _dockPosition = MsoCTPDockPosition.msoCTPDockPositionRight;

        internal HostTaskPane(HostExplorer explorer, string title, Control control)
        {
            _explorer = explorer;
            _control = control;
            control.Dock = DockStyle.Fill;
            _panel.Controls.Add(control);
            _panel.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 22, TextAlign = System.Drawing.ContentAlignment.MiddleLeft });
            explorer.Frame.Controls.Add(_splitter);
            explorer.Frame.Controls.Add(_panel);
        }

        public object ContentControl { get { return _control; } }

        public bool Visible
        {
            get { return _visible; }
            // Office's pane has a close button that hides it and raises VisibleStateChange; this
            // pane has only a title label, so the event fires only from this setter.
            set
            {
                if (_visible == value) return;
                _visible = value;
                _panel.Visible = value;
                _splitter.Visible = value;
                Raise(VisibleStateChange);
            }
        }

        public int Width
        {
            get { return _panel.Width; }
            set { _panel.Width = value; }
        }

        public MsoCTPDockPosition DockPosition
        {
            get { return _dockPosition; }
            set
            {
                if (_dockPosition == value) return;
                _dockPosition = value;
                _panel.Dock = _splitter.Dock = value == MsoCTPDockPosition.msoCTPDockPositionLeft ? DockStyle.Left : DockStyle.Right;
                Raise(DockPositionStateChange);
            }
        }

        /// <summary>
        /// The value is stored only; Office uses it to limit where the user may drag the pane, and
        /// this pane cannot be dragged at all.
        /// </summary>
        public MsoCTPDockPositionRestrict DockPositionRestrict { get; set; }

        public void Delete()
        {
            _explorer.TaskPanes.Remove(this);
            _explorer.Frame.Controls.Remove(_panel);
            _explorer.Frame.Controls.Remove(_splitter);
            _panel.Dispose();
            _splitter.Dispose();
        }

        public event CustomTaskPaneEventHandler VisibleStateChange;
        public event CustomTaskPaneEventHandler DockPositionStateChange;

        void Raise(CustomTaskPaneEventHandler handler)
        {
            if (handler != null) handler(this);
        }
    }

    public sealed class HostRibbonControl : IRibbonControl
    {
        internal HostRibbonControl(XElement element)
        {
            Id = (string)element.Attribute("id");
            Tag = (string)element.Attribute("tag");
            Label = (string)element.Attribute("label");
            OnAction = (string)element.Attribute("onAction");
            GetPressed = (string)element.Attribute("getPressed");
            GetImage = (string)element.Attribute("getImage");
        }

        public string Id { get; private set; }
        public string Tag { get; private set; }
        public string Label { get; private set; }
        public string OnAction { get; private set; }
        public string GetPressed { get; private set; }
        public string GetImage { get; private set; }
        public bool Pressed { get; internal set; }
    }

    // One customUI document of the add-in (one ribbon id): its toggle buttons and its context-menu entries by menu idMso.
    public sealed class HostRibbon : IRibbonUI
    {
        readonly object _addIn;

        public HostRibbon(object addIn, string ribbonId)
        {
            _addIn = addIn;
            Toggles = new List<HostRibbonControl>();
            ContextMenus = new Dictionary<string, List<HostRibbonControl>>();
            string xml = ((IRibbonExtensibility)addIn).GetCustomUI(ribbonId);
            if (string.IsNullOrEmpty(xml)) return;
            XElement root = XElement.Parse(xml);
            // Only toggleButton elements and button elements whose parent is a contextMenu are
            // kept; Office also builds plain buttons, menus and groups and honours getLabel,
            // getVisible and getEnabled, which are ignored here.
            foreach (XElement element in root.Descendants())
            {
                if (element.Name.LocalName == "toggleButton")
                {
                    Toggles.Add(new HostRibbonControl(element));
                }
                else if (element.Name.LocalName == "button" && element.Parent.Name.LocalName == "contextMenu")
                {
                    string menu = (string)element.Parent.Attribute("idMso");
                    if (!ContextMenus.ContainsKey(menu)) ContextMenus[menu] = new List<HostRibbonControl>();
                    ContextMenus[menu].Add(new HostRibbonControl(element));
                }
            }
            foreach (HostRibbonControl toggle in Toggles) toggle.Pressed = AskPressed(toggle);
            string onLoad = (string)root.Attribute("onLoad");
            if (onLoad != null) Call(onLoad, this);
        }

        public List<HostRibbonControl> Toggles { get; private set; }
        public Dictionary<string, List<HostRibbonControl>> ContextMenus { get; private set; }
        public event Action<HostRibbonControl> Changed;

        public void InvalidateControl(string controlId)
        {
            foreach (HostRibbonControl toggle in Toggles.Where(t => t.Id == controlId))
            {
                toggle.Pressed = AskPressed(toggle);
                var handler = Changed;
                if (handler != null) handler(toggle);
            }
        }

        public void Toggle(HostRibbonControl toggle)
        {
            toggle.Pressed = !toggle.Pressed;
            Call(toggle.OnAction, toggle, toggle.Pressed);
        }

        public void Click(HostRibbonControl button)
        {
            Call(button.OnAction, button);
        }

        public object Image(HostRibbonControl control)
        {
            return control.GetImage == null ? null : Call(control.GetImage, control);
        }

        bool AskPressed(HostRibbonControl toggle)
        {
            return toggle.GetPressed != null && (bool)Call(toggle.GetPressed, toggle);
        }

        object Call(string name, params object[] args)
        {
            // A callback's exception comes out of InvokeMember as TargetInvocationException and
            // reaches the caller; Office ignores failing callbacks unless showing add-in UI errors
            // is turned on.
            return _addIn.GetType().InvokeMember(name, BindingFlags.InvokeMethod | BindingFlags.Public | BindingFlags.Instance, null, _addIn, args);
        }
    }
}

/*
 * Stand-in for the WebView2 browser control (Microsoft.Web.WebView2), whose browser runtime does
 * not exist on this OS. It renders nothing: each window's page is replaced by lines on the
 * program's standard streams, named by the virtual host that the window mapped.
 *   out: "<host> navigate <url>" for Navigate, "<host> post <json>" for PostWebMessageAsJson.
 *   in:  "<host> message <json>" as if the page had posted that JSON, "<host> newwindow <url>" as a
 *        popup request, "<host> fullscreen on|off" as the page entering or leaving fullscreen.
 * Events are raised on the window's UI thread. Lines for a window that is closed or not there are
 * ignored, and the end of input leaves the program running. Compiled in on every OS but Windows.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { WebMessageAsJson = json; }

        public string WebMessageAsJson { get; private set; }

        // Like the real one, throws unless the page posted a string.
        public string TryGetWebMessageAsString()
        {
            var s = new JavaScriptSerializer().DeserializeObject(WebMessageAsJson) as string;
            if (s == null) throw new ArgumentException("The message is not a string.");
            return s;
        }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }

        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2
    {
        static readonly Dictionary<string, CoreWebView2> byHost = new Dictionary<string, CoreWebView2>();
        readonly Control owner;
        string host;

        // One reader for the whole program, started with the first browser.
        static CoreWebView2()
        {
            new Thread(Read) { IsBackground = true }.Start();
        }

        internal CoreWebView2(Control owner)
        {
            this.owner = owner;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath,
            CoreWebView2HostResourceAccessKind accessKind)
        {
            host = hostName;
            lock (byHost) byHost[hostName] = this;
        }

        public void Navigate(string uri) { Say("navigate " + uri); }

        public void PostWebMessageAsJson(string webMessageAsJson) { Say("post " + webMessageAsJson); }

        void Say(string line)
        {
            Console.Out.WriteLine(host + " " + line);
            Console.Out.Flush();
        }

        static void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                var parts = line.Split(new[] { ' ' }, 3);
                if (parts.Length < 3) continue;
                CoreWebView2 core;
                lock (byHost) byHost.TryGetValue(parts[0], out core);
                if (core == null || core.owner.IsDisposed || !core.owner.IsHandleCreated) continue;
                // The window may close between the check and the call.
                try { core.owner.BeginInvoke((Action)(() => core.Raise(parts[1], parts[2]))); }
                catch (InvalidOperationException) { }
            }
        }

        void Raise(string verb, string arg)
        {
            if (owner.IsDisposed) return;
            switch (verb)
            {
                case "message":
                    WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(arg));
                    break;
                case "newwindow":
                    NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(arg));
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = arg == "on";
                    ContainsFullScreenElementChanged?.Invoke(this, null);
                    break;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        // No page is drawn, so the control shows this colour.
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}

// Stand-in for WebView2 (Microsoft.Web.WebView2.WinForms / .Core), which cannot run on Linux: a plain
// WinForms control with only the members DashboardForm uses. It renders no page: it shows the last
// message the form posted, and a person types a message the page would post (such as
// {"cmd":"startBridge","key":"calculix-2.20"}) and sends it, which raises WebMessageReceived.
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public sealed class WebView2 : UserControl
    {
        private readonly TextBox _posted = new() { Multiline = true, WordWrap = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, Name = "posted" };
        private readonly TextBox _message = new() { Dock = DockStyle.Fill, Name = "message" };
        private readonly Button _send = new() { Text = "Send", Dock = DockStyle.Right, Name = "send" };

        public WebView2()
        {
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 28 };
            bottom.Controls.Add(_message);
            bottom.Controls.Add(_send);
            Controls.Add(_posted);
            Controls.Add(bottom);
            _send.Click += (_, _) => CoreWebView2?.RaiseWebMessage(_message.Text);
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        /// <summary>
        /// The environment is ignored and the call completes at once, unlike WebView2, which starts
        /// its browser process asynchronously.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this, message => _posted.Text = message);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        /// <summary>
        /// Both folder arguments are ignored. No browser environment is created.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null) =>
            Task.FromResult(new CoreWebView2Environment());
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() => _message;
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs;

    public sealed class CoreWebView2
    {
        private readonly Control _owner;
        private readonly Action<string> _show;

        internal CoreWebView2(Control owner, Action<string> show) { _owner = owner; _show = show; }

        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        /// <summary>The page is not rendered; navigation completes on the UI loop's next turn.</summary>
        public void NavigateToString(string htmlContent) =>
            _owner.BeginInvoke(new Action(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs())));

        /// <summary>
        /// The text is shown in the control, not delivered to any page script.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString) => _show(webMessageAsString);

        internal void RaiseWebMessage(string message) => WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }
}

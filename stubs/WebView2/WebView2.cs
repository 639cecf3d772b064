/*
 * Stand-in for the WebView2 control of the Microsoft.Web.WebView2 package. The real control needs
 * the Edge WebView2 runtime of Windows (WebView2Loader.dll), which these machines do not have, and a
 * browser engine is not rebuilt here: this plain control shows the text of the page that its
 * CoreWebView2 fetched. It has only the members that FormMonitor uses.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control, ISupportInitialize
{
    private readonly TextBox _page = new()
    {
        Multiline = true,
        Dock = DockStyle.Fill,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        BorderStyle = BorderStyle.None
    };

    public WebView2()
    {
        Controls.Add(_page);
    }

    public bool AllowExternalDrop { get; set; }
    public object? CreationProperties { get; set; }
    public double ZoomFactor { get; set; } = 1D;

    public Color DefaultBackgroundColor
    {
        get => _page.BackColor;
        set => _page.BackColor = value;
    }

    /// <summary>
    /// The address of the page shown; set by CoreWebView2 once a page has loaded.
    /// </summary>
    public Uri? Source { get; internal set; }

    /// <summary>
    /// Null until EnsureCoreWebView2Async has run.
    /// </summary>
    public CoreWebView2? CoreWebView2 { get; private set; }

    /// <summary>
    /// Completes later, as the real control does, so that its caller goes on after the form is shown.
    /// </summary>
    public async Task EnsureCoreWebView2Async()
    {
        await Task.Yield();
        CoreWebView2 ??= new CoreWebView2(this);
    }

    /// <summary>
    /// The page fills the control; its size is also set here, since Mono does not lay out the
    /// docked page when the control is sized before it has a parent.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        _page.Size = ClientSize;
    }

    public void Reload()
    {
        if (Source != null)
            CoreWebView2?.Navigate(Source.ToString());
    }

    /// <summary>
    /// Shows the page's text: scripts and styles are dropped, every tag ends a line.
    /// </summary>
    internal void ShowPage(string html)
    {
        var text = Regex.Replace(html ?? "", @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]*>", "\n"));
        _page.Text = string.Join(Environment.NewLine, text.Split('\n').Select(line => line.Trim()).Where(line => line.Length > 0));
    }

    public void BeginInit()
    {
    }

    public void EndInit()
    {
    }
}

/*
 * Stand-in for CoreWebView2 of the Microsoft.Web.WebView2 package (see WebView2.cs for why). It
 * fetches a page with HttpClient, follows redirects as new navigations and raises the events that
 * FormMonitor handles, on the thread that called Navigate. It runs no script: ExecuteScriptAsync
 * answers "null", CallDevToolsProtocolMethodAsync "{}", and ProcessFailed is never raised.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false });
    private readonly WinForms.WebView2 _owner;

    internal CoreWebView2(WinForms.WebView2 owner)
    {
        _owner = owner;
    }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2WebResourceResponseReceivedEventArgs>? WebResourceResponseReceived;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;
    public event EventHandler<CoreWebView2DOMContentLoadedEventArgs>? DOMContentLoaded;

    public void Navigate(string uri)
    {
        _ = NavigateAsync(uri);
    }

    public void NavigateToString(string htmlContent)
    {
        // Shows the HTML at once and leaves Source unchanged, raising neither NavigationStarting
        // nor NavigationCompleted, which the real control raises for this navigation too.
        _owner.ShowPage(htmlContent);
    }

    public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");

    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => Task.FromResult("{}");

    private async Task NavigateAsync(string uri)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
            return;

        HttpResponseMessage response;
        string html;
        try
        {
            response = await Client.GetAsync(uri);
            html = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Any failure other than a timeout, including an invalid address, is reported as
            // CannotConnect, where the real control reports many finer error statuses.
            var status = ex is TaskCanceledException ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.CannotConnect;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(false, status));
            return;
        }

        using (response)
        {
            var statusCode = (int)response.StatusCode;
            // Raised once for the page request only, whereas the real control also raises it for
            // each subresource the page loads.
            WebResourceResponseReceived?.Invoke(this, new CoreWebView2WebResourceResponseReceivedEventArgs(uri, statusCode));
            if (statusCode >= 300 && statusCode < 400 && response.Headers.Location != null)
            {
                Navigate(new Uri(new Uri(uri), response.Headers.Location).ToString());
                return;
            }

            _owner.Source = new Uri(uri);
            _owner.ShowPage(html);
            DOMContentLoaded?.Invoke(this, new CoreWebView2DOMContentLoadedEventArgs());
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(statusCode < 400, CoreWebView2WebErrorStatus.Unknown));
        }
    }
}

public enum CoreWebView2WebErrorStatus
{
    Unknown,
    CannotConnect,
    Timeout
}

public enum CoreWebView2ProcessFailedKind
{
    BrowserProcessExited
}

public class CoreWebView2NavigationStartingEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Cancel { get; set; }
}

public class CoreWebView2WebResourceRequest(string uri)
{
    public string Uri { get; } = uri;
}

public class CoreWebView2WebResourceResponse(int statusCode)
{
    public int StatusCode { get; } = statusCode;
}

public class CoreWebView2WebResourceResponseReceivedEventArgs(string uri, int statusCode) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = new(uri);
    public CoreWebView2WebResourceResponse Response { get; } = new(statusCode);
}

public class CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus) : EventArgs
{
    public bool IsSuccess { get; } = isSuccess;
    public CoreWebView2WebErrorStatus WebErrorStatus { get; } = webErrorStatus;
}

public class CoreWebView2ProcessFailedEventArgs : EventArgs
{
    public CoreWebView2ProcessFailedKind ProcessFailedKind { get; }
}

public class CoreWebView2DOMContentLoadedEventArgs : EventArgs
{
}

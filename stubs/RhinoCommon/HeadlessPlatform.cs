// Stand-in for the Eto platform that Rhino provides (none is served): one generic handler serves
// every Eto handler interface and keeps its property values. Work runs on the host's UI loop; a
// web view fetches its page over HTTP, prints what it navigates to and the scripts it runs, and
// takes page messages from the host; file and folder dialogs take the host's queued answers.
using System.Collections.Concurrent;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.Runtime
{
    internal sealed class HeadlessPlatform : Platform
    {
        private static readonly HttpClient Http = new();
        private static readonly ConcurrentDictionary<int, WebView> WebViews = new();
        private static readonly ConcurrentQueue<string> Answers = new();
        private static int _lastWebView;

        public override string ID => "Headless";

        public HeadlessPlatform()
        {
            foreach (Type type in typeof(Widget).Assembly.GetTypes()
                .Where(type => type.IsInterface && typeof(Widget.IHandler).IsAssignableFrom(type)))
                Add(type, () => DispatchProxy.Create(type, typeof(Handler)));
        }

        /// <summary>The answer to the next file or folder dialog.</summary>
        internal static void Choose(string path) => Answers.Enqueue(path);

        /// <summary>The page in web view number posts message, as window.eto.postMessage would.</summary>
        internal static void Deliver(int number, string message)
        {
            if (!WebViews.TryGetValue(number, out WebView? web)) throw new ArgumentException($"There is no web view {number}.");
            Callback<WebView.ICallback>(web).OnMessageReceived(web, new WebViewMessageEventArgs(message));
        }

        /// <summary>
        /// RHINOHOST_SITE="https://origin=http://address" fetches that origin's pages from an
        /// address on this machine instead; the web view keeps the original URL.
        /// </summary>
        private static Uri Fetched(Uri url)
        {
            string[] site = (Environment.GetEnvironmentVariable("RHINOHOST_SITE") ?? "").Split('=', 2);
            return site.Length == 2 && url.AbsoluteUri.StartsWith(site[0], StringComparison.OrdinalIgnoreCase)
                ? new Uri(site[1] + url.AbsoluteUri[site[0].Length..]) : url;
        }

        private static T Callback<T>(Widget widget) => (T)((ICallbackSource)widget).Callback;

        public class Handler : DispatchProxy
        {
            private readonly Dictionary<string, object?> _values = [];
            private int _number;
            private int _navigation;

            protected override object? Invoke(MethodInfo? method, object?[]? args)
            {
                string name = method!.Name;
                if (name.StartsWith("set_"))
                {
                    _values[name[4..]] = args![0];
                    if (name == "set_Url" && this is WebView.IHandler) Navigate((Uri?)args[0]);
                    return null;
                }
                if (name.StartsWith("get_") && _values.TryGetValue(name[4..], out object? value)) return value;
                switch (name)
                {
                    case "Invoke" or "AsyncInvoke" when args![0] is Action action:
                        if (name == "Invoke") UiLoop.Invoke(action); else UiLoop.Post(action);
                        return null;
                    case "ExecuteScript":
                        Console.WriteLine($"[web {_number}] {((string)args![0]!).Replace('\n', ' ')}");
                        return "";
                    case "Reload":
                        Navigate(_values.GetValueOrDefault("Url") as Uri);
                        return null;
                    case "ShowDialog":
                        if (!Answers.TryDequeue(out string? answer)) return DialogResult.Cancel;
                        _values[this is SelectFolderDialog.IHandler ? "Directory" : "FileName"] = answer;
                        return DialogResult.Ok;
                }
                return method.ReturnType.IsValueType && method.ReturnType != typeof(void)
                    ? Activator.CreateInstance(method.ReturnType) : null;
            }

            /// <summary>
            /// DocumentLoading for the main frame (a cancel stops here), then DocumentLoaded once
            /// the page answers 200.
            /// </summary>
            private void Navigate(Uri? url)
            {
                if (url is null || _values.GetValueOrDefault("Widget") is not WebView web) return;
                if (_number == 0) WebViews[_number = Interlocked.Increment(ref _lastWebView)] = web;
                int navigation = ++_navigation;
                Console.WriteLine($"[web {_number}] {url}");
                WebViewLoadingEventArgs loading = new(url, true);
                Callback<WebView.ICallback>(web).OnDocumentLoading(web, loading);
                if (loading.Cancel) return;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        using HttpResponseMessage response = await Http.GetAsync(Fetched(url));
                        if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new HttpRequestException($"HTTP {(int)response.StatusCode}");
                        UiLoop.Post(() =>
                        {
                            if (navigation == _navigation) Callback<WebView.ICallback>(web).OnDocumentLoaded(web, new(url));
                        });
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"[web {_number}] could not load {url}: {exception.Message}");
                    }
                });
            }
        }
    }
}

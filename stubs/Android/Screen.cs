// Stand-in for the Android device's main thread, screen and touch: a main loop that runs posted work
// and awaits on one thread, and a console screen that prints each page that shows, alerts, web-view
// loads and notifications, and takes one action a line:
//   show | tap NAME | type NAME TEXT | back | link NAME URL | accept | cancel
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace StandIn
{
    /// <summary>The device's main thread: runs posted work in order; awaits on it come back to it.</summary>
    public sealed class MainLoop : SynchronizationContext
    {
        private readonly BlockingCollection<Action> mQueue = new BlockingCollection<Action>();
        private readonly List<Task> mTracked = new List<Task>();
        private readonly Thread mThread;
        private volatile bool mRunning;
        private DateTime mLastWork = DateTime.UtcNow;

        public MainLoop()
        {
            // timers and page loads run on the pool: enough threads that none of them waits for one
            ThreadPool.SetMinThreads(32, 32);
            mThread = new Thread(Run) { IsBackground = true, Name = "main" };
            mThread.Start();
        }

        public bool IsMainThread => Thread.CurrentThread == mThread;

        private void Run()
        {
            SetSynchronizationContext(this);
            foreach (Action action in mQueue.GetConsumingEnumerable())
            {
                mRunning = true;
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    // A failing action is printed and the loop goes on; on Android an exception
                    // left unhandled on the main thread ends the app.
                    Screen.Print("error: " + e);
                }
                mLastWork = DateTime.UtcNow;
                mRunning = false;
            }
        }

        public void Post(Action action)
        {
            try
            {
                // Work posted after Stop is dropped silently, where Android's Handler.post returns
                // false once its looper has quit.
                mQueue.Add(action);
            }
            catch (InvalidOperationException)
            {
                // the run has ended
            }
        }

        public override void Post(SendOrPostCallback d, object state) { Post(() => d(state)); }

        /// <summary>Runs the action on the main loop and waits for it; its exception is thrown here.</summary>
        public void Invoke(Action action)
        {
            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                done.Wait();
            }
            if (error != null)
            {
                throw error;
            }
        }

        /// <summary>Background work (page loads, services) that counts as busy until it ends.</summary>
        public void Track(Task task)
        {
            lock (mTracked)
            {
                mTracked.Add(task);
            }
        }

        /// <summary>Waits until nothing is queued, running or tracked and the loop has been quiet a moment.</summary>
        public void WaitIdle()
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < deadline)
            {
                bool tracked;
                lock (mTracked)
                {
                    mTracked.RemoveAll(t => t.IsCompleted);
                    tracked = mTracked.Count > 0;
                }
                if (!tracked && mQueue.Count == 0 && !mRunning && (DateTime.UtcNow - mLastWork).TotalMilliseconds > 300)
                {
                    return;
                }
                Thread.Sleep(20);
            }
        }

        public void Stop() { mQueue.CompleteAdding(); }
    }

    /// <summary>The device's screen and touch, on the console.</summary>
    public sealed class Screen
    {
        private static readonly object sAlertSubscriber = new object();

        private readonly List<Page> mStack = new List<Page>();
        private readonly Queue<AlertArguments> mAlerts = new Queue<AlertArguments>();
        private readonly Dictionary<WebView, WebViewDriver> mWebViews = new Dictionary<WebView, WebViewDriver>();

        public static Screen Current { get; private set; }

        public MainLoop Loop { get; } = new MainLoop();

        public List<string> Lines { get; } = new List<string>();

        public Application App { get; private set; }

        public bool Closed { get; private set; }

        /// <summary>The page that takes the touches: the top modal, else the root (a NavigationPage's current page).</summary>
        public Page TopPage
        {
            get
            {
                Page top = mStack.LastOrDefault();
                return top is NavigationPage navigation ? navigation.CurrentPage : top;
            }
        }

        public static void Print(string line)
        {
            Console.WriteLine(line);
            Screen screen = Current;
            if (screen != null)
            {
                lock (screen.Lines)
                {
                    screen.Lines.Add(line);
                }
            }
        }

        /// <summary>Starts an activity on a fresh device screen, as Android starts an app, and waits until it settles.</summary>
        public static Screen Launch(Type activityType)
        {
            Current?.Loop.Stop();
            Screen screen = Current = new Screen();
            Print("launch: " + activityType.FullName);
            screen.Loop.Invoke(() => ((Android.App.Activity)Activator.CreateInstance(activityType)).Create(null));
            screen.Loop.WaitIdle();
            return screen;
        }

        /// <summary>Called by LoadApplication: shows the app's main page and follows its root and modal changes.</summary>
        public void Load(Application app)
        {
            App = app;
            MessagingCenter.Unsubscribe<Page, AlertArguments>(sAlertSubscriber, Page.AlertSignalName);
            MessagingCenter.Subscribe<Page, AlertArguments>(sAlertSubscriber, Page.AlertSignalName, (page, alert) => Current.ShowAlert(alert));
            app.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                {
                    mStack.ForEach(p => p.SendDisappearing());
                    mStack.Clear();
                    Show(app.MainPage);
                }
            };
            app.ModalPushed += (s, e) =>
            {
                mStack.Last().SendDisappearing();
                Show(e.Modal);
            };
            app.ModalPopped += (s, e) =>
            {
                mStack.Remove(e.Modal);
                e.Modal.SendDisappearing();
                Print("page: " + TopPage.GetType().Name);
                mStack.Last().SendAppearing();
            };
            Show(app.MainPage);
            app.SendStart();
        }

        public void Close()
        {
            if (!Closed)
            {
                Closed = true;
                Print("app closed");
            }
        }

        private void Show(Page page)
        {
            mStack.Add(page);
            Print("page: " + TopPage.GetType().Name);
            Enable(page);
            page.SendAppearing();
        }

        private void Enable(Element element)
        {
            if (element is VisualElement visual)
            {
                visual.IsPlatformEnabled = true;
            }
            if (element is WebView webView && !mWebViews.ContainsKey(webView))
            {
                mWebViews[webView] = new WebViewDriver(Loop, webView);
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Enable(child);
            }
        }

        private void ShowAlert(AlertArguments alert)
        {
            mAlerts.Enqueue(alert);
            Print("alert: " + alert.Title + ": " + alert.Message + " [" + string.Join("/", new[] { alert.Accept, alert.Cancel }.Where(b => b != null)) + "]");
        }

        /// <summary>Does one action of the console once the app has settled, and waits until it settles again.</summary>
        public void Do(string line)
        {
            Loop.WaitIdle();
            Act(line);
            Loop.WaitIdle();
        }

        /// <summary>Does one action of the console on the main loop at once, whatever the app is doing.</summary>
        public void Act(string line)
        {
            Print("> " + line);
            Loop.Invoke(() => Touch(line.Trim().Split(' ', 3)));
        }

        private void Touch(string[] action)
        {
            if (action[0] == "accept" || action[0] == "cancel")
            {
                if (mAlerts.Count == 0)
                {
                    Print("no alert is shown");
                    return;
                }
                // Answers the oldest open alert first; on a device later dialogs cover earlier
                // ones, so the newest is answered first.
                mAlerts.Dequeue().SetResult(action[0] == "accept");
                return;
            }
            if (action[0] == "show")
            {
                Print("page " + TopPage.GetType().Name + ":");
                Describe(TopPage);
                return;
            }
            if (mAlerts.Count > 0)
            {
                Print("an alert is shown: accept or cancel");
                return;
            }
            switch (action[0])
            {
                case "back":
                    Back();
                    return;
                case "tap" when action.Length > 1:
                    if (Find(action[1]) is IButtonController button)
                    {
                        button.SendClicked();
                    }
                    return;
                case "type" when action.Length > 1:
                    if (Find(action[1]) is InputView input)
                    {
                        // Sets the whole text in one step, even into a disabled or read-only
                        // field, which a device keyboard could not edit.
                        input.Text = action.Length > 2 ? action[2] : "";
                    }
                    return;
                case "link" when action.Length > 2:
                    if (Find(action[1]) is WebView webView)
                    {
                        mWebViews[webView].Navigate(action[2], WebNavigationEvent.NewPage);
                    }
                    return;
            }
            Print("unknown action: " + string.Join(" ", action));
        }

        /// <summary>Back goes to the top page; unhandled, it closes a modal, or else the app.</summary>
        private void Back()
        {
            Page top = mStack.Last();
            if (top.SendBackButtonPressed())
            {
                return;
            }
            if (mStack.Count > 1)
            {
                App.MainPage.Navigation.PopModalAsync();
            }
            else
            {
                ((Android.App.Activity)Forms.Context).Finish();
            }
        }

        /// <summary>A named element of the top page that is shown; else says why not and gives null.</summary>
        private Element Find(string name)
        {
            Element element = TopPage.FindByName<Element>(name);
            if (element == null)
            {
                Print("no element " + name);
            }
            else if (!IsShown(element))
            {
                Print(name + " is not shown");
                return null;
            }
            return element;
        }

        private static bool IsShown(Element element)
        {
            for (Element e = element; e != null; e = e.Parent)
            {
                // Only IsVisible up the parent chain counts here; on a device a view must also be
                // on screen and not covered to be touched.
                if (e is VisualElement visual && !visual.IsVisible)
                {
                    return false;
                }
            }
            return true;
        }

        private static void Describe(Element element)
        {
            if (element.StyleId != null)
            {
                string text = element switch
                {
                    Label label => " \"" + label.Text + "\"",
                    InputView input => " \"" + input.Text + "\"",
                    Button button => " \"" + button.Text + "\"",
                    ProgressBar progress => " " + progress.Progress,
                    WebView webView => " " + ((webView.Source as UrlWebViewSource)?.Url ?? (webView.Source == null ? "" : "html")),
                    _ => "",
                };
                Print("  " + element.StyleId + " " + element.GetType().Name + text + (IsShown(element) ? "" : " (hidden)"));
            }
            foreach (Element child in ((IElementController)element).LogicalChildren)
            {
                Describe(child);
            }
        }
    }

    /// <summary>A web view of the device: loads its sources with HTTP GET and keeps its history.</summary>
    internal sealed class WebViewDriver : IWebViewDelegate
    {
        private readonly MainLoop mLoop;
        private readonly WebView mView;
        private readonly List<string> mHistory = new List<string>();

        public WebViewDriver(MainLoop loop, WebView view)
        {
            mLoop = loop;
            mView = view;
            IWebViewController controller = view;
            view.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == WebView.SourceProperty.PropertyName)
                {
                    view.Source?.Load(this);
                }
            };
            // Scripts are only printed, never run; an Android WebView evaluates them.
            controller.EvalRequested += (s, e) => Screen.Print(view.StyleId + " eval: " + Regex.Replace(e.Script, @"\s+", " ").Trim());
            controller.GoBackRequested += (s, e) => GoBack();
            view.Source?.Load(this);
        }

        public void LoadHtml(string html, string baseUrl)
        {
            // The html is neither rendered nor run: only its length is printed, and Navigated
            // reports success at once.
            Screen.Print(mView.StyleId + " shows html of " + html.Length + " chars");
            ((IWebViewController)mView).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, mView.Source, baseUrl, WebNavigationResult.Success));
        }

        public void LoadUrl(string url)
        {
            Navigate(url, WebNavigationEvent.NewPage);
        }

        /// <summary>Sends Navigating; unless cancelled, fetches the page and sends Navigated with its result.</summary>
        public void Navigate(string url, WebNavigationEvent navigationEvent)
        {
            IWebViewController controller = mView;
            UrlWebViewSource source = new UrlWebViewSource { Url = url };
            WebNavigatingEventArgs navigating = new WebNavigatingEventArgs(navigationEvent, source, url);
            controller.SendNavigating(navigating);
            if (navigating.Cancel)
            {
                Screen.Print(mView.StyleId + " cancelled: " + url);
                return;
            }
            Screen.Print(mView.StyleId + " loading: " + url);
            mLoop.Track(Task.Run(async () =>
            {
                WebNavigationResult result = await Fetch(url);
                mLoop.Post(() =>
                {
                    if (navigationEvent != WebNavigationEvent.Back)
                    {
                        mHistory.Add(url);
                    }
                    controller.CanGoBack = mHistory.Count > 1;
                    Screen.Print(mView.StyleId + " loaded: " + url + " " + result);
                    controller.SendNavigated(new WebNavigatedEventArgs(navigationEvent, source, url, result));
                });
            }));
        }

        private static async Task<WebNavigationResult> Fetch(string url)
        {
            // Only fetches the page with one GET and a 15 second limit; nothing is rendered and no
            // scripts run, unlike a device WebView.
            using (HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(url))
                    {
                        return response.IsSuccessStatusCode ? WebNavigationResult.Success : WebNavigationResult.Failure;
                    }
                }
                catch (TaskCanceledException)
                {
                    return WebNavigationResult.Timeout;
                }
                catch (Exception)
                {
                    return WebNavigationResult.Failure;
                }
            }
        }

        private void GoBack()
        {
            if (mHistory.Count > 1)
            {
                mHistory.RemoveAt(mHistory.Count - 1);
                // Going back fetches the earlier address anew, where Android's WebView steps back
                // through its own back list.
                Navigate(mHistory.Last(), WebNavigationEvent.Back);
            }
        }
    }
}

// Stand-in for the phone's shell: starts the app as the phone does, runs its UI loop (posted
// work, DispatcherTimer, GameTimer) and takes touch as calls: tap, select, type, drag, pinch,
// hardware back and wait. Message box answers and chosen photos come from the same input. It
// prints the screen as text: texts, text boxes, list rows, buttons, images and the app bar.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Live.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace PhoneStandIn
{
    /// <summary>The UI thread's queue of posted work and its timers.</summary>
    internal static class UiLoop
    {
        class Timer
        {
            public TimeSpan Interval;
            public Action Tick;
            public DateTime Due;
        }

        static readonly object gate = new object();
        static readonly Queue<Action> queue = new Queue<Action>();
        static readonly Dictionary<object, Timer> timers = new Dictionary<object, Timer>();

        public static void Post(Action work)
        {
            lock (gate) queue.Enqueue(work);
        }

        public static void StartTimer(object key, TimeSpan interval, Action tick)
        {
            lock (gate) timers[key] = new Timer { Interval = interval, Tick = tick, Due = DateTime.UtcNow + interval };
        }

        public static void StopTimer(object key)
        {
            lock (gate) timers.Remove(key);
        }

        internal static void Reset()
        {
            lock (gate) { queue.Clear(); timers.Clear(); }
        }

        /// <summary>Ticks each timer that is due once, then runs the posted work until none is left.</summary>
        internal static void Pump(Action<Action> run)
        {
            Timer[] due;
            var now = DateTime.UtcNow;
            lock (gate) due = timers.Values.Where(t => t.Due <= now).ToArray();
            foreach (var t in due)
            {
                t.Due = now + t.Interval;
                run(t.Tick);
            }
            while (true)
            {
                Action work;
                lock (gate)
                {
                    if (queue.Count == 0) return;
                    work = queue.Dequeue();
                }
                run(work);
            }
        }
    }

    public class PhoneHost
    {
        private readonly Queue<string> answers = new Queue<string>();
        private readonly TextReader input;

        public static PhoneHost Current { get; private set; }
        public Application App { get; private set; }
        public TextWriter Out { get; private set; }
        public bool Closed { get; private set; }
        public PhoneApplicationFrame Frame { get { return PhoneApplicationFrame.Root; } }
        public PhoneApplicationPage Page { get { return Frame.Content as PhoneApplicationPage; } }

        /// <summary>Launches the app as the phone does: Launching, then the frame to /MainPage.xaml.</summary>
        public PhoneHost(Application app, TextReader input = null, TextWriter output = null)
        {
            Current = this;
            UiLoop.Reset();
            App = app;
            this.input = input;
            Out = output ?? TextWriter.Null;
            Run(() =>
            {
                PhoneApplicationService.Current.RaiseLaunching();
                Frame.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
            });
        }

        /// <summary>Answers for the next message boxes and choosers, in order.</summary>
        public void Answer(params string[] lines)
        {
            foreach (var line in lines) answers.Enqueue(line);
        }

        internal string Ask(string prompt)
        {
            Out.WriteLine(prompt);
            if (answers.Count > 0) return answers.Dequeue();
            var line = input == null ? null : input.ReadLine();
            if (line == null) throw new InvalidOperationException("No answer for: " + prompt);
            return line;
        }

        /// <summary>Runs one piece of UI work, then the loop; an exception no handler takes closes the app.</summary>
        void Run(Action work)
        {
            Action<Action> guarded = w =>
            {
                if (Closed) return;
                try { w(); }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    if (App.Handle(e)) return;
                    Closed = true;
                    Out.WriteLine("app closed: " + e.GetType().Name + ": " + e.Message);
                }
            };
            guarded(work);
            UiLoop.Pump(guarded);
        }

        object Find(string target)
        {
            var page = Page;
            var found = page.FindName(target);
            if (found != null) return found;
            var bar = page.ApplicationBar;
            if (bar != null)
                foreach (ApplicationBarMenuItem item in bar.Buttons.Cast<object>().Concat(bar.MenuItems.Cast<object>()))
                    if (item.Text == target) return item;
            return Elements(page).OfType<Button>().FirstOrDefault(b => Text(b.Read("Content")) == target);
        }

        T Find<T>(string target) where T : class
        {
            var found = Find(target) as T;
            if (found == null) throw new ArgumentException("No " + (typeof(T) == typeof(object) ? "element" : typeof(T).Name) + " named " + target + " on the screen");
            return found;
        }

        public void Tap(string target)
        {
            var found = Find<object>(target);
            var item = found as ApplicationBarMenuItem;
            var element = found as UIElement;
            if (item == null && element == null) throw new ArgumentException(target + " cannot be tapped");
            if (item != null && !item.IsEnabled) { Out.WriteLine(target + " is disabled"); return; }
            Run(() =>
            {
                if (item != null) item.RaiseClick();
                else if (element is Button) ((Button)element).RaiseClick();
                else if (element is SignInButton) ((SignInButton)element).SignIn();
                else
                {
                    var listener = GestureService.Find(element);
                    if (listener != null) listener.RaiseTap(element);
                    element.RaiseTap();
                }
            });
        }

        /// <summary>Touches a row of a list: it becomes the selected one, and the list is tapped.</summary>
        public void Select(string list, int index)
        {
            var box = Find<ListBox>(list);
            if (index < 0 || index >= box.Shown().Cast<object>().Count()) throw new ArgumentOutOfRangeException("index");
            Run(() =>
            {
                box.SelectedIndex = index;
                box.RaiseTap();
            });
        }

        public void Type(string box, string text)
        {
            var textBox = Find<TextBox>(box);
            // The whole text is set in one step, so TextChanged fires once. Typing on the phone's
            // keyboard changes the text one character at a time and raises TextChanged for each
            // character.
            Run(() => textBox.Text = text);
        }

        public void Drag(string target, double dx, double dy)
        {
            var element = Find<UIElement>(target);
            Run(() => GestureService.GetGestureListener(element).RaiseDrag(element, dx, dy));
        }

        public void Pinch(string target, double x0, double y0, double x1, double y1, double ratio)
        {
            var element = Find<UIElement>(target);
            Run(() => GestureService.GetGestureListener(element).RaisePinch(element, new Point(x0, y0), new Point(x1, y1), ratio));
        }

        /// <summary>The hardware back key: back a page, or on the first page close the app.</summary>
        public void Back()
        {
            // The page gets no chance to cancel here. On the phone, the back key first reaches the
            // page's OnBackKeyPress and BackKeyPress, where setting Cancel keeps the page, and
            // this path raises neither.
            Run(() =>
            {
                if (Frame.CanGoBack)
                {
                    Frame.GoBack();
                    return;
                }
                PhoneApplicationService.Current.RaiseClosing();
                Closed = true;
                Out.WriteLine("app closed");
            });
        }

        public void Wait(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            do
            {
                Run(() => { });
                Thread.Sleep(5);
            } while (DateTime.UtcNow < end && !Closed);
        }

        /// <summary>One console line: tap, select, type, drag, pinch, wait, back or show.</summary>
        public void Execute(string line)
        {
            var words = line.Trim().Split(new[] { ' ' }, 2);
            var rest = words.Length > 1 ? words[1] : "";
            var args = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Func<int, double> number = i => double.Parse(args[i], CultureInfo.InvariantCulture);
            try
            {
                switch (words[0])
                {
                    case "tap": Tap(rest); break;
                    case "select": Select(args[0], (int)number(1)); break;
                    case "type":
                        var split = rest.Split(new[] { ' ' }, 2);
                        Type(split[0], split.Length > 1 ? split[1] : "");
                        break;
                    case "drag": Drag(args[0], number(1), number(2)); break;
                    case "pinch": Pinch(args[0], number(1), number(2), number(3), number(4), number(5)); break;
                    case "wait": Wait((int)number(0)); break;
                    case "back": Back(); break;
                    case "show": Run(() => { }); break;
                    default: Out.WriteLine("commands: tap NAME|TEXT, select LIST ROW, type BOX TEXT, drag NAME DX DY, pinch NAME X0 Y0 X1 Y1 RATIO, wait MS, back, show"); return;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
            {
                Out.WriteLine(e.Message);
                return;
            }
            Out.Write(Screen());
        }

        /// <summary>Reads commands until the input ends or the app closes.</summary>
        public void RunConsole()
        {
            Out.Write(Screen());
            string line;
            while (!Closed && (line = input.ReadLine()) != null)
                if (line.Trim().Length > 0) Execute(line);
        }

        public string Screen()
        {
            if (Closed) return "(the app is closed)\n";
            var sb = new StringBuilder();
            var page = Page;
            sb.AppendLine("=== " + page.Source.OriginalString + " ===");
            Draw(page.Content, 0, sb);
            var bar = page.ApplicationBar;
            if (bar != null)
            {
                sb.Append("app bar:");
                foreach (ApplicationBarMenuItem b in bar.Buttons)
                    sb.Append(" [" + b.Text + (b.IsEnabled ? "" : " (off)") + "]");
                if (bar.MenuItems.Count > 0)
                    sb.Append(" | menu:" + string.Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(m => " " + m.Text)));
                sb.AppendLine();
            }
            return sb.ToString();
        }

        static IEnumerable<FrameworkElement> Elements(object o)
        {
            var e = o as FrameworkElement;
            if (e == null) yield break;
            yield return e;
            IEnumerable children = e is Panel ? ((Panel)e).Children
                : e is ItemsControl ? ((ItemsControl)e).Shown().Cast<object>().Select(((ItemsControl)e).RowOf)
                : e is ContentControl ? new[] { ((ContentControl)e).Content } : new object[0];
            foreach (var c in children)
                foreach (var d in Elements(c)) yield return d;
        }

        static void Draw(object o, int depth, StringBuilder sb)
        {
            var pad = new string(' ', depth * 2);
            if (o is Panorama)
            {
                sb.AppendLine(pad + "# " + Text(((Panorama)o).Read("Title")));
                foreach (var item in ((Panorama)o).Items) Draw(item, depth + 1, sb);
            }
            else if (o is PanoramaItem)
            {
                sb.AppendLine(pad + "## " + Text(((PanoramaItem)o).Read("Header")));
                Draw(((PanoramaItem)o).Content, depth + 1, sb);
            }
            else if (o is ItemsControl)
            {
                var list = (ItemsControl)o;
                var box = list as ListBox;
                sb.AppendLine(pad + (list.Name ?? "list") + ":");
                int n = 0;
                foreach (var item in list.Shown())
                {
                    var texts = Elements(list.RowOf(item)).Select(Describe).Where(t => t.Length > 0);
                    sb.AppendLine(pad + (box != null && box.SelectedIndex == n ? " *" : "  ") + n + ". " + string.Join(" | ", texts));
                    n++;
                }
            }
            else if (o is Panel)
            {
                foreach (var c in ((Panel)o).Children) Draw(c, depth, sb);
            }
            else if (o is ContentControl && !(o is Button))
            {
                Draw(((ContentControl)o).Content, depth, sb);
            }
            else if (o is FrameworkElement)
            {
                var text = Describe((FrameworkElement)o);
                if (text.Length > 0) sb.AppendLine(pad + text);
            }
        }

        static string Describe(FrameworkElement e)
        {
            if (e is TextBlock) return Text(e.Read("Text"));
            if (e is TextBox) return "[" + e.Name + ": " + ((TextBox)e).Text + "]";
            if (e is Button) return "(" + Text(e.Read("Content")) + ")";
            if (e is SignInButton) return "(sign in)";
            if (e is Image)
            {
                var source = e.Read("Source");
                var bitmap = source as BitmapSource;
                var text = bitmap != null && bitmap.PixelWidth > 0 ? bitmap.PixelWidth + "x" + bitmap.PixelHeight
                    : source is BitmapImage ? Text(((BitmapImage)source).UriSource) : Text(source);
                var t = e.RenderTransform as CompositeTransform;
                if (t != null)
                    text += string.Format(CultureInfo.InvariantCulture, " translate {0},{1} scale {2},{3} center {4},{5}",
                        t.TranslateX, t.TranslateY, t.ScaleX, t.ScaleY, t.CenterX, t.CenterY);
                return "<image " + text + ">";
            }
            return "";
        }

        static string Text(object o)
        {
            return o == null ? "" : o.ToString();
        }
    }
}

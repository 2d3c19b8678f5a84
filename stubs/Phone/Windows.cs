// Stand-in for Silverlight's System.Windows: the application object, the element tree with its
// bindings, the controls the app's XAML uses, MessageBox, navigation types and DispatcherTimer.
// Nothing is laid out or drawn; PhoneHost prints the tree as text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using PhoneStandIn;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; private set; }

        public Application()
        {
            Current = this;
            Resources = new ResourceDictionary();
            ApplicationLifetimeObjects = new ArrayList();
            Host = new SilverlightHost();
        }

        public ResourceDictionary Resources { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; private set; }
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        /// <summary>Raises UnhandledException and tells whether a handler took the exception.</summary>
        internal bool Handle(Exception e)
        {
            var args = new ApplicationUnhandledExceptionEventArgs(e);
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }

        public static void LoadComponent(object component, Uri resourceLocator)
        {
            XamlLoader.Load(component, resourceLocator);
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs
    {
        public ApplicationUnhandledExceptionEventArgs(Exception e) { ExceptionObject = e; }
        public Exception ExceptionObject { get; private set; }
        public bool Handled { get; set; }
    }

    public class ResourceDictionary : Dictionary<object, object> { }

    public class DependencyObject { }

    public class UIElement : DependencyObject
    {
        public Transform RenderTransform { get; set; }
        public event EventHandler<System.Windows.Input.GestureEventArgs> Tap;

        internal bool RaiseTap()
        {
            Tap?.Invoke(this, new System.Windows.Input.GestureEventArgs());
            return Tap != null;
        }
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;
        private bool hasDataContext;
        internal readonly Dictionary<string, Binding> Bindings = new Dictionary<string, Binding>();
        internal Dictionary<string, object> NameScope;

        public string Name { get; set; }
        public FrameworkElement Parent { get; internal set; }

        /// <summary>Set here, or taken from the parent, as a dependency property inherits.</summary>
        public object DataContext
        {
            get { return hasDataContext ? dataContext : Parent == null ? null : Parent.DataContext; }
            set { dataContext = value; hasDataContext = true; }
        }

        public event RoutedEventHandler Loaded;

        internal void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
        }

        public object FindName(string name)
        {
            object found;
            for (FrameworkElement e = this; e != null; e = e.Parent)
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out found))
                    return found;
            return null;
        }

        /// <summary>A property as drawn: through its binding, if it has one.</summary>
        internal object Read(string property)
        {
            Binding binding;
            if (Bindings.TryGetValue(property, out binding))
                return binding.Evaluate(DataContext);
            var p = GetType().GetProperty(property);
            return p == null ? null : p.GetValue(this);
        }
    }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class DataTemplate
    {
        internal System.Xml.Linq.XElement Xaml;

        public DependencyObject LoadContent()
        {
            return (DependencyObject)XamlLoader.Build(Xaml, null, null, null);
        }
    }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public static class MessageBox
    {
        /// <summary>Modal, as on the phone: the shell prints the message and reads the answer.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var answer = PhoneHost.Current.Ask((caption.Length > 0 ? caption + ": " : "") + messageBoxText + (button == MessageBoxButton.OKCancel ? " [ok/cancel]" : " [ok]"));
            if (button == MessageBoxButton.OK || string.Equals(answer.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
                return MessageBoxResult.OK;
            return MessageBoxResult.Cancel;
        }

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }
    }
}

namespace System.Windows.Interop
{
    public class SilverlightHost
    {
        public SilverlightHost() { Settings = new Settings(); }
        public Settings Settings { get; private set; }
    }

    public class Settings
    {
        public bool EnableFrameRateCounter { get; set; }
    }
}

namespace System.Windows.Data
{
    /// <summary>A {Binding} of the XAML, read against the element's DataContext when drawn.</summary>
    public class Binding
    {
        public string Path { get; set; }
        public object Source { get; set; }

        internal object Evaluate(object dataContext)
        {
            object value = Source ?? dataContext;
            if (!string.IsNullOrEmpty(Path))
                foreach (var part in Path.Split('.'))
                {
                    if (value == null) return null;
                    // Each dot-separated part is looked up only as a public property, so a path
                    // with an indexer such as Items[0], or with an attached property, gives null
                    // here, where Silverlight resolves both.
                    var p = value.GetType().GetProperty(part);
                    value = p == null ? null : p.GetValue(value);
                }
            return value;
        }
    }
}

namespace System.Windows.Controls
{
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new ArrayList(); }
        public IList Children { get; private set; }
    }

    public class Grid : Panel { }

    public class StackPanel : Panel { }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class ContentControl : FrameworkElement
    {
        public object Content { get; set; }
    }

    public class Button : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void RaiseClick()
        {
            Click?.Invoke(this, new RoutedEventArgs());
        }
    }

    public class TextBox : FrameworkElement
    {
        private string text = "";

        public string Text
        {
            get { return text; }
            set
            {
                if (text == value) return;
                text = value ?? "";
                TextChanged?.Invoke(this, new TextChangedEventArgs());
            }
        }

        public event TextChangedEventHandler TextChanged;
    }

    public class TextChangedEventArgs : RoutedEventArgs { }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class ItemsControl : FrameworkElement
    {
        /// <summary>Each item's row, made once from the template.</summary>
        internal readonly Dictionary<object, FrameworkElement> Rows = new Dictionary<object, FrameworkElement>();

        public ItemsControl() { Items = new ArrayList(); }
        /// <summary>
        /// Items stays its own list after ItemsSource is set, and Shown reads ItemsSource first. In
        /// Silverlight, Items then reflects the ItemsSource's items and cannot be changed.
        /// </summary>
        public IList Items { get; private set; }
        public IEnumerable ItemsSource { get; set; }
        public DataTemplate ItemTemplate { get; set; }

        internal IEnumerable Shown()
        {
            return (Read("ItemsSource") as IEnumerable) ?? Items;
        }

        internal object RowOf(object item)
        {
            if (ItemTemplate == null || item is UIElement) return item;
            FrameworkElement row;
            // Rows are keyed by the item itself, so items that are Equal share one row, and rows
            // of removed items stay cached. Silverlight makes a separate container for each entry.
            if (!Rows.TryGetValue(item, out row))
            {
                row = (FrameworkElement)ItemTemplate.LoadContent();
                row.DataContext = item;
                row.Parent = this;
                Rows[item] = row;
            }
            return row;
        }
    }

    public class ListBox : ItemsControl
    {
        public ListBox() { SelectedIndex = -1; }
        public int SelectedIndex { get; set; }
    }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs { }
}

namespace System.Windows.Media
{
    public class ImageSource : DependencyObject { }

    public class Transform : DependencyObject { }

    public class CompositeTransform : Transform
    {
        public CompositeTransform() { ScaleX = 1.0; ScaleY = 1.0; }
        public double TranslateX { get; set; }
        public double TranslateY { get; set; }
        public double ScaleX { get; set; }
        public double ScaleY { get; set; }
        public double CenterX { get; set; }
        public double CenterY { get; set; }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationEventArgs(Uri uri, object content, NavigationMode mode) { Uri = uri; Content = content; NavigationMode = mode; }
        public Uri Uri { get; private set; }
        public object Content { get; private set; }
        public NavigationMode NavigationMode { get; private set; }
    }

    public enum NavigationMode { New, Back }

    public class NavigationFailedEventArgs : EventArgs
    {
        public NavigationFailedEventArgs(Uri uri, Exception error) { Uri = uri; Exception = error; }
        public Uri Uri { get; private set; }
        public Exception Exception { get; private set; }
        public bool Handled { get; set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> queryString) { QueryString = queryString; }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    public sealed class NavigationService
    {
        private readonly Microsoft.Phone.Controls.PhoneApplicationFrame frame;

        internal NavigationService(Microsoft.Phone.Controls.PhoneApplicationFrame frame) { this.frame = frame; }

        public bool Navigate(Uri source) { return frame.Navigate(source); }
        public void GoBack() { frame.GoBack(); }
    }
}

namespace System.Windows.Threading
{
    /// <summary>Ticks on the shell's UI loop.</summary>
    public class DispatcherTimer
    {
        public TimeSpan Interval { get; set; }
        public event EventHandler Tick;
        public void Start() { UiLoop.StartTimer(this, Interval, () => Tick?.Invoke(this, EventArgs.Empty)); }
        public void Stop() { UiLoop.StopTimer(this); }
    }
}

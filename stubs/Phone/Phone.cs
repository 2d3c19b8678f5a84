// Stand-in for Microsoft.Phone and the Silverlight toolkit: pages, the frame and its navigation,
// the panorama, the application bar, the application service and its lifetime events, the
// camera and photo choosers, and the toolkit's gesture listener.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Shell;
using PhoneStandIn;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationPage : ContentControl
    {
        internal Uri Source;
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
        public ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnNavigatedTo(NavigationEventArgs e) { }
        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        internal void NavigatedTo(NavigationEventArgs e) { OnNavigatedTo(e); }
        internal void NavigatedFrom(NavigationEventArgs e) { OnNavigatedFrom(e); }
    }

    /// <summary>
    /// As on the phone, a navigation takes effect on the UI loop after the handler that asked
    /// for it returns; GoBack with nothing behind throws at once.
    /// </summary>
    public class PhoneApplicationFrame : ContentControl
    {
        /// <summary>The frame the phone's shell navigates to the first page.</summary>
        internal static PhoneApplicationFrame Root;
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();

        public PhoneApplicationFrame() { Root = this; }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        public bool CanGoBack { get { return backStack.Count > 0; } }

        public bool Navigate(Uri source)
        {
            UiLoop.Post(() => NavigateNow(source));
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("Cannot go back: the back stack is empty.");
            UiLoop.Post(() =>
            {
                var page = backStack.Pop();
                ((PhoneApplicationPage)Content).NavigatedFrom(new NavigationEventArgs(page.Source, page, NavigationMode.Back));
                Show(page, NavigationMode.Back);
            });
        }

        void NavigateNow(Uri source)
        {
            var text = source.OriginalString;
            int q = text.IndexOf('?');
            PhoneApplicationPage page;
            try
            {
                page = (PhoneApplicationPage)XamlLoader.CreatePage((q < 0 ? text : text.Substring(0, q)).TrimStart('/'));
            }
            catch (Exception e)
            {
                var failed = new NavigationFailedEventArgs(source, e);
                NavigationFailed?.Invoke(this, failed);
                if (failed.Handled) return;
                throw;
            }
            var query = new Dictionary<string, string>();
            if (q >= 0)
                foreach (var pair in text.Substring(q + 1).Split('&'))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) query[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
                }
            page.Source = source;
            page.NavigationContext = new NavigationContext(query);
            page.NavigationService = new NavigationService(this);
            var old = Content as PhoneApplicationPage;
            if (old != null)
            {
                old.NavigatedFrom(new NavigationEventArgs(source, page, NavigationMode.New));
                backStack.Push(old);
            }
            Show(page, NavigationMode.New);
        }

        void Show(PhoneApplicationPage page, NavigationMode mode)
        {
            Content = page;
            page.Parent = this;
            var e = new NavigationEventArgs(page.Source, page, mode);
            Navigated?.Invoke(this, e);
            page.NavigatedTo(e);
            page.RaiseLoaded();
        }
    }

    public class Panorama : ItemsControl
    {
        public object Title { get; set; }
    }

    public class PanoramaItem : ContentControl
    {
        public object Header { get; set; }
    }

    public static class GestureService
    {
        static readonly ConditionalWeakTable<DependencyObject, GestureListener> listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            return listeners.GetValue(obj, o => new GestureListener());
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            listeners.AddOrUpdate(obj, value);
        }

        internal static GestureListener Find(DependencyObject obj)
        {
            GestureListener listener;
            return listeners.TryGetValue(obj, out listener) ? listener : null;
        }
    }

    public class GestureListener
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<DragStartedGestureEventArgs> DragStarted;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;
        public event EventHandler<PinchGestureEventArgs> PinchDelta;
        public event EventHandler<PinchGestureEventArgs> PinchCompleted;
        /// <summary>
        /// Nothing in this stub raises DoubleTap, Hold or Flick, so handlers on them never run.
        /// </summary>
        public event EventHandler<FlickGestureEventArgs> Flick;

        internal void RaiseTap(object sender) { Tap?.Invoke(sender, new GestureEventArgs()); }

        /// <summary>
        /// The drag arrives as one DragDelta carrying the whole change, and DragStarted has no
        /// direction. The toolkit raises DragDelta repeatedly as the finger moves.
        /// </summary>
        internal void RaiseDrag(object sender, double dx, double dy)
        {
            DragStarted?.Invoke(sender, new DragStartedGestureEventArgs());
            DragDelta?.Invoke(sender, new DragDeltaGestureEventArgs { HorizontalChange = dx, VerticalChange = dy });
            DragCompleted?.Invoke(sender, new DragCompletedGestureEventArgs { HorizontalChange = dx, VerticalChange = dy });
        }

        /// <summary>
        /// One PinchDelta carries the final ratio, where the toolkit raises PinchDelta repeatedly
        /// during the pinch.
        /// </summary>
        internal void RaisePinch(object sender, Point p0, Point p1, double ratio)
        {
            PinchStarted?.Invoke(sender, new PinchStartedGestureEventArgs(p0, p1));
            PinchDelta?.Invoke(sender, new PinchGestureEventArgs(p0, p1, ratio));
            PinchCompleted?.Invoke(sender, new PinchGestureEventArgs(p0, p1, ratio));
        }
    }

    public class GestureEventArgs : EventArgs { }

    public class DragStartedGestureEventArgs : GestureEventArgs { }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }
        public double VerticalChange { get; internal set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; internal set; }
        public double VerticalChange { get; internal set; }
    }

    /// <summary>
    /// Flick arguments here carry no angle, direction or velocities, which the toolkit provides.
    /// </summary>
    public class FlickGestureEventArgs : GestureEventArgs { }

    public class MultiTouchGestureEventArgs : GestureEventArgs
    {
        private readonly Point[] points;

        internal MultiTouchGestureEventArgs(Point p0, Point p1) { points = new[] { p0, p1 }; }

        /// <summary>The shell gives the touch points in the element's own coordinates.</summary>
        public Point GetPosition(UIElement relativeTo, int index) { return points[index]; }
    }

    public class PinchStartedGestureEventArgs : MultiTouchGestureEventArgs
    {
        internal PinchStartedGestureEventArgs(Point p0, Point p1) : base(p0, p1) { }
    }

    public class PinchGestureEventArgs : MultiTouchGestureEventArgs
    {
        internal PinchGestureEventArgs(Point p0, Point p1, double ratio) : base(p0, p1) { DistanceRatio = ratio; }
        public double DistanceRatio { get; private set; }
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        public ApplicationBar() { Buttons = new ArrayList(); MenuItems = new ArrayList(); }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { IsEnabled = true; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;

        internal void RaiseClick() { Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public Uri IconUri { get; set; }
    }

    public enum IdleDetectionMode { Enabled, Disabled }

    public class PhoneApplicationService
    {
        public static PhoneApplicationService Current { get; private set; }

        public PhoneApplicationService() { Current = this; }

        /// <summary>
        /// The mode is only stored here. On the phone, Disabled stops the screen from locking while
        /// the user is idle.
        /// </summary>
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching() { Launching?.Invoke(this, new LaunchingEventArgs()); }
        internal void RaiseClosing() { Closing?.Invoke(this, new ClosingEventArgs()); }
        internal void RaiseActivated() { Activated?.Invoke(this, new ActivatedEventArgs()); }
        internal void RaiseDeactivated() { Deactivated?.Invoke(this, new DeactivatedEventArgs()); }
    }

    public class LaunchingEventArgs : EventArgs { }
    public class ClosingEventArgs : EventArgs { }
    public class ActivatedEventArgs : EventArgs { }
    public class DeactivatedEventArgs : EventArgs { }
}

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskResult TaskResult { get; internal set; }
    }

    public class PhotoResult : TaskEventArgs
    {
        public Stream ChosenPhoto { get; internal set; }

        internal static PhotoResult From(string answer)
        {
            if (answer.Length == 0) return new PhotoResult { TaskResult = TaskResult.Cancel };
            // No OriginalFileName is set, which the phone's PhotoResult provides.
            return new PhotoResult { TaskResult = TaskResult.OK, ChosenPhoto = new MemoryStream(File.ReadAllBytes(answer)) };
        }
    }

    /// <summary>
    /// The answer is read at the shell's prompt: for a photo, the path of a JPEG file, and no
    /// answer is Cancel. As on the phone, the app is deactivated and activated again before
    /// Completed.
    /// </summary>
    public class ChooserBase<T> where T : TaskEventArgs
    {
        internal string Prompt;
        internal Func<string, T> Result;

        public event EventHandler<T> Completed;

        public void Show()
        {
            UiLoop.Post(() =>
            {
                PhoneApplicationService.Current.RaiseDeactivated();
                var answer = PhoneHost.Current.Ask(Prompt).Trim();
                PhoneApplicationService.Current.RaiseActivated();
                Completed?.Invoke(this, Result(answer));
            });
        }
    }

    public class CameraCaptureTask : ChooserBase<PhotoResult>
    {
        public CameraCaptureTask()
        {
            Prompt = "camera: path of the JPEG taken (empty to cancel)";
            Result = PhotoResult.From;
        }
    }

    public class PhotoChooserTask : ChooserBase<PhotoResult>
    {
        public PhotoChooserTask()
        {
            Prompt = "album: path of the JPEG chosen (empty to cancel)";
            Result = PhotoResult.From;
        }

        /// <summary>
        /// ShowCamera is stored but never read, so no camera option appears. The phone's chooser
        /// offers a camera button when it is true.
        /// </summary>
        public bool ShowCamera { get; set; }
    }
}

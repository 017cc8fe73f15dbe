// Stand-in for the Windows Phone Toolkit's gesture service (Microsoft.Phone.Controls.GestureService, GestureListener):
// a tap or hold the host makes on an element also reaches the listeners of it and its parents.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Microsoft.Phone.Controls
{
    public class GestureEventArgs : EventArgs
    {
        internal System.Windows.Input.GestureEventArgs Source;

        public bool Handled { get; set; }
        public object OriginalSource { get { return Source == null ? null : Source.OriginalSource; } }

        public Point GetPosition(UIElement relativeTo)
        {
            return Source == null ? new Point() : Source.GetPosition(relativeTo);
        }
    }

    public class FlickGestureEventArgs : GestureEventArgs
    {
        public double HorizontalVelocity { get; set; }
        public double VerticalVelocity { get; set; }
        public double Angle { get; set; }
        public System.Windows.Controls.Orientation Direction { get; set; }
    }

    public class DragStartedGestureEventArgs : GestureEventArgs
    {
        public System.Windows.Controls.Orientation Direction { get; set; }
    }

    public class DragDeltaGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; set; }
        public double VerticalChange { get; set; }
        public System.Windows.Controls.Orientation Direction { get; set; }
    }

    public class DragCompletedGestureEventArgs : GestureEventArgs
    {
        public double HorizontalChange { get; set; }
        public double VerticalChange { get; set; }
        public double HorizontalVelocity { get; set; }
        public double VerticalVelocity { get; set; }
        public System.Windows.Controls.Orientation Direction { get; set; }
    }

    public class PinchStartedGestureEventArgs : GestureEventArgs { }
    public class PinchGestureEventArgs : GestureEventArgs { public double DistanceRatio { get; set; } }

    public class GestureListener
    {
        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event EventHandler<FlickGestureEventArgs> Flick;
        public event EventHandler<DragStartedGestureEventArgs> DragStarted;
        public event EventHandler<DragDeltaGestureEventArgs> DragDelta;
        public event EventHandler<DragCompletedGestureEventArgs> DragCompleted;
        public event EventHandler<GestureEventArgs> GestureBegin;
        public event EventHandler<GestureEventArgs> GestureCompleted;
        public event EventHandler<PinchStartedGestureEventArgs> PinchStarted;
        public event EventHandler<PinchGestureEventArgs> PinchDelta;
        public event EventHandler<PinchGestureEventArgs> PinchCompleted;

        /// <summary>
        /// Only Tap, DoubleTap and Hold (through Raise) and Flick (through RaiseFlick) are ever
        /// raised in this stub. The drag, pinch, GestureBegin and GestureCompleted events have
        /// nothing that raises them, while the toolkit raises all of them from touch input.
        /// </summary>
        internal void Raise(object sender, string gesture, GestureEventArgs e)
        {
            EventHandler<GestureEventArgs> h = gesture == "Tap" ? Tap : gesture == "DoubleTap" ? DoubleTap : gesture == "Hold" ? Hold : null;
            if (h != null) h(sender, e);
        }

        internal void RaiseFlick(object sender, FlickGestureEventArgs e)
        {
            EventHandler<FlickGestureEventArgs> h = Flick;
            if (h != null) h(sender, e);
        }
    }

    public static class GestureService
    {
        private static readonly ConditionalWeakTable<DependencyObject, GestureListener> s_listeners = new ConditionalWeakTable<DependencyObject, GestureListener>();

        static GestureService()
        {
            UIElement.RoutedHook += OnRouted;
        }

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            return s_listeners.GetValue(obj, o => new GestureListener());
        }

        /// <summary>Set from XAML (&lt;toolkit:GestureService.GestureListener&gt;).</summary>
        public static void SetGestureListener(DependencyObject obj, GestureListener value)
        {
            s_listeners.AddOrUpdate(obj, value);
        }

        /// <summary>Passes a tap, double tap or hold on an element to its listener, if it has one.</summary>
        internal static void OnRouted(UIElement element, string name, System.Windows.RoutedEventArgs args)
        {
            GestureListener l;
            System.Windows.Input.GestureEventArgs g = args as System.Windows.Input.GestureEventArgs;
            if (g == null || !s_listeners.TryGetValue(element, out l)) return;
            GestureEventArgs e = new GestureEventArgs { Source = g };
            l.Raise(element, name, e);
            if (e.Handled) g.Handled = true;
        }
    }
}

// Stand-in for Silverlight's System.Windows.Input: gesture, key, mouse and manipulation event arguments, input scopes.
using System;
using System.Collections.Generic;

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        internal bool ClickDone;
        private readonly Point m_position;

        public GestureEventArgs() { }
        public GestureEventArgs(Point position) { m_position = position; }

        public bool Handled { get; set; }

        public Point GetPosition(UIElement relativeTo)
        {
            // Gives the position passed to the constructor, or (0,0) for the parameterless one,
            // whatever relativeTo is; Silverlight returns the tap point relative to the given
            // element.
            return m_position;
        }
    }

    public enum Key
    {
        None, Back, Tab, Enter, Shift, Ctrl, Alt, CapsLock, Escape, Space, PageUp, PageDown, End, Home, Left, Up, Right, Down,
        Insert, Delete, D0, D1, D2, D3, D4, D5, D6, D7, D8, D9, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V,
        W, X, Y, Z, Unknown
    }

    public enum ModifierKeys { None, Alt, Control, Shift, Windows, Apple }

    public class KeyEventArgs : RoutedEventArgs
    {
        public KeyEventArgs(Key key) { Key = key; }
        public Key Key { get; private set; }
        public int PlatformKeyCode { get; set; }
        public bool Handled { get; set; }
    }

    public delegate void KeyEventHandler(object sender, KeyEventArgs e);

    public class MouseEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// Always (0,0), with relativeTo ignored, unlike Silverlight, which returns the pointer
        /// position relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) { return new Point(); }
        public StylusDevice StylusDevice { get { return null; } }
    }

    public class StylusDevice
    {
    }

    public class MouseButtonEventArgs : MouseEventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class ManipulationDelta
    {
        public Point Translation { get; set; }
        public Point Scale { get; set; }
    }

    public class ManipulationVelocities
    {
        public Point LinearVelocity { get; set; }
    }

    public class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public UIElement ManipulationContainer { get; set; }
        public Point ManipulationOrigin { get; set; }
        public void Complete() { }
    }

    public class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public ManipulationDelta CumulativeManipulation { get; set; } = new ManipulationDelta();
        public ManipulationDelta DeltaManipulation { get; set; } = new ManipulationDelta();
        public UIElement ManipulationContainer { get; set; }
        public void Complete() { }
    }

    public class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public ManipulationDelta TotalManipulation { get; set; } = new ManipulationDelta();
        public ManipulationVelocities FinalVelocities { get; set; } = new ManipulationVelocities();
        public bool IsInertial { get; set; }
        public UIElement ManipulationContainer { get; set; }
    }

    public enum ManipulationModes { None, TranslateX, TranslateY, All, System }

    public class Cursor
    {
    }

    public static class Cursors
    {
        public static Cursor Arrow { get { return new Cursor(); } }
        public static Cursor Hand { get { return new Cursor(); } }
    }

    public interface ICommand
    {
        event EventHandler CanExecuteChanged;
        bool CanExecute(object parameter);
        void Execute(object parameter);
    }

    public enum InputScopeNameValue
    {
        Default, Url, EmailSmtpAddress, EmailNameOrAddress, Number, Text, Search, TelephoneNumber, Chat, Digits, NameOrPhoneNumber
    }

    public class InputScopeName
    {
        public InputScopeName() { }
        public InputScopeName(InputScopeNameValue v) { NameValue = v; }
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public List<InputScopeName> Names { get; } = new List<InputScopeName>();
    }

    public static class Touch
    {
        /// <summary>
        /// Handlers are dropped, so FrameReported never fires in this stub; Silverlight raises it
        /// for each frame of touch points.
        /// </summary>
        public static event TouchFrameEventHandler FrameReported { add { } remove { } }
    }

    public delegate void TouchFrameEventHandler(object sender, TouchFrameEventArgs e);

    public class TouchFrameEventArgs : EventArgs
    {
    }
}

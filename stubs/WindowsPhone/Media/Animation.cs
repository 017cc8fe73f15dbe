// Stand-in for Silverlight's System.Windows.Media.Animation: storyboards jump to their end values and raise Completed
// (on the dispatcher, as after the animation's time).
using System;
using System.Collections.Generic;
using System.Windows.Markup;

namespace System.Windows.Media.Animation
{
    public enum ClockState { Active, Filling, Stopped }
    public enum FillBehavior { HoldEnd, Stop }
    public enum EasingMode { EaseOut, EaseIn, EaseInOut }

    public struct KeyTime
    {
        public TimeSpan TimeSpan { get; private set; }
        public static KeyTime FromTimeSpan(TimeSpan t) { return new KeyTime { TimeSpan = t }; }
        public static implicit operator KeyTime(TimeSpan t) { return FromTimeSpan(t); }
    }

    public struct RepeatBehavior
    {
        public static RepeatBehavior Forever { get { return new RepeatBehavior(); } }
    }

    public class EasingFunctionBase : DependencyObject, IEasingFunction
    {
        public EasingMode EasingMode { get; set; }
        /// <summary>
        /// Every easing class here returns its input unchanged, so Ease(0.5) gives 0.5 for SineEase
        /// and BackEase alike; Silverlight's easing functions apply their own curve and honour
        /// EasingMode.
        /// </summary>
        public double Ease(double normalizedTime) { return normalizedTime; }
    }

    public interface IEasingFunction
    {
        double Ease(double normalizedTime);
    }

    public class SineEase : EasingFunctionBase { }
    public class CubicEase : EasingFunctionBase { }
    public class QuadraticEase : EasingFunctionBase { }
    public class ExponentialEase : EasingFunctionBase { public double Exponent { get; set; } }
    public class BackEase : EasingFunctionBase { public double Amplitude { get; set; } }
    public class PowerEase : EasingFunctionBase { public double Power { get; set; } }
    public class CircleEase : EasingFunctionBase { }

    public class Timeline : DependencyObject
    {
        internal static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Timeline, object[]> Targets = new System.Runtime.CompilerServices.ConditionalWeakTable<Timeline, object[]>();

        public Duration Duration { get; set; }
        public TimeSpan? BeginTime { get; set; }
        public bool AutoReverse { get; set; }
        public RepeatBehavior RepeatBehavior { get; set; }
        public FillBehavior FillBehavior { get; set; }
        public double SpeedRatio { get; set; } = 1;

        public event EventHandler Completed;

        internal void RaiseCompleted()
        {
            EventHandler h = Completed;
            if (h != null) h(this, EventArgs.Empty);
        }

        /// <summary>Sets the target property to the animation's end value.</summary>
        internal virtual void JumpToEnd(object target, string property)
        {
        }
    }

    public class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public double? By { get; set; }
        public IEasingFunction EasingFunction { get; set; }

        /// <summary>
        /// Only To is applied here; From and By are ignored, so an animation that sets only By
        /// changes nothing, unlike Silverlight, which adds By to the starting value.
        /// </summary>
        internal override void JumpToEnd(object target, string property)
        {
            if (To.HasValue) XamlLoader.SetProperty(target, property, To.Value, null);
        }
    }

    public class ColorAnimation : Timeline
    {
        public Color? From { get; set; }
        public Color? To { get; set; }

        internal override void JumpToEnd(object target, string property)
        {
            if (To.HasValue) XamlLoader.SetProperty(target, property, To.Value, null);
        }
    }

    /// <summary>
    /// PointAnimation sets no end value here, while Silverlight animates the point to To.
    /// </summary>
    public class PointAnimation : Timeline
    {
        public Point? To { get; set; }
    }

    public class DiscreteObjectKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public object Value { get; set; }
    }

    public class EasingDoubleKeyFrame : DependencyObject
    {
        public KeyTime KeyTime { get; set; }
        public double Value { get; set; }
        public IEasingFunction EasingFunction { get; set; }
    }

    public class LinearDoubleKeyFrame : EasingDoubleKeyFrame { }
    public class DiscreteDoubleKeyFrame : EasingDoubleKeyFrame { }

    [ContentProperty("KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public List<DiscreteObjectKeyFrame> KeyFrames { get; } = new List<DiscreteObjectKeyFrame>();

        internal override void JumpToEnd(object target, string property)
        {
            if (KeyFrames.Count > 0) XamlLoader.SetProperty(target, property, KeyFrames[KeyFrames.Count - 1].Value, null);
        }
    }

    [ContentProperty("KeyFrames")]
    public class DoubleAnimationUsingKeyFrames : Timeline
    {
        public List<EasingDoubleKeyFrame> KeyFrames { get; } = new List<EasingDoubleKeyFrame>();

        internal override void JumpToEnd(object target, string property)
        {
            if (KeyFrames.Count > 0) XamlLoader.SetProperty(target, property, KeyFrames[KeyFrames.Count - 1].Value, null);
        }
    }

    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Timeline, TargetInfo> s_targets = new System.Runtime.CompilerServices.ConditionalWeakTable<Timeline, TargetInfo>();
        private bool m_running;

        private class TargetInfo
        {
            public DependencyObject Target;
            public string TargetName;
            public string Property;
        }

        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline t, DependencyObject target) { s_targets.GetOrCreateValue(t).Target = target; }
        public static void SetTargetName(Timeline t, string name) { s_targets.GetOrCreateValue(t).TargetName = name; }
        public static string GetTargetName(Timeline t) { return s_targets.GetOrCreateValue(t).TargetName; }
        public static void SetTargetProperty(Timeline t, PropertyPath path) { s_targets.GetOrCreateValue(t).Property = path.Path; }
        public static PropertyPath GetTargetProperty(Timeline t) { return new PropertyPath(s_targets.GetOrCreateValue(t).Property); }

        /// <summary>The element the XAML with this storyboard was loaded into (for TargetName lookups).</summary>
        internal FrameworkElement NameScope;

        /// <summary>
        /// Unlike Silverlight, nothing runs over time here. Apply sets every target to its end
        /// value at once, and Completed is raised for the children and then the storyboard on the
        /// next dispatcher turn. Duration, BeginTime, SpeedRatio, RepeatBehavior and FillBehavior
        /// are all ignored, so even a Forever storyboard completes once.
        /// </summary>
        public void Begin()
        {
            m_running = true;
            Apply(this, null, null);
            Dispatcher.BeginInvoke(() =>
            {
                if (!m_running) return;
                m_running = false;
                foreach (Timeline c in Children) c.RaiseCompleted();
                RaiseCompleted();
            });
        }

        private void Apply(Timeline t, DependencyObject inheritedTarget, string inheritedName)
        {
            TargetInfo info;
            s_targets.TryGetValue(t, out info);
            DependencyObject target = info != null && info.Target != null ? info.Target : inheritedTarget;
            string name = info != null && info.TargetName != null ? info.TargetName : inheritedName;
            Storyboard sb = t as Storyboard;
            if (sb != null)
            {
                foreach (Timeline c in sb.Children) Apply(c, target, name);
                return;
            }
            if (target == null && name != null && NameScope != null) target = NameScope.FindName(name) as DependencyObject;
            if (target == null || info == null || info.Property == null) return;
            // "(UIElement.RenderTransform).(TranslateTransform.Y)": each bracketed step names Type.Property.
            List<string> parts = new List<string>();
            string path = info.Property;
            if (path.Contains("("))
            {
                foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(path, @"\(([^)]*)\)"))
                {
                    string step = m.Groups[1].Value;
                    parts.Add(step.Substring(step.LastIndexOf('.') + 1));
                }
            }
            else
            {
                parts.AddRange(path.Split('.'));
            }
            object owner = target;
            for (int i = 0; i < parts.Count - 1; i++)
            {
                System.Reflection.PropertyInfo p = owner.GetType().GetProperty(parts[i]);
                owner = p == null ? null : p.GetValue(owner);
                if (owner == null) return;
            }
            t.JumpToEnd(owner, parts[parts.Count - 1]);
        }

        public void Stop()
        {
            // Values stay at their end value and only a pending Completed is cancelled;
            // Silverlight's Stop puts the animated properties back to their base values.
            m_running = false;
        }

        /// <summary>
        /// Pause, Resume, SkipToFill and Seek do nothing in this stub.
        /// </summary>
        public void Pause() { }
        public void Resume() { }
        public void SkipToFill() { }
        public void Seek(TimeSpan offset) { }

        public ClockState GetCurrentState()
        {
            // Never reports Filling, which Silverlight gives a finished HoldEnd storyboard; here
            // the state is Stopped once Completed has been raised.
            return m_running ? ClockState.Active : ClockState.Stopped;
        }
    }
}

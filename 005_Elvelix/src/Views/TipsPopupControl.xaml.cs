/*
 * Steps a user through four tips laid side by side in TipsStackPanel, each tap of the continue
 * button sliding the panel one tip width to the left. currentPosition holds the tip on show;
 * ContinueButton_Tap advances it, computes the target X as position times TIP_WIDTH and passes it
 * to ScrollTips, which gets or installs the panel's TranslateTransform through GetHorizontalOffset
 * and animates it with Animate. A tap on the last tip, or on the dismiss button, raises
 * DismissTips so the host can close the popup.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elvelix.Resources;

namespace Elvelix.Views
{
    public partial class TipsPopupControl : UserControl
    {
        public const int FIRST_TIP = 0;
        public const int SECOND_TIP = 1;
        public const int THIRD_TIP = 2;
        public const int FOURTH_TIP = 3;

        /// <summary>
        /// Negative so that each later tip moves the panel left; moving to THIRD_TIP gives 2 * -480
        /// = -960.
        /// </summary>
        public const double TIP_WIDTH = -480.0;

        public delegate void UserRespondedEventHandler(object sender, EventArgs e);
        public event UserRespondedEventHandler DismissTips;

        /// <summary>
        /// Values outside FIRST_TIP to FOURTH_TIP match no case in ContinueButton_Tap, so a tap
        /// then does nothing.
        /// </summary>
        public int currentPosition;

        public TipsPopupControl()
        {
            InitializeComponent();
            currentPosition = FIRST_TIP;
        }

        private void ContinueButton_Tap(object sender, GestureEventArgs e)
        {
            switch (currentPosition)
            {
                case FIRST_TIP:
                    currentPosition = SECOND_TIP;
                    ScrollTips(currentPosition * TIP_WIDTH);               
                    break;

                case SECOND_TIP:
                    currentPosition = THIRD_TIP;
                    ScrollTips(currentPosition * TIP_WIDTH);
                    break;

                // Reaching the last tip relabels the continue button with the finish label and
                // hides the later button, so the next tap reaches the FOURTH_TIP case and
                // dismisses.
                case THIRD_TIP:
                    currentPosition = FOURTH_TIP;
                    TipsContinueButton.Content = Labels.TipsFinishedButton;
                    TipsLaterButton.Visibility = System.Windows.Visibility.Collapsed;
                    ScrollTips(currentPosition * TIP_WIDTH);
                    break;

                case FOURTH_TIP:
                    DismissButton_Tap(sender, e);
                    break;
            }
        }

        private void DismissButton_Tap(object sender, GestureEventArgs e)
        {
            // Raising the event is skipped when nothing subscribes; the tap's sender and arguments
            // are passed on unchanged.
            if (DismissTips != null)
                DismissTips(sender, e);
        }

        private void ScrollTips(double target)
        {
            if (this.TipsStackPanel != null)
            {

                Offset offset = GetHorizontalOffset(this.TipsStackPanel);
                // Starts from the transform's current X rather than a computed one, so a tap
                // during an animation continues from where the panel is; it runs 300 ms with no
                // delay and eases out.
                Animate(offset.Transform, offset.Transform.X, target, System.Windows.Media.TranslateTransform.XProperty, 300, 0, new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut });
            }
        }
        public struct Offset
        {
            public Double Value { get; set; }

            public System.Windows.Media.TranslateTransform Transform { get; set; }
        }

        public static Offset GetHorizontalOffset(System.Windows.FrameworkElement fe)
        {
            // Any other kind of render transform is replaced by a fresh one at X = 0, so the first
            // scroll starts from the unshifted position.
            System.Windows.Media.TranslateTransform trans = fe.RenderTransform as System.Windows.Media.TranslateTransform;
            if (trans == null)
            {
                trans = new System.Windows.Media.TranslateTransform { X = 0 };
                fe.RenderTransform = trans; //Set the transform
            }
            return new Offset { Transform = trans, Value = trans.X };
        }

        public static void Animate(
            System.Windows.Media.TranslateTransform trans, double from,
            double to, object propertyPath, int duration, int startTime,
            System.Windows.Media.Animation.IEasingFunction easing = null)
        {
            if (easing == null)
                easing = new System.Windows.Media.Animation.SineEase();

            System.Windows.Media.Animation.DoubleAnimation animationX = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = to,
                From = from,
                EasingFunction = easing,
                Duration = TimeSpan.FromMilliseconds(duration)
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(animationX, trans);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(
                animationX,
                new System.Windows.PropertyPath(propertyPath));

            System.Windows.Media.Animation.Storyboard storyboardX = new System.Windows.Media.Animation.Storyboard
            {
                BeginTime = TimeSpan.FromMilliseconds(startTime)
            };
            storyboardX.Children.Add(animationX);

            storyboardX.Begin();
        }
    }
}

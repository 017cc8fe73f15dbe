// Stand-in for Coding4Fun.Phone.Controls' RoundButton: a button with an image; called members only.
using System.Windows.Controls;
using System.Windows.Media;

namespace Coding4Fun.Phone.Controls
{
    public class RoundButton : Button
    {
        public ImageSource ImageSource { get; set; }
        public Orientation Orientation { get; set; }
        public Brush PressedBrush { get; set; }
    }
}

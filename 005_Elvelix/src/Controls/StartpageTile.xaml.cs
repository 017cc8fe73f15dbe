using System.Windows.Controls;
using System.Windows.Media;

namespace StartpageTileControl
{
    /// <summary>
    /// Quick link tile of the start page: the VisitedItem's picture with its name and note on a
    /// band along the bottom. The context menu is attached by the list's item template.
    /// </summary>
    public partial class StartpageTile : UserControl
    {
        public StartpageTile()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Dark text on a light band, for the light phone theme.
        /// </summary>
        public void SetLightLabel()
        {
            LabelBackground.Background = new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF));
            DisplayNameLabel.Foreground = new SolidColorBrush(Colors.Black);
            NoteLabel.Foreground = new SolidColorBrush(Colors.Black);
        }
    }
}

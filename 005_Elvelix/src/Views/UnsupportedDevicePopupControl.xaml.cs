/*
 * Builds a popup control whose only code loads its XAML-defined content.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elvelix.Views
{
    public partial class UnsupportedDevicePopupControl : UserControl
    {
        public UnsupportedDevicePopupControl()
        {
            InitializeComponent();
        }
    }
}

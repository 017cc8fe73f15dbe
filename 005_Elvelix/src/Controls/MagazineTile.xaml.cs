using System.Windows;
using System.Windows.Controls;

namespace MagazineTileControl
{
    /// <summary>
    /// Magazine tile of the start page: the feed's picture, its title, the top article and a
    /// badge while the feed has unread content.
    /// </summary>
    public partial class MagazineTile : UserControl
    {
        public MagazineTile()
        {
            InitializeComponent();
        }

        public string Title
        {
            get
            {
                return TitleLabel.Text;
            }
            set
            {
                TitleLabel.Text = value;
            }
        }

        public string ArticleSummary
        {
            get
            {
                return ArticleSummaryLabel.Text;
            }
            set
            {
                ArticleSummaryLabel.Text = value;
            }
        }

        public Visibility NewBadge
        {
            get
            {
                return NewBadgeBorder.Visibility;
            }
            set
            {
                NewBadgeBorder.Visibility = value;
            }
        }
    }
}

/*
 * Holds one Labels instance, created by the constructor and exposed through a settable property.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace Elvelix.Resources
{
    public class LabelsManager
    {
        public Labels Labels { get; set; }

        public LabelsManager()
        {
            Labels = new Labels();
        }
    }
}

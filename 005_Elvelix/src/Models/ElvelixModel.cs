/*
 * Gives model types one shared way to raise the INotifyPropertyChanging and INotifyPropertyChanged
 * events by property name; the helpers are protected, so only derived types can raise the events.
 */
#pragma warning disable 1591
namespace Elvelix.Models
{
#region Using Directives
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;
#endregion
    public class ElvelixModel : INotifyPropertyChanged, INotifyPropertyChanging
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public event PropertyChangingEventHandler PropertyChanging;

        protected void NotifyPropertyChanged(string propertyName)
        { 
            // With no subscribers the event is null, so this check skips raising it instead of
            // throwing a NullReferenceException.
            if ((null != PropertyChanged)) 
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        
        protected void NotifyPropertyChanging(string propertyName)
        { 
            if ((null != PropertyChanging)) 
            {
                PropertyChanging(this, new PropertyChangingEventArgs(propertyName));
            }
        }        
    }
}

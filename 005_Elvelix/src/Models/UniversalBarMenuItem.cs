/*
 * Holds the entries of a text menu as objects that raise property-change events, plus a container
 * that adds entries and switches them on or off by their text. AddToCollection lowercases the
 * label with the current culture and stores it along with its handler, its enabled flag and a
 * brush taken from the application resources. Enable and Disable lowercase their argument the same
 * way, find the first entry with matching text, and set both its flag and its brush. The container
 * exposes its list only through non-generic enumeration, in the order the entries were added.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Elvelix.Models
{
    public class UniversalBarMenuItems : IEnumerable
    {
        /// <summary>
        /// Duplicate labels are allowed here, but Enable and Disable only ever touch the first
        /// entry whose text matches.
        /// </summary>
        private System.Collections.Generic.List<UniversalBarMenuItem> allItems;

        public UniversalBarMenuItems()
        {
            allItems = new List<UniversalBarMenuItem>();
        }

        public void AddToCollection (string text, EventHandler callBack, Boolean enabled = true)  
        {
            // For example, adding "Refresh" stores "refresh", so a later Disable("REFRESH") finds
            // it because the argument is lowercased the same way; a null text throws from ToLower
            // before anything is added.
            UniversalBarMenuItem addEntry = new UniversalBarMenuItem
                {  
                    ItemText = text.ToLower(CultureInfo.CurrentCulture),  
                    Handler = callBack,   
                    Enabled = enabled,
                    ItemEnabled = (SolidColorBrush)Application.Current.Resources["PhoneForegroundBrush"],
                };
                 
                allItems.Add(addEntry);
        }

        public void Disable(string text)  
        {  
            int UBIndex = 0;  
            for (; UBIndex < allItems.Count; UBIndex++)  
            {  
                // The argument is lowercased again on every pass, and a null text throws here once
                // the list holds an entry; on an empty list the loop never runs and the call
                // simply returns.
                if (allItems[UBIndex].ItemText.Equals(text.ToLower(CultureInfo.CurrentCulture)))  
                {  
                    break;  
                }  
            }  
  
            // Reaching the end without a break means no entry matched, so the call quietly does
            // nothing.
            if (UBIndex == allItems.Count)  
            {  
                return;  
            }  
  
            // The flag and the brush are set together so the stored state and the shown color stay
            // in step.
            allItems[UBIndex].Enabled = false;
            allItems[UBIndex].ItemEnabled = (SolidColorBrush)Application.Current.Resources["PhoneDisabledBrush"];
        }  
   
        public void Enable(string text)  
        {  
            int UBIndex = 0;  
            for (; UBIndex < allItems.Count; UBIndex++)  
            {  
                if (allItems[UBIndex].ItemText.Equals(text.ToLower(CultureInfo.CurrentCulture)))  
                {  
                    break;  
                }  
            }  
  
            if (UBIndex == allItems.Count)  
            {  
                return;  
            } 
  
            allItems[UBIndex].Enabled = true;
            allItems[UBIndex].ItemEnabled = (SolidColorBrush)Application.Current.Resources["PhoneForegroundBrush"];
        }  

        #region collection implementation
        
        /// <summary>
        /// The explicit implementation hands out the list's own enumerator, so adding entries while
        /// iterating makes that enumerator throw.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator() 
        {
            return allItems.GetEnumerator();  
        }
        
        #endregion
    }

    public class UniversalBarMenuItem : INotifyPropertyChanged, INotifyPropertyChanging
    {
        #region Private fields

        string _itemText;

        EventHandler _handler;

        Boolean _enabled;

        SolidColorBrush _itemColor;

        #endregion
        #region Public properties

        public string ItemText 
        {
            get
            {
                return _itemText;
            }
            set
            {
                if (_itemText != value)
                {
                    NotifyPropertyChanging("ItemText");
                    _itemText = value;
                    NotifyPropertyChanged("ItemText");
                }
            }
        }

        public EventHandler Handler
        {
            get
            {
                return _handler;
            }
            set
            {
                if (_handler != value)
                {
                    NotifyPropertyChanging("Handler");
                    _handler = value;
                    NotifyPropertyChanged("Handler");
                }
            }
        }

        public Boolean Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                if (_enabled != value)
                {
                    NotifyPropertyChanging("Enabled");
                    _enabled = value;
                    NotifyPropertyChanged("Enabled");
                }
            }
        }

        public SolidColorBrush ItemEnabled
        {
            get
            {
                return _itemColor;
            }
            set
            {
                // Unlike the other setters, this one has no equality check, so assigning the same
                // brush still raises both notifications.
                NotifyPropertyChanging("ItemEnabled");
                _itemColor = value;
                NotifyPropertyChanged("ItemEnabled");
            }
        }

        #endregion

        #region INotifyPropertyChanged items (Setup)

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the event to a local before the null check means a subscriber detaching
            // between the check and the call cannot leave a null delegate to invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        #region INotifyPropertyChanging items (Setup)

        public event PropertyChangingEventHandler PropertyChanging;

        private void NotifyPropertyChanging(String propertyName)
        {
            PropertyChangingEventHandler handler = PropertyChanging;
            if (null != handler)
            {
                handler(this, new PropertyChangingEventArgs(propertyName));
            }
        }
        #endregion
    }
}

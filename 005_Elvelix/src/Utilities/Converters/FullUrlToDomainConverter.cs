using System;
using System.Windows.Data;

namespace Elvelix.Utilities.Converters
{
    public class FullUrlToDomainConverter : IValueConverter
    {
        #region Public methods

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be an absolute address string; a null, relative or non-string value
            // makes this line throw.
            return new Uri((string)value).Host;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new Exception("The method or operation is not implemented.");
        } 
       
        #endregion Public methods
    }
}

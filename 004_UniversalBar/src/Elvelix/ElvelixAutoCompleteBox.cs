using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Phone.Controls;
namespace Elvelix
{
    /// <summary>
    /// The ElvelixAutoCompleteBox makes it easy to add the autocomplete experience of your windows phone application.
    /// It comes pre-configured with settings we've changed in the AutoCompleteBox.
    /// </summary>
    public class ElvelixAutoCompleteBox : AutoCompleteBox
    {
        /// <summary>
        /// Instantiates a new ElvelixAutoCompleteBox
        /// </summary>
        public ElvelixAutoCompleteBox()
        {
            MinimumPrefixLength = 2;
            // With the prefix length of two, suggestions are only populated after two characters
            // and a 200 millisecond pause in typing.
            MinimumPopulateDelay = 200;
            // Sets the on-screen keyboard to the layout for web addresses.
            var inputScope = new InputScope();
            var inputScopeName = new InputScopeName();
            inputScopeName.NameValue = InputScopeNameValue.Url;
            inputScope.Names.Add(inputScopeName);
            InputScope = inputScope;
        }

        /// <summary>
        /// The TextBox that is the main display box for the auto complete box.
        /// </summary>
        public TextBox InnerTextBox
        {
            get
            {
                // Returns null until the control template has been applied, and also when the
                // template has no part named "Text" or that part is not a TextBox.
                return GetTemplateChild("Text") as TextBox;

            }
        }

    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Coding4Fun.Phone.Controls;
using Elvelix;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace UniversalBar
{
    public class UniversalBar : ContentControl
    {
        #region Constants    
        /// <summary>
        /// Values returned by GetCurrentPosition and kept in currentPosition. IN_TRANSIT is
        /// reported whenever the panel offset is not exactly one of the resting heights, for
        /// example mid-animation.
        /// </summary>
        public const int IN_TRANSIT = -1;
        public const int OFF_SCREEN = 0;
        public const int FULL_SCREEN = 1;
        public const int ENTRY_BAR = 2;
        public const int MENU_ITEMS = 3;

        /// <summary>
        /// These heights are TranslateTransform.Y offsets of the control panel, so a larger value
        /// sits lower on screen. Full screen (390) is the lowest resting spot, menu (0) the
        /// highest, and 420 pushes the bar past full screen so none of it shows.
        /// </summary>
        private const double NO_VISIBILITY_HEIGHT = 420;         // height to hide universal bar w/o flickering
        private const double FULL_SCREEN_HEIGHT = 390;           // height for full screen view
        private const double ENTRY_BAR_HEIGHT = 348;             // height for entry view
        private const double MENU_ITEMS_HEIGHT = 0;              // height for menu item view
        /// <summary>
        /// Half of the 42 gap between the full-screen (390) and entry-bar (348) offsets. A drag
        /// longer than 21 between those two states switches state.
        /// </summary>
        private const double FULLSCREEN_TO_VISIBLE_DIFFERENTIAL = 21;
        /// <summary>
        /// A drag upward from full screen must be longer than this to open the menu rather than
        /// stop at the entry bar.
        /// </summary>
        private const double FULLSCREEN_TO_MENU_DIFFERENTIAL = 216;
        /// <summary>
        /// Half of the entry-bar offset (348 / 2 = 174). A drag longer than this between entry bar
        /// and menu switches state.
        /// </summary>
        private const double VISIBLE_TO_MENU_DIFFERENTIAL = 174;
        /// <summary>
        /// Drag distance, in the same units, that the menu case compares against before going to
        /// full screen.
        /// </summary>
        private const double MENU_TO_FULLSCREEN_DIFFERENTIAL = 369;
        /// <summary>
        /// In the gesture velocity units. Negative vertical velocity is upward, so flicks faster
        /// than -2000 open the menu.
        /// </summary>
        private const double FlickVelocity = 2000;
        
        #endregion

        #region Structures & Delegates

        /// <summary>
        /// Struct to encapsulate translate transformation & offset value
        /// </summary>
        public struct Offset
        {
            public double Value { get; set; }
            public TranslateTransform Transform { get; set; }
        }
        
        /// <summary>
        /// Delegate to handle view transfer
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void UniversalBarEventHandler(object sender, UniversalBarEventArgs e);
        
        #endregion

        #region Handlers & Callbacks
        //
        // Class events
        //
        public event KeyEventHandler AutoCompleteBoxKeyUp;                               // auto-complete box 
        public event RoutedEventHandler AutoCompleteBoxGotFocus;                         // updating UniversalBar's focus state to true
        public event SelectionChangedEventHandler AutoCompleteBoxSelectionChanged;       // for any selection change event
        public event RoutedEventHandler AutoCompleteBoxLostFocus;                        // updating UniversalBar's focus state to false
        public event RoutedPropertyChangingEventHandler<bool> AutoCompleteBoxDropDownOpening; // resize URL text box when drop down opens
        public event RoutedEventHandler MultiTabSelectionWindowButtonClicked;            // cover page exit / invoke multi-tab selection window
        public event RoutedEventHandler UniversalBarToFullScreen;                        // full-screen flag update
        public event RoutedEventHandler UniversalBarToViewable;                          // entry/viewable flag update
        public event EventHandler<GestureEventArgs> MenuButtonClicked;                   // animates up from all-the-way-down position
        public event EventHandler<GestureEventArgs> MenuItemClicked;                     // handling menu item tap events
        public event EventHandler<GestureEventArgs> RefreshButtonClicked;                // toggled-state button animation
        public event EventHandler<GestureEventArgs> StopBorderButtonClicked;             // toggled-state button animation
        public event EventHandler<GestureEventArgs> SmartTextTap;                         // bin ElvelixAutoComplete selection to smart text visibility
        //
        // Class Callbacks (for now, this is the only one)
        //
        public event UniversalBarEventHandler PageTransitionCallback;                    // callback from host app

        #endregion

        #region Attributes

        /// <summary>
        /// Stores passed PageTransitionCallback event args
        /// </summary>
        public UniversalBarEventArgs PageTransitionEventArgs;
        
        /// <summary>
        /// Current position of the view, initially set to entry bar view
        /// </summary>
        private int currentPosition = ENTRY_BAR;

        /// <summary>
        /// URL enter text box
        /// </summary>
        private ElvelixAutoCompleteBox enterURLAutoCompleteBox;

        /// <summary>
        /// Stores current page is offline icon
        /// </summary>
        private Border imageSavedPage;

        /// <summary>
        /// Border around menu icon
        /// </summary>
        private Border menuButtonBorder;
        
        /// <summary>
        /// Border around refresh page icon
        /// </summary>
        private Border refreshButtonBorder;

        /// <summary>
        /// Border around stop page request icon
        /// </summary>
        private Border stopButtonBorder;

        /// <summary>
        /// Border around smart text icon
        /// </summary>
        private Border smartTextBorder;

        /// <summary>
        /// Container canvas for URL bar icons
        /// </summary>
        private Canvas enterURLButtonStack;

        /// <summary>
        /// Stores address panel grid. Button stack and text display for active website is in this grid
        /// </summary>
        private Grid addressPanel;

        /// <summary>
        /// Encompass master component of the Universal Bar
        /// </summary>
        private Grid controlPanel;

        /// <summary>
        /// Grid that storing refresh and stop page buttons
        /// </summary>
        private Grid requestPanel;

        /// <summary>
        /// List box containing all of the menu items in the Universal Bar menu
        /// </summary>
        private ListBox menuItems;

        /// <summary>
        /// Controls a progress request of a page load
        /// </summary>
        private ProgressBar progressBar;
        
        /// <summary>
        /// Multi-Tab window button attached to the first bit of visibility of the Universal Bar
        /// </summary>
        private RoundButton multiTabWindowButton;

        /// <summary>
        /// A smart text border being overlayed over the inset of the address panel through an animation
        /// </summary>
        private TextBlock smartTextBlock;

        /// <summary>
        /// Our flag to enable full screen mode
        /// </summary>
        private bool fullScreenEnabled = false;

        /// <summary>
        /// Forcing local applies in only one event process
        /// </summary>
        private bool localsAdded = false;

        /// <summary>
        /// Our flag for all page request wait states
        /// </summary>
        private bool requestPending = false;

        /// <summary>
        /// Our flag for our smart text view is enabled
        /// Set to true when smart text is enabled
        /// Is reset to false after user is done with smart text transitions
        /// </summary>
        private bool smartTextVisible = false;
        
        /// <summary>
        /// Our flag to capture events directed solely from the Control Panel
        /// Set to true when a drag is started on the control panel in full screen
        /// Is reset to false once the drag is completed
        /// </summary>
        private bool controlPanelDrag = false;
        
        /// <summary>
        /// Flag to prevent false motion on controlpanel if flick is invoked
        /// </summary>
        private bool isAFlick = false;
        
        /// <summary>
        /// Flag to signal if your URL bar text box is focused on for data entry
        /// </summary>
        private bool enterURLBoxFocus = false;
        
        #endregion
        
        #region CLR Properties
        
        /// <summary>
        /// Constructor 
        /// </summary>
        public UniversalBar()
        {
            // Makes the control pick up its default style and template.
            this.DefaultStyleKey = typeof(UniversalBar);
            // Runs before the template exists, so no panel moves. It records ENTRY_BAR as the
            // starting position, and no host handlers can be attached yet.
            this.ToEntryBarViewable();
        }

        /// <summary>
        /// Gets the value of the address panel grid
        /// </summary>
        /// <returns>Grid</returns>
        public Grid GetAddressPanel()
        {
            return addressPanel;
        }
        
        /// <summary>
        /// Gets the value of the URL enter text box
        /// </summary>
        /// <returns>ElvelixAutoCompleteBox</returns>
        public ElvelixAutoCompleteBox GetEnterURLTextBox()
        {
            return enterURLAutoCompleteBox;
        }
        
        /// <summary>
        /// Gets the value of the URL icon enter container
        /// </summary>
        /// <returns>Canvas</returns>
        public Canvas GetURLButtonStack()
        {
            return enterURLButtonStack;
        }
        
        /// <summary>
        /// Gets the value of the multi-tab selection button
        /// </summary>
        /// <returns>RoundButton</returns>
        public RoundButton GetMultiTabSelectionButton()
        {
            return multiTabWindowButton;
        }
        
        /// <summary>
        /// Gets the border around menu icon
        /// </summary>
        /// <returns>Border</returns>
        public Border GetMenuButtonBorder()
        {
            return menuButtonBorder;
        }

        /// <summary>
        /// Gets the border around offline icon
        /// </summary>
        /// <returns>Border</returns>
        public Border GetSavedPageIcon()
        {
            return imageSavedPage;   
        }

        /// <summary>
        /// Gets the text block to centermost part of smart text border
        /// </summary>
        /// <returns>TextBlock</returns>
        public TextBlock GetSmartTextBorderLabel()
        {
            return smartTextBlock;
        }
        
        /// <summary>
        /// Gets the request page progress bar
        /// </summary>
        /// <returns>ProgressBar</returns>
        public ProgressBar GetProgressBar()
        {
            return progressBar;
        }
        
        /// <summary>
        /// Gets the menu items list box
        /// </summary>
        /// <returns>ListBox</returns>
        public ListBox GetMenuItems()
        {
            return menuItems;
        }

        /// <summary>
        /// Updates the url bar text to the requesting text
        /// </summary>
        /// <param name="text"></param>
        public void UpdateURLBarText(string text)
        {
            enterURLAutoCompleteBox.Text = text;
        }
        
        /// <summary>
        /// Accessor that check menu status
        /// </summary>
        /// <returns>TRUE/FALSE</returns>
        public bool IsMenuOpen()
        {
            return (GetCurrentPosition() == UniversalBar.MENU_ITEMS);
        }
        
        /// <summary>
        /// Accessor to check fullscreen status
        /// </summary>
        /// <returns>TRUE/FALSE</returns>
        public bool IsFullScreen()
        {
            return (GetCurrentPosition() == UniversalBar.FULL_SCREEN);
        }

        /// <summary>
        /// Accessor & Mutator for fullscreen status
        /// </summary>
        public bool IsFullScreenEnabled
        {
            get
            {
                return fullScreenEnabled;
            }
            set
            {
                fullScreenEnabled = value;
            }
        }

        /// <summary>
        /// Accessor & Mutator to know if the user is in a URL & touching the entry box
        /// </summary>
        public bool EnterURLBoxFocused
        {
            get
            {
                return enterURLBoxFocus;
            }

            private set
            {
                enterURLBoxFocus = value;
            }
        }

        /// <summary>
        /// Accessor & Mutator to know if the client is trying to request a page
        /// </summary>
        public bool RequestPending
        {
            get
            {
                return requestPending;
            }

            private set
            {
                requestPending = value;
            }
        }

        /// <summary>
        /// Accessor & Mutator to know if the client is trying toceate / destroy the smart text view
        /// </summary>
        public bool SmartTextVisible
        {
            get
            {
                return smartTextVisible;
            }

            private set
            {
                smartTextVisible = value;
            }
        }
        
        #endregion

        #region Event Based Methods

        //
        // APIs for keeping the text box editing area predictable -------
        //
        public void PadLeftAndRightIcons()
        {
            // Margins change only while the URL box is unfocused, so the editing area does not
            // shift under the user's typing. ToURLEntrySize does the reverse and acts only while
            // focused.
            if (enterURLBoxFocus == false)
                enterURLAutoCompleteBox.Margin = new Thickness(105, 0, 96, 0);
        }

        public void PadRightIconsOnly()
        {
            // Unlike its siblings this one tolerates a missing text box. The others need the
            // template applied first.
            if ((enterURLAutoCompleteBox != null) && (enterURLBoxFocus == false))
                enterURLAutoCompleteBox.Margin = new Thickness(72, 0, 96, 0);
        }

        public void ClearIconPadding()
        {
            if (enterURLBoxFocus == false)
                enterURLAutoCompleteBox.Margin = new Thickness(72, 0, 58, 0);
        }
        
        public void ToURLEntrySize()
        {
            if (enterURLBoxFocus == true)
                enterURLAutoCompleteBox.Margin = new Thickness(0);
        }
        //
        // -----------------------------------------------------------------
        //

        //
        // Used for focusing on URL up animation
        //
        private void FocusEnterURLTextBox()
        {
            enterURLAutoCompleteBox.Focus();
        }
        
        /// <summary>
        /// Displays a refresh button
        /// </summary>
        public void ShowRefreshButton()
        {
            // ShowStopButton has no null check, so it must only be called after OnApplyTemplate.
            if ((refreshButtonBorder != null) && (stopButtonBorder != null))
            {
                refreshButtonBorder.Visibility = Visibility.Visible;
                stopButtonBorder.Visibility = Visibility.Collapsed;
            }
        }
        
        /// <summary>
        /// Displays a stop request button
        /// </summary>
        public void ShowStopButton()
        {
            stopButtonBorder.Visibility = Visibility.Visible;
            refreshButtonBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Hide both refresh, stop page request buttons
        /// </summary>
        public void HideRequestButtons()
        {
            if (requestPanel != null)
                requestPanel.Visibility = Visibility.Collapsed;
        }
        
        /// <summary>
        /// Reveals the refresh and stop request buttons
        /// </summary>
        public void DisplayRequestButtons()
        {
            if (requestPanel != null)
                requestPanel.Visibility = Visibility.Visible;
        }
        
        /// <summary>
        /// Displays the menu button
        /// </summary>
        public void ShowMenuButton()
        {
            // While typing in the URL box the menu button stays hidden. IsHitTestVisible is set
            // together with Visibility so the hidden border cannot take taps.
            if (!enterURLBoxFocus)
            {
                menuButtonBorder.Visibility = Visibility.Visible;
                menuButtonBorder.IsHitTestVisible = true;
            }
        }
        
        /// <summary>
        /// Hides the menu button
        /// </summary>
        public void HideMenuButton()
        {
            menuButtonBorder.Visibility = Visibility.Collapsed;
            menuButtonBorder.IsHitTestVisible = false;
        }
        
        
        /// <summary>
        /// Shows the smart text layback
        /// </summary>
        public void ShowSmartText()
        {
            // The flag is set before the animation and cleared only in RestoreAddressPanel, after
            // the lowering animation completes. Taps in full screen are ignored for that whole
            // span.
            smartTextVisible = true;
            smartTextBorder.Visibility = Visibility.Visible;
            addressPanel.Visibility = Visibility.Collapsed;
            RaiseSmartText();
        }
        
        /// <summary>
        /// Selects the whole address so typing replaces it
        /// </summary>
        public void SelectEnterURLTextBoxText()
        {
            if (enterURLAutoCompleteBox != null && enterURLAutoCompleteBox.InnerTextBox != null)
                enterURLAutoCompleteBox.InnerTextBox.SelectAll();
        }

        /// <summary>
        /// Brings the smart text of the selected page text back into view
        /// </summary>
        public void SelectSmartText()
        {
            if (smartTextBlock != null && !string.IsNullOrEmpty(smartTextBlock.Text) && !smartTextVisible)
                ShowSmartText();
        }

        /// <summary>
        /// Hides the smart text we are currently displaying
        /// </summary>
        public void HideSmartText()
        {
            LowerSmartText();
        }
        
        /// <summary>
        /// Swipe Smart Text up out of address bar view
        /// </summary>
        private void RaiseSmartText()
        {
            // At the entry bar the smart text rises to 0. In other states it rises to -42, the
            // same 42 that separates the full-screen and entry-bar offsets.
            if ( currentPosition == ENTRY_BAR)
                AnchorAnimation(smartTextBorder, 0);
            else
                AnchorAnimation(smartTextBorder, -42);
        }

        /// <summary>
        /// Repost smart text to its resting state in the URL entry bar
        /// </summary>
        private void LowerSmartText()
        {
            // Lowers to 72 at the entry bar or 30 otherwise, then swaps back to the address panel.
            if (currentPosition == ENTRY_BAR)
                AnchorAnimation(smartTextBorder, 72, new Action(RestoreAddressPanel));
            else AnchorAnimation(smartTextBorder, 30, new Action(RestoreAddressPanel));
        }

        /// <summary>
        /// Hides the smart text border and shows the address panel again
        /// </summary>
        private void RestoreAddressPanel()
        {
            smartTextBorder.Visibility = Visibility.Collapsed;
            addressPanel.Visibility = Visibility.Visible;
            smartTextVisible = false;
        }
        
        /// <summary>
        /// Disables the enter url bar for input
        /// </summary>
        public void DisableKeyboard()
        {
            if ( enterURLAutoCompleteBox != null)
                enterURLAutoCompleteBox.IsHitTestVisible = false;
        }
        
        /// <summary>
        /// Enables the enter url bar for input
        /// </summary>
        public void EnableKeyboard()
        {
            if (enterURLAutoCompleteBox != null)
                enterURLAutoCompleteBox.IsHitTestVisible = true;
        }

        /// <summary>
        /// Gets the state of the current control panel
        /// </summary>
        /// <returns>int(STATEVALUE)</returns>
        public int GetCurrentPosition()
        {
            if (controlPanel != null)
            {
                double currentOffset = UniversalBar.GetVerticalOffset(controlPanel).Value;
            
                // Only exact matches count as a resting state
                if ( currentOffset == FULL_SCREEN_HEIGHT)
                    return UniversalBar.FULL_SCREEN;
                else if ( currentOffset == ENTRY_BAR_HEIGHT)
                    return UniversalBar.ENTRY_BAR;
                else if (currentOffset == MENU_ITEMS_HEIGHT)
                    return UniversalBar.MENU_ITEMS; 
            
            }
            
            return UniversalBar.IN_TRANSIT;
        }

        /// <summary>
        /// Shows the number on the multiwindow button
        /// </summary>
        /// <param name="numWindows"></param>
        public void SetNumberOfAvailableWindows(int numWindows)
        {
            if ( multiTabWindowButton != null)
            {
                StringBuilder src = new StringBuilder();
                src.Append("/UniversalBar;component/Resources/");
                // Example: 3 windows loads "/UniversalBar;component/Resources/3_window.png". An
                // image must exist in the resources for every count passed in.
                src.Append(Convert.ToString(numWindows));
                src.Append("_window.png");

                multiTabWindowButton.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri(src.ToString(), UriKind.RelativeOrAbsolute));
            }
        }

        #endregion

        #region Private Class Handler Methods

        //
        // Routing argument to private class handlers, these kick off our own local events to host developers.
        //

        /// <summary>
        /// Handles when a key is pressed inside the url text box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterURLTextBox_KeyUp(object sender, KeyEventArgs e)
        {
            if (AutoCompleteBoxKeyUp != null)
                AutoCompleteBoxKeyUp(sender, e);
        }

        /// <summary>
        /// Lets host know we are now focused on the url text box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterURLTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Set before notifying the host, so host handlers already see EnterURLBoxFocused as
            // true and the padding methods act accordingly.
            enterURLBoxFocus = true;

            if (AutoCompleteBoxGotFocus != null)
                AutoCompleteBoxGotFocus(sender, e);
        }
        
        /// <summary>
        /// Relays selection change events to host
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterURLTextBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
          if (AutoCompleteBoxSelectionChanged != null)
                AutoCompleteBoxSelectionChanged(sender, e);
        }

        /// <summary>
        /// Lets host know we are no longer focused on the url text box
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterURLTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Cleared before notifying the host, so padding calls made from the handler take
            // effect.
            enterURLBoxFocus = false;

            if (AutoCompleteBoxLostFocus != null)
                AutoCompleteBoxLostFocus(sender, e);
        }

        /// <summary>
        /// Relays a drop down event in the url box to host - we need to do things to padding here due to box sizing
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnterURLTextBox_DropDownOpening(object sender, RoutedPropertyChangingEventArgs<bool> e)
        {
            if (AutoCompleteBoxDropDownOpening != null)
                AutoCompleteBoxDropDownOpening(sender, e);
        }

        
        /// <summary>
        /// Tracks click events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UrlBarMultiWindowButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (MultiTabSelectionWindowButtonClicked != null)
                MultiTabSelectionWindowButtonClicked(sender, e);
        }

        /// <summary>
        /// Invoke for menu button click
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UrlBarMenuButton_Click(object sender, GestureEventArgs e)
        {
            if (MenuButtonClicked != null)
                MenuButtonClicked(sender, e);
        }

        
        /// <summary>
        /// Print for refresh button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UrlBarRefreshButton_Click(object sender, GestureEventArgs e)
        {
            if (RefreshButtonClicked != null)
                RefreshButtonClicked(sender, e);
        }

    
        /// <summary>
        /// Print for stop page request button clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UrlBarStopBorderButton_Click(object sender, GestureEventArgs e)
        {
            if (StopBorderButtonClicked != null)
                StopBorderButtonClicked(sender, e);
        }

        /// <summary>
        /// Print for smart text entry
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SmartTextBorder_Tap(object sender, GestureEventArgs e)
        {
            if (SmartTextTap != null)
                SmartTextTap(sender, e);
        }
        
        /// <summary>
        /// Print for entry to menu items list
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MenuItem_Tap(object sender, GestureEventArgs e)
        {
            if (MenuItemClicked != null)
            {
                MenuItemClicked(sender, e);

                // Returns the menu to its first item after the host has handled the tap. This only
                // happens when a host handler is attached and the list is not empty.
                if (menuItems != null && menuItems.Items.Count > 0)
                    menuItems.ScrollIntoView(menuItems.Items[0]);
            }
        }
        
        /// <summary>
        /// Direct any lostfocus calls to minimize menus
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ControlPanel_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving focus only collapses the menu. Full screen and entry bar are left as they
            // are.
            if (IsMenuOpen())
            {
                ToEntryBarViewable();
            }
        }

			
        /// <summary>
        /// Handle any tap events on the master panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ControlPanel_Tap(object sender, RoutedEventArgs e)
        {
            // A tap in full screen opens the menu, unless smart text is showing.
            if (IsFullScreen() && !smartTextVisible)
            {
                ShowMenuItems();
            }
        }
        
        #endregion

        #region Private Gesture Handlers

        /// <summary>
        /// To initialize gesture processing for our control panel objects.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GestureListener_DragStarted(object sender, DragStartedGestureEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;

            // Only the menu button and the control panel get this handler, so the cast always
            // yields one of them.
            if (fe.Equals(controlPanel))
            {
                // the control panel itself is only dragged in full screen
                if (!IsFullScreen())
                    return;

                this.controlPanelDrag = true;
            }

            this.isAFlick = false;

            // full screen needs this
            if (GetCurrentPosition() == FULL_SCREEN)
                RaiseAddressPanel();
        }

        /// <summary>
        /// Event progression as Universal Bar is being dragged
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GestureListener_DragDelta(object sender, DragDeltaGestureEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;

            // Same filtering as in DragCompleted. Without it, a control-panel drag would be moved
            // by both listeners and travel roughly twice the finger distance.
            if (controlPanelDrag == true && fe.Equals(this.menuButtonBorder))
            {
                // we absorb events on stateful drags of the control panel
                return;
            }
            else if (controlPanelDrag == false && fe.Equals(this.controlPanel))
            {
                return;
            }

            // Applies the change to the live offset. Example: at 340, a change of +20 gives 360.
            // That is accepted when full screen is enabled (limit 390) but rejected at the
            // entry-bar limit of 348.
            double offset = UniversalBar.GetVerticalOffset(controlPanel).Value + e.VerticalChange;
            double upperLimit = fullScreenEnabled ? FULL_SCREEN_HEIGHT : ENTRY_BAR_HEIGHT;
            
            // An out-of-range step is dropped whole rather than clamped, so the panel may stop a
            // little short of the limit. Offsets never go above the limit or below 0 through
            // dragging.
            if (offset > upperLimit || offset < MENU_ITEMS_HEIGHT)
                return;

            UniversalBar.SetVerticalOffset(controlPanel, offset);
        }
        
        /// <summary>
        /// At the end of an object drag, snap the control panel to the nearest resting state
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GestureListener_DragCompleted(object sender, DragCompletedGestureEventArgs e)
        {
            // A flick already chose and animated a target state, so the drag's own snap is skipped
            // to avoid a second, competing animation. DragStarted clears this flag for the next
            // gesture.
            if (isAFlick == true)
                return;


            FrameworkElement fe = sender as FrameworkElement;

            // The menu button and the control panel each have a listener. While a control-panel
            // drag is active, events from the menu button are dropped so one finger movement is
            // handled once.
            if (controlPanelDrag && fe.Equals(this.menuButtonBorder))
            {
                // absorb menu button events while the control panel is being dragged
                return;
            }
            else if (controlPanelDrag == false && fe.Equals(this.controlPanel))
            {
                return;
            }

            // The switch uses the stored currentPosition, not GetCurrentPosition, because after a
            // drag the offset is rarely an exact resting height and would read as IN_TRANSIT.
            // Worked example in FULL_SCREEN: a VerticalChange of -250 exceeds 216 and opens the
            // menu, -50 exceeds 21 and goes to the entry bar, and -10 snaps back.
            switch (currentPosition)
            {
                case FULL_SCREEN:
                    // Both the magnitude and the sign are checked. Downward drags (positive
                    // change) from full screen always fall through to snapping back.
                    if (Math.Abs(e.VerticalChange) > FULLSCREEN_TO_MENU_DIFFERENTIAL && e.VerticalChange < 0)
                    {
                        ShowMenuItems();
                    }
                    else if (Math.Abs(e.VerticalChange) > FULLSCREEN_TO_VISIBLE_DIFFERENTIAL && e.VerticalChange < 0)
                    {
                        ToEntryBarViewable();
                    }
                    else
                    {
                        LowerAddressPanel();
                        ToFullScreen();
                    }
                    break;

                case ENTRY_BAR:
                    if (Math.Abs(e.VerticalChange) > VISIBLE_TO_MENU_DIFFERENTIAL && e.VerticalChange < 0)
                    {
                        ShowMenuItems();
                    }
                    else if (Math.Abs(e.VerticalChange) > FULLSCREEN_TO_VISIBLE_DIFFERENTIAL && e.VerticalChange > 0)
                    {
                        ToFullScreen();
                    }
                    else
                    {
                        ToEntryBarViewable();
                    }
                    break;

                case MENU_ITEMS:
                    // A downward drag over 174 from the menu lands on the entry bar, unless full
                    // screen is enabled and the drag is over 369, which goes to full screen.
                    if (Math.Abs(e.VerticalChange) > VISIBLE_TO_MENU_DIFFERENTIAL && e.VerticalChange > 0
                        && !(fullScreenEnabled && e.VerticalChange > MENU_TO_FULLSCREEN_DIFFERENTIAL))
                    {
                        ToEntryBarViewable();
                    }
                    else if (Math.Abs(e.VerticalChange) > MENU_TO_FULLSCREEN_DIFFERENTIAL && e.VerticalChange > 0)
                    {
                        ToFullScreen();
                    }
                    else
                    {
                        ShowMenuItems();
                    }
                    break;
            }

            this.controlPanelDrag = false;
        }

        /// <summary>
        /// To handle Universal Bar flicks
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void GestureListener_Flick(object sender, FlickGestureEventArgs e)
        {
            FrameworkElement fe = sender as FrameworkElement;

            // the control panel itself only reacts to flicks in full screen mode
            if (fe.Equals(controlPanel) && !IsFullScreen())
                return;

            // Upward flick opens the menu. Downward flick goes to full screen when enabled,
            // otherwise to the entry bar. Slower flicks leave isAFlick false so the drag snap
            // still runs.
            if (e.VerticalVelocity < -FlickVelocity)
            {
                isAFlick = true;
                ShowMenuItems();
            }
            else if (e.VerticalVelocity > FlickVelocity)
            {
                isAFlick = true;
                if (fullScreenEnabled)
                    ToFullScreen();
                else
                    ToEntryBarViewable();
            }
            
        }

        void GestureListener_GestureCompleted(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
        }

        #endregion
        
        #region Utility Methods 
        
        /// <summary>
        /// Anchor Macro
        /// </summary>
        /// <param name="fe"></param>
        /// <param name="target"></param>
        /// <param name="callback"></param>
        public static void AnchorAnimation(FrameworkElement fe, double target, Action callback = null)
        {
            // The animation starts from the element's current Y, so it continues from wherever a
            // drag or earlier animation left it. A null element is ignored, which lets the
            // constructor call ToEntryBarViewable before the template parts exist. Duration is 300
            // ms with a sine ease-out.
            if (fe != null)
                UniversalBar.Animate(
                    UniversalBar.GetVerticalOffset(fe).Transform,
                    UniversalBar.GetVerticalOffset(fe).Transform.Y,
                    target,
                    TranslateTransform.YProperty,
                    300,
                    0,
                    new SineEase() { EasingMode = EasingMode.EaseOut }, callback);
        }
        
        /// <summary>
        /// Initialize transition control with FULLSCREEN state
        /// </summary>
        public void ToFullScreen()
        {
            // When full screen is disabled the call does nothing: no move, no position change, no
            // event.
            if (this.fullScreenEnabled == false)
                return;

            // Items[0] throws on an empty list, and menuItems is null before the template is
            // applied. Either way scrolling is skipped.
            try
            {
                menuItems.ScrollIntoView(menuItems.Items[0]);
            }
            catch
            {
            }

            // currentPosition is set immediately, while GetCurrentPosition keeps returning
            // IN_TRANSIT until the 300 ms animation lands exactly on 390.
            currentPosition = FULL_SCREEN;
            // The address panel is lowered only after arrival, to make room for the button stack
            // in full screen.
            AnchorAnimation(controlPanel, FULL_SCREEN_HEIGHT, new Action(LowerAddressPanel));

            if (UniversalBarToFullScreen != null)
                UniversalBarToFullScreen(this, new RoutedEventArgs());
        }

        /// <summary>
        /// Sets the Universal Bar to its default viewable entry state
        /// </summary>
        public void ToEntryBarViewable(bool focusUrl = false)
        {
            // if the universal bar is popped to full screen we need to have the items return
            // to their top state in the container, otherwise the host has to reset these manually
            if (menuItems != null && menuItems.ItemsSource != null)
            {
                // Same guard as in ToFullScreen. Here it also runs only when an ItemsSource is
                // set.
                try
                {
                    menuItems.ScrollIntoView(menuItems.Items[0]);
                }
                catch { }
            }

            if (focusUrl)
            {
                // The address panel goes back to offset 0 in both branches. With focusUrl, the
                // text box is focused only once the panel has reached 348.
                this.RaiseAddressPanel();
                AnchorAnimation(controlPanel, ENTRY_BAR_HEIGHT, new Action(FocusEnterURLTextBox));
            }
            else
            {
                this.RaiseAddressPanel();
                AnchorAnimation(controlPanel, ENTRY_BAR_HEIGHT);
            }
                

            // Set before the animation ends, as in ToFullScreen, and the host event also fires
            // before arrival.
            currentPosition = ENTRY_BAR;

            if (UniversalBarToViewable != null)
                UniversalBarToViewable(this, new RoutedEventArgs());
        }
        
        /// <summary>
        /// Displays all of the menu items in the handoff list
        /// </summary>
        public void ShowMenuItems()
        {
            // The address panel goes back to 0, since the menu view does not use the full-screen
            // offset of 30.
            RaiseAddressPanel();

            AnchorAnimation(controlPanel, MENU_ITEMS_HEIGHT);
            
            // this event will need captured and actioned on our end for focus
            Focus();
            // Taking focus here is what lets ControlPanel_LostFocus close the menu once focus
            // moves elsewhere.
            currentPosition = MENU_ITEMS;
        }
        
        /// <summary>
        /// Maintain current parameters
        /// </summary>
        public void FreezeHeight()
        {
             // Starts a new animation to the current Y, so the panel holds where it is.
             UniversalBar.AnchorAnimation(controlPanel, UniversalBar.GetVerticalOffset(controlPanel).Transform.Y);
        }
        
        /// <summary>
        /// This method is used to send the control panel off screen in full screen mode, avoids flickering
        /// </summary>
        public void DropUniversalBar()
        {
            // 420 is below the full-screen offset of 390, so the bar leaves the screen. OFF_SCREEN
            // is recorded even though GetCurrentPosition will report IN_TRANSIT at 420.
            AnchorAnimation(controlPanel, NO_VISIBILITY_HEIGHT);
            currentPosition = OFF_SCREEN;
        }
        
        /// <summary>
        /// Method that moves the addressPanel up to its resting offset
        /// </summary>
        private void RaiseAddressPanel()
        {
            AnchorAnimation(addressPanel, 0);
        }

        /// <summary>
        ///  Method that moves the addressPanel down to fit the stack button in full screen mode
        /// </summary>
        private void LowerAddressPanel()
        {
            // While smart text is shown the address panel is collapsed, so it is not moved. This
            // keeps it at the offset RestoreAddressPanel expects.
            if (!smartTextVisible)
                AnchorAnimation(addressPanel, 30);
        }

        /// <summary>
        /// Attaches an offset translation to the current UI element
        /// </summary>
        /// <param name="fe"></param>
        /// <param name="offset"></param>
        public static void SetVerticalOffset(FrameworkElement fe, double offset)
        {
            // Any non-translate RenderTransform is replaced, not combined.
            if (fe.RenderTransform is TranslateTransform)
            {
                (fe.RenderTransform as TranslateTransform).Y = offset;
            }
            else
            {
                fe.RenderTransform = new TranslateTransform() { Y = offset };
            }
        }
        
        /// <summary>
        /// Gets the current vertical offset of a control
        /// </summary>
        /// <param name="fe"></param>
        /// <returns></returns>
        public static Offset GetVerticalOffset(FrameworkElement fe)
        {
            // This has a side effect: an element without a TranslateTransform gets a new one at Y
            // = 0, replacing whatever RenderTransform it had. Value is a snapshot and does not
            // track later changes.
            TranslateTransform transform = fe.RenderTransform as TranslateTransform;

            if (transform == null)
            {
                transform = new TranslateTransform { Y = 0 };
                fe.RenderTransform = transform;
            }

            // Offset pairs the transform with its Y at call time, so callers can both read the
            // value and animate the same transform.
            return new Offset() { Transform = transform, Value = transform.Y };
        }

        /// <summary>
        /// Macro used for animating our panel resize into and out of our viewable FX area
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <param name="propertyPath"></param>
        /// <param name="duration"></param>
        /// <param name="startTime"></param>
        /// <param name="completed"></param>
        public static void Animate(TranslateTransform trans, double from, double to, object propertyPath, int duration, int startTime, IEasingFunction easing = null, Action completed = null)
        {
            if (easing == null)
                easing = new SineEase();

            // From is set explicitly, so a value passed in that differs from the current Y makes
            // the element jump before animating.
            DoubleAnimation animation = new DoubleAnimation()
            {
                To = to,
                From = from,
                EasingFunction = easing,
                Duration = TimeSpan.FromMilliseconds(duration)
            };

            Storyboard.SetTarget(animation, trans);

            Storyboard.SetTargetProperty(animation, new PropertyPath(propertyPath));

            // BeginTime delays the start by startTime milliseconds. AnchorAnimation passes 0.
            Storyboard storyboard = new Storyboard()
            {
                BeginTime = TimeSpan.FromMilliseconds(startTime)
            };

            if (completed != null)
            {
                // The callback runs only when the storyboard completes. Callers rely on this to
                // act after the move finishes: focus the URL box, lower the address panel, or
                // restore it after smart text.
                storyboard.Completed += (s, e) =>
                {
                    completed();
                };
            }

            storyboard.Children.Add(animation);
            
            storyboard.Begin();
        }
        
        #endregion

        #region Overrides, Loaders, Methods
        //
        // Generic onApplyTemplates overload, used to build our Control Panel and interrogate Gesture/Drag 
        // Events, etc, etc.
        //
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Handlers are wired only while localsAdded is false, to avoid attaching them twice.
            if (!localsAdded)
            {
                //
                // Scan for multi-tab selection button
                //
                multiTabWindowButton = base.GetTemplateChild("UrlBarMultiWindowButton") as RoundButton;
                // GetTemplateChild with "as" yields null for a missing part, and the next line
                // would then throw. The template must supply every named part.
                multiTabWindowButton.Click += new RoutedEventHandler(UrlBarMultiWindowButton_Click);
                
                //
                // Scan for menu items list
                //
                menuItems = base.GetTemplateChild("MenuItems") as ListBox;
                menuItems.Tap += new EventHandler<GestureEventArgs>(MenuItem_Tap);

                //
                // Scan for menu expand button
                //
                menuButtonBorder = base.GetTemplateChild("LoadMenu") as Border;
                menuButtonBorder.Tap += new EventHandler<GestureEventArgs>(UrlBarMenuButton_Click);

                //
                // Scan refresh button tap
                //
                refreshButtonBorder = base.GetTemplateChild("RefreshPage") as Border;
                refreshButtonBorder.Tap += new EventHandler<GestureEventArgs>(UrlBarRefreshButton_Click);

                //
                // Scan stop request pressed
                //
                stopButtonBorder = base.GetTemplateChild("StopPageLoad") as Border;
                stopButtonBorder.Tap += new EventHandler<GestureEventArgs>(UrlBarStopBorderButton_Click);

                //
                // Scan for auto-complete box events
                //
                enterURLAutoCompleteBox = base.GetTemplateChild("EnterURLTextBox") as ElvelixAutoCompleteBox;
                enterURLAutoCompleteBox.KeyUp += new KeyEventHandler(EnterURLTextBox_KeyUp);
                enterURLAutoCompleteBox.GotFocus += new RoutedEventHandler(EnterURLTextBox_GotFocus);
                enterURLAutoCompleteBox.SelectionChanged += new SelectionChangedEventHandler(EnterURLTextBox_SelectionChanged);
                enterURLAutoCompleteBox.LostFocus += new RoutedEventHandler(EnterURLTextBox_LostFocus);
                enterURLAutoCompleteBox.DropDownOpening += new RoutedPropertyChangingEventHandler<bool>(EnterURLTextBox_DropDownOpening);
            
                //
                // Scan for our smart text stuff
                //
                smartTextBorder = base.GetTemplateChild("SmartTextBorder") as Border;
                smartTextBorder.Tap += new EventHandler<GestureEventArgs>(SmartTextBorder_Tap);


                //
                // Scan for tap events on the control panel
                //
                controlPanel = base.GetTemplateChild("ControlPanel") as Grid;
                controlPanel.Tap += new EventHandler<GestureEventArgs>(ControlPanel_Tap);
                

                //
                // Grab border for our selected page indicator
                //
                imageSavedPage = base.GetTemplateChild("OfflinePageIcon") as Border;
                // stopButtonBorder is fetched again here. It is the same template part as above,
                // and its Tap handler stays attached.
                stopButtonBorder = base.GetTemplateChild("StopPageLoad") as Border;
                
                //
                // Scan for other modules
                //
                enterURLButtonStack = base.GetTemplateChild("UrlBarButtonStack") as Canvas;
                addressPanel = base.GetTemplateChild("AddressPanel") as Grid;
                requestPanel = base.GetTemplateChild("RequestPanel") as Grid;
                progressBar = base.GetTemplateChild("UrlProgressBar") as ProgressBar;
                smartTextBlock = base.GetTemplateChild("SmartTextBorderLabel") as TextBlock;

                //
                // Add drag mechanisms to the URL menu button
                //
                GestureListener gesturelistener = GestureService.GetGestureListener(menuButtonBorder);
                // Both listeners share these handlers. The handlers tell the menu button and the
                // control panel apart by sender.
                gesturelistener.DragStarted += new EventHandler<DragStartedGestureEventArgs>(GestureListener_DragStarted);
                gesturelistener.DragDelta += new EventHandler<DragDeltaGestureEventArgs>(GestureListener_DragDelta);
                gesturelistener.DragCompleted += new EventHandler<DragCompletedGestureEventArgs>(GestureListener_DragCompleted);
                gesturelistener.Flick += new EventHandler<FlickGestureEventArgs>(GestureListener_Flick);
                gesturelistener.GestureCompleted += new EventHandler<Microsoft.Phone.Controls.GestureEventArgs>(GestureListener_GestureCompleted);
                
                //
                // Add drag mechanisms to the Control Panel
                //
                gesturelistener = GestureService.GetGestureListener(controlPanel);
                gesturelistener.DragStarted += new EventHandler<DragStartedGestureEventArgs>(GestureListener_DragStarted);
                gesturelistener.DragDelta += new EventHandler<DragDeltaGestureEventArgs>(GestureListener_DragDelta);
                gesturelistener.DragCompleted += new EventHandler<DragCompletedGestureEventArgs>(GestureListener_DragCompleted);
                gesturelistener.Flick += new EventHandler<FlickGestureEventArgs>(GestureListener_Flick);
                gesturelistener.GestureCompleted += new EventHandler<Microsoft.Phone.Controls.GestureEventArgs>(GestureListener_GestureCompleted);
                
                //
                // Attach listener
                //
                this.LostFocus += new RoutedEventHandler(ControlPanel_LostFocus);
                
            }

            //
            // Let host app get the callback
            //
            if (this.PageTransitionCallback != null)
                PageTransitionCallback(this, this.PageTransitionEventArgs);
            
        }


        #endregion

    }
}

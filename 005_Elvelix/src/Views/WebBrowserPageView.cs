/*
 * Drives the browser page's tab overview, its layout for each orientation, and the work done each
 * time the page is navigated to. ExpandMultiTabWindow fills up to six fixed thumbnail slots from
 * the window IDs of App.ProxyWindow. The orientation handler rebuilds that view whenever the page
 * rotates while tabs are shown. OnNavigatedTo first restores state when returning by back
 * navigation. It then reads one-shot values from PhoneApplicationService state and from
 * query-string parameters, and turns most of them into the UniversalBar's PageTransitionEventArgs.
 * The fields viewingTabs, fromStartPage, universalBarInitialized and childrenAttached are shared
 * across these methods and decide which branches run.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Net.NetworkInformation;
using Microsoft.Phone.Shell;
using Nokia.Browsing.Services.Controls.Elvelix.Nwt;
using Nokia.InAppAnalytics;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

using Elvelix.Models;
using Elvelix.Utilities;

namespace Elvelix.Views
{
    public partial class WebBrowserPage : PhoneApplicationPage
    {
        /// <summary>
        /// Shows the tab overview in place of the page content, filling slots in the order
        /// GetWindowIDs enumerates them. With fewer than six windows, slot 0 holds the
        /// add-new-window indicator and windows start at slot 1. For example, three windows in
        /// portrait put the indicator at offset index 0 and the windows in the Second, Third and
        /// Fourth controls at indexes 1 to 3. With six windows the indicator is hidden and the
        /// windows fill slots 0 to 5.
        /// </summary>
        public void ExpandMultiTabWindow( bool isRequestFromStartPage )
        {
            // Kept so the orientation handler can rebuild the view with the same argument.
            fromStartPage = isRequestFromStartPage;

            // Everything below dereferences App.ProxyWindow, so when it is null the content panel
            // children are attached first and the result is marked as not loaded from a tile.
            if( App.ProxyWindow == null )
            {
                AttachContentPanelChildren();
                App.ProxyWindow.LoadFromTile = false;
            }

            // The while loop walks this enumerator, and each ID it yields takes the next free
            // slot.
            IEnumerator<int> windowIdEnumerator = App.ProxyWindow.GetWindowIDs().GetEnumerator();

            // Hiding the browser and any error panel leaves the thumbnail grid as the only
            // content.
            App.ProxyWindow.Visibility = Visibility.Collapsed;
            ErrorMessagePanel.Visibility = Visibility.Collapsed;

            // Index into the six layout slots and into the tabOffsets arrays; it advances once for
            // the indicator and once per window.
            int listCounter = 0;

            // Marks the overview as open so PhoneApplicationPage_OrientationChanged knows to
            // rebuild it.
            viewingTabs = true;
                        
            // Six is the number of slots the switch below handles, so a full set of windows leaves
            // no room for the indicator.
            if (App.ProxyWindow.GetWindowIDs().Count >= 6)
            {
                AddNewWindowIndicator.Visibility = Visibility.Collapsed;
            }
            else
            {
                AddNewWindowIndicator.Visibility = Visibility.Visible;
                
                // Portrait uses the PortraitX/Y offset arrays and landscape the Landscape arrays;
                // both are indexed by slot, and the indicator always takes index 0.
                if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                {
                    AddNewWindowIndicator.Margin = new Thickness( tabOffsetsPortraitX[0], tabOffsetsPortraitY[0], 0, 0 );
                }
                else
                {
                    AddNewWindowIndicator.Margin = new Thickness( tabOffsetsLandscapeX[0], tabOffsetsLandscapeY[0], 0, 0 );
                }

                // Reserves slot 0 for the indicator, shifting every window one slot along.
                listCounter++;
            }

            // Each pass places one window into the slot named by listCounter; the switch has cases
            // only for 0 to 5, so a counter beyond that places nothing.
            while ( windowIdEnumerator.MoveNext() )
            {
                int currentWindowID = windowIdEnumerator.Current;

                //based on the list index, add new window data to UI
                switch ( listCounter )
                {
                    // Each case repeats the same steps for its slot: show that orientation's close
                    // button and border, put the window ID in the button's and thumbnail's
                    // DataContext, label the slot with the tab's page title, and position the
                    // thumbnail with that orientation's offsets.
                    case 0:

                        // Portrait and landscape have separate close buttons, borders and labels,
                        // but share one thumbnail image control per slot.
                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {
                            CloseFirstTabButton.Visibility = Visibility.Visible;
                            CloseFirstTabButton.DataContext = currentWindowID;
                            CloseFirstTabBorder.Visibility = Visibility.Visible;
                            CloseFirstTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage firstWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            // A window with no stored thumbnail shows the packaged blank tile
                            // image instead of an empty image.
                            if ( firstWindowThumbnail == null )
                            {
                                firstWindowThumbnail = new BitmapImage();
                                firstWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FirstWindowThumbnail.Source = firstWindowThumbnail;
                            // The counter reaches this case only when the indicator is hidden,
                            // meaning six windows, so the offset index here is always 0.
                            FirstWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            FirstWindowThumbnail.DataContext = currentWindowID;
                            FirstWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseFirstTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseFirstTabButton.DataContext = currentWindowID;
                            LandscapeCloseFirstTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseFirstTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage firstWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( firstWindowThumbnail == null )
                            {
                                firstWindowThumbnail = new BitmapImage();
                                firstWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FirstWindowThumbnail.Source = firstWindowThumbnail;
                            FirstWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            FirstWindowThumbnail.DataContext = currentWindowID;
                            FirstWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                    // Slot 1 follows the same steps as slot 0; it holds the first window whenever
                    // the indicator is shown.
                    case 1:
                        
                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {                
                            CloseSecondTabButton.Visibility = Visibility.Visible;
                            CloseSecondTabButton.DataContext = currentWindowID;
                            CloseSecondTabBorder.Visibility = Visibility.Visible;
                            CloseSecondTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage secondWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( secondWindowThumbnail == null )
                            {
                                secondWindowThumbnail = new BitmapImage();
                                secondWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            SecondWindowThumbnail.Source = secondWindowThumbnail;
                            SecondWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            SecondWindowThumbnail.DataContext = currentWindowID;
                            SecondWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseSecondTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseSecondTabButton.DataContext = currentWindowID;
                            LandscapeCloseSecondTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseSecondTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage secondWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( secondWindowThumbnail == null )
                            {
                                secondWindowThumbnail = new BitmapImage();
                                secondWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            SecondWindowThumbnail.Source = secondWindowThumbnail;
                            SecondWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            SecondWindowThumbnail.DataContext = currentWindowID;
                            SecondWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                    // Slot 2; the same steps as slot 0.
                    case 2:

                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {
                            CloseThirdTabButton.Visibility = Visibility.Visible;
                            CloseThirdTabButton.DataContext = currentWindowID;
                            CloseThirdTabBorder.Visibility = Visibility.Visible;
                            CloseThirdTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage thirdWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( thirdWindowThumbnail == null )
                            {
                                thirdWindowThumbnail = new BitmapImage();
                                thirdWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            ThirdWindowThumbnail.Source = thirdWindowThumbnail;
                            ThirdWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            ThirdWindowThumbnail.DataContext = currentWindowID;
                            ThirdWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseThirdTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseThirdTabButton.DataContext = currentWindowID;
                            LandscapeCloseThirdTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseThirdTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage thirdWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( thirdWindowThumbnail == null )
                            {
                                thirdWindowThumbnail = new BitmapImage();
                                thirdWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            ThirdWindowThumbnail.Source = thirdWindowThumbnail;
                            ThirdWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            ThirdWindowThumbnail.DataContext = currentWindowID;
                            ThirdWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                    // Slot 3; the same steps as slot 0.
                    case 3:

                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {
                            CloseFourthTabButton.Visibility = Visibility.Visible;
                            CloseFourthTabButton.DataContext = currentWindowID;
                            CloseFourthTabBorder.Visibility = Visibility.Visible;
                            CloseFourthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage fourthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( fourthWindowThumbnail == null )
                            {
                                fourthWindowThumbnail = new BitmapImage();
                                fourthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FourthWindowThumbnail.Source = fourthWindowThumbnail;
                            FourthWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            FourthWindowThumbnail.DataContext = currentWindowID;
                            FourthWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseFourthTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseFourthTabButton.DataContext = currentWindowID;
                            LandscapeCloseFourthTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseFourthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage fourthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( fourthWindowThumbnail == null )
                            {
                                fourthWindowThumbnail = new BitmapImage();
                                fourthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FourthWindowThumbnail.Source = fourthWindowThumbnail;
                            FourthWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            FourthWindowThumbnail.DataContext = currentWindowID;
                            FourthWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                    // Slot 4; the same steps as slot 0.
                    case 4:

                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {
                            CloseFifthTabButton.Visibility = Visibility.Visible;
                            CloseFifthTabButton.DataContext = currentWindowID;
                            CloseFifthTabBorder.Visibility = Visibility.Visible;
                            CloseFifthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage fifthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( fifthWindowThumbnail == null )
                            {
                                fifthWindowThumbnail = new BitmapImage();
                                fifthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FifthWindowThumbnail.Source = fifthWindowThumbnail;
                            FifthWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            FifthWindowThumbnail.DataContext = currentWindowID;
                            FifthWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseFifthTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseFifthTabButton.DataContext = currentWindowID;
                            LandscapeCloseFifthTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseFifthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage fifthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( fifthWindowThumbnail == null )
                            {
                                fifthWindowThumbnail = new BitmapImage();
                                fifthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            FifthWindowThumbnail.Source = fifthWindowThumbnail;
                            FifthWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            FifthWindowThumbnail.DataContext = currentWindowID;
                            FifthWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                    // Slot 5 is the last slot. It holds the fifth window when the indicator is
                    // shown and the sixth window when it is hidden.
                    case 5:

                        if ( this.Orientation == PageOrientation.PortraitUp || this.Orientation == PageOrientation.PortraitDown )
                        {
                            CloseSixthTabButton.Visibility = Visibility.Visible;
                            CloseSixthTabButton.DataContext = currentWindowID;
                            CloseSixthTabBorder.Visibility = Visibility.Visible;
                            CloseSixthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage sixthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( sixthWindowThumbnail == null )
                            {
                                sixthWindowThumbnail = new BitmapImage();
                                sixthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            SixthWindowThumbnail.Source = sixthWindowThumbnail;
                            SixthWindowThumbnail.Margin = new Thickness( tabOffsetsPortraitX[ listCounter ], tabOffsetsPortraitY[ listCounter ], 0, 0 );
                            SixthWindowThumbnail.DataContext = currentWindowID;
                            SixthWindowThumbnail.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            LandscapeCloseSixthTabButton.Visibility = Visibility.Visible;
                            LandscapeCloseSixthTabButton.DataContext = currentWindowID;
                            LandscapeCloseSixthTabBorder.Visibility = Visibility.Visible;
                            LandscapeCloseSixthTabLabel.Text = App.ProxyWindow.GetTabPageTitle(currentWindowID);
                            BitmapImage sixthWindowThumbnail = App.ProxyWindow.GetThumbnailImage( currentWindowID );

                            if ( sixthWindowThumbnail == null )
                            {
                                sixthWindowThumbnail = new BitmapImage();
                                sixthWindowThumbnail.UriSource = new Uri( "/Elvelix;component/Images/Tiles/Blank.png", UriKind.RelativeOrAbsolute );
                            }

                            SixthWindowThumbnail.Source = sixthWindowThumbnail;
                            SixthWindowThumbnail.Margin = new Thickness( tabOffsetsLandscapeX[ listCounter ], tabOffsetsLandscapeY[ listCounter ], 0, 0 );
                            SixthWindowThumbnail.DataContext = currentWindowID;
                            SixthWindowThumbnail.Visibility = Visibility.Visible;
                        }

                        break;

                }

                // Advances after every window, including one whose counter matched no case.
                listCounter++;
            }

            // The overview title is shown and the address panel hidden only after all slots are
            // laid out.
            MultiTabTitle.Visibility = Visibility.Visible;

            HideAddressPanel();
        }

        /// <summary>
        /// Swaps the universal bar's menu to the page-specific list; currentItems records which
        /// list is now shown.
        /// </summary>
        private void PopulatePageMenuItems()
        {
            UniversalBar.GetMenuItems().ItemsSource = pageMenuItems;
            currentItems = pageMenuItems;
        }

        /// <summary>
        /// Counterpart of PopulatePageMenuItems that shows the base list and records it in
        /// currentItems.
        /// </summary>
        private void PopulateBaseMenuItems()
        {
            UniversalBar.GetMenuItems().ItemsSource = baseMenuItems;
            currentItems = baseMenuItems;
        }

        /// <summary>
        /// Applies the layout for the orientation the page starts in; any value other than the two
        /// landscape ones gets the portrait layout.
        /// </summary>
        private void WebBrowserPage_Loaded( object sender, RoutedEventArgs e )
        {
            if ( this.Orientation == PageOrientation.LandscapeLeft || this.Orientation == PageOrientation.LandscapeRight )
            {
                SetupLandscapeUI();
            }
            else
            {
                SetupPortraitUI();
            }
            // The platform resource PhoneDarkThemeVisibility is Collapsed under the light theme,
            // and in that case the root gets an opaque light grey background (RGB 240, 240, 240).
            if ((Visibility)Application.Current.Resources[ "PhoneDarkThemeVisibility"] == Visibility.Collapsed)
            {
                LayoutRoot.Background = new SolidColorBrush(Color.FromArgb(255, 240, 240, 240));                
            }
        }

        private void WebBrowserPage_LayoutUpdated( object sender, EventArgs e )
        {
            
        }

        /// <summary>
        /// When the overview is open, rebuilds it first so its slots take the new orientation's
        /// controls and offsets, then applies the matching page layout.
        /// </summary>
        private void PhoneApplicationPage_OrientationChanged( object sender,
                                                              OrientationChangedEventArgs e )
        {
            if ( viewingTabs )
            {
                // ExpandMultiTabWindow never hides a slot's close button or border, so it is
                // preceded by CollapseMultiTabWindow rather than called alone. fromStartPage
                // repeats the argument of the last expansion.
                CollapseMultiTabWindow(false);
                ExpandMultiTabWindow(fromStartPage);
            }

            // PageOrientation is a flags enum: LandscapeLeft and LandscapeRight both contain the
            // Landscape bit and the portrait values contain the Portrait bit, so one mask test
            // covers each pair.
            if ( ( e.Orientation & PageOrientation.Landscape ) == PageOrientation.Landscape )
            {
                SetupLandscapeUI();
                this.Focus();
            }

            if ( ( e.Orientation & PageOrientation.Portrait ) == PageOrientation.Portrait )
            {
                SetupPortraitUI();
            }          
        }

        /// <summary>
        /// The landscape layout has no bottom margin on the content, and its panel sizes and
        /// margins fit the shorter screen height: 430 and 450 against 760 and 800 in portrait.
        /// </summary>
        private void SetupLandscapeUI()
        {
            // Always cleared here, whereas SetupPortraitUI sets the bottom margin only outside
            // full screen.
            ContentPanel.Margin = new Thickness( 0, 0, 0, 0 );
            TranslatePanelListLabel.Margin = new Thickness( 12, 12, 0, 430 );
            TranslatePanelService.Margin = new Thickness( 12, 430, 0, 6 );
            ErrorMessagePanel.Height = 450;
            PopupConfirmBadCertificatePanel.Height = 455;
        }

        private void SetupPortraitUI()
        {
            // In full screen the margin is left as it is, so turning from landscape keeps the zero
            // margin set by SetupLandscapeUI. Otherwise 70 units stay free at the bottom of the
            // content.
            if ( !UniversalBar.IsFullScreen() )
            {
                ContentPanel.Margin = new Thickness( 0, 0, 0, 70 );
            }

            // In both layouts the list label's bottom margin and the service panel's top margin
            // use the same value, so the translate panel splits at that height.
            TranslatePanelListLabel.Margin = new Thickness( 12, 12, 0, 760 );
            TranslatePanelService.Margin = new Thickness( 12, 760, 0, 6 );
            ErrorMessagePanel.Height = 800;
            PopupConfirmBadCertificatePanel.Height = 800;
        }

        /// <summary>
        /// Runs on every arrival at the page. Back navigation restores the current state, while the
        /// query-string branches run only on other navigation modes, so going back never reloads a
        /// URL. A later branch overwrites PageTransitionEventArgs set by an earlier one; for
        /// example, with both urlToLoad and urlToLoadInNewWindow present, the new-window request
        /// wins.
        /// </summary>
        protected override void OnNavigatedTo( NavigationEventArgs e )
        {
            base.OnNavigatedTo( e );
            SetUpUniversalBar();
            AnalyticsUtils.UpdateCurrentScreen( "WebBrowserPage" );

            // Cleared on every visit, so only a value put in state since the previous visit is
            // used.
            magazineUrl = string.Empty;
            string arg = string.Empty;
            if ( e.NavigationMode == NavigationMode.Back )
            {
                // The content panel is attached first, ahead of NavigatedBackWasTombstoned, which
                // reads App.ProxyWindow.
                NavigatedBackAttachContentPanel();
                NavigatedBackUpdateUniversalBar();
                NavigatedBackWasTombstoned();
                NavigatedBackSmartText();
                NavigatedBackUpdateFullscreenTimer();
            }

            // Magazine_URL is a one-shot handoff: it is removed once read and kept without its
            // protocol.
            if( PhoneApplicationService.Current.State.ContainsKey( "Magazine_URL" ) )
            {
                string magazineURL = PhoneApplicationService.Current.State[ "Magazine_URL" ].ToString();
                PhoneApplicationService.Current.State.Remove( "Magazine_URL" );

                magazineUrl = UrlUtils.GetURLWithoutProtocol( magazineURL );
            }

            // A non-blank URL is recorded as user-entered and handed to the bar with the
            // new-window flag false; a blank value is ignored.
            if ( NavigationContext.QueryString.TryGetValue( "urlToLoad", out arg ) && e.NavigationMode != NavigationMode.Back )
            {
                if ( !string.IsNullOrWhiteSpace( arg ) )
                {
                    isUserEnteredUrl = true;
                    userEnteredUrl = arg;
                    this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( true, arg, false );
                }
            }
            // The final true argument asks for the URL to open in a new window.
            if ( NavigationContext.QueryString.TryGetValue( "urlToLoadInNewWindow", out arg ) && e.NavigationMode != NavigationMode.Back )
            {
                if ( !string.IsNullOrWhiteSpace( arg ) )
                {
                    isUserEnteredUrl = true;
                    userEnteredUrl = arg;
                    this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( true, arg, true );
                }
            }
            if ( NavigationContext.QueryString.TryGetValue( "loadTileCode", out arg ) && e.NavigationMode != NavigationMode.Back )
            {
                // A new browser page is made unless a saved window ID exists, is not -1 and six
                // windows already exist. The checks short-circuit, so the window count is read
                // only for a valid saved ID; a saved ID of 2 with four windows still makes a new
                // page because 4 is below 6.
                if( !PhoneApplicationService.Current.State.ContainsKey( "CurrentProxyWindowId" ) || Convert.ToInt32( PhoneApplicationService.Current.State[ "CurrentProxyWindowId" ] ) == -1 || App.ProxyWindow.GetWindowIDs().Count < 6 )
                {
                    MakeNewWebBrowserPage( false );
                }

                // Set whether or not a new page was made, and before the tile URL is looked up.
                App.ProxyWindow.LoadFromTile = true;

                if ( !string.IsNullOrWhiteSpace( arg ) )
                {
                    // The parameter is parsed as an integer tile ID, and a non-numeric value makes
                    // Convert.ToInt32 throw a FormatException.
                    string URL = App.GetDBContext().GetTileItemURL( Convert.ToInt32( arg ) );

                    this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( true, URL, false );
                }
            }
            // An offline page needs only a non-blank location; its URL and title come from their
            // own parameters and are URL-decoded.
            if ( NavigationContext.QueryString.TryGetValue( "offlineLocation", out arg ) && e.NavigationMode != NavigationMode.Back )
            {
                if( !string.IsNullOrWhiteSpace(arg) )
                {
                    string pageUrl,pageTitle;

                    NavigationContext.QueryString.TryGetValue("offlinePageUrl",out pageUrl);
                    NavigationContext.QueryString.TryGetValue("offlinePageTitle", out pageTitle);

                    // The order is fixed: location, decoded URL, decoded title.
                    offlinePageArgs = new string[]{arg,System.Net.HttpUtility.UrlDecode(pageUrl),System.Net.HttpUtility.UrlDecode(pageTitle)};
                }
            }

            if (NavigationContext.QueryString.TryGetValue("multiWindowSelection", out arg) && e.NavigationMode != NavigationMode.Back)
            {
                // The string MultiTab goes in the URL position of the event args in place of a web
                // address.
                this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs(true, "MultiTab", false);
            }

            // Runs after every branch, so the bar always ends with non-null transition args, and
            // then the history list is refreshed.
            NavigatedUniversalBarTransitions();
            NavigatedUpdateHistoryItems();
        }

        private void NavigatedUpdateHistoryItems()
        {
            // The lock is taken on the object returned by App.GetDBContext(), so reading the
            // history items serializes with other code locking that same object.
            lock ( App.GetDBContext() )
            {
                HistoryItem[] historyItemArray;

                App.GetMagazineDBContext().GetAllHistoryItems( out historyItemArray );
                // HistoryItems is replaced by a new collection holding a copy of the array's
                // items.
                HistoryItems = new ObservableCollection<Elvelix.Models.HistoryItem>( historyItemArray );
            }
        }

        private void NavigatedUniversalBarTransitions()
        {
            // Fills in the default no-URL args only when nothing earlier set them, so a URL queued
            // by OnNavigatedTo is kept.
            if ( this.UniversalBar != null && this.UniversalBar.PageTransitionEventArgs == null )
            {
                this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( false, string.Empty, false );
            }
        }

        private void NavigatedBackAttachContentPanel()
        {
            // The guard keeps the children from being attached again when childrenAttached is
            // already set.
            if ( !childrenAttached )
            {
                AttachContentPanelChildren();
            }
        }

        private void NavigatedBackSmartText()
        {
            // SmartText_URL is consumed once. If the bar is ready, the URL bar is updated and the
            // page loads the text at once; otherwise it is queued as PageTransitionEventArgs, as
            // the other navigation paths do.
            if ( PhoneApplicationService.Current.State.ContainsKey( "SmartText_URL" ) )
            {
                string smartText = PhoneApplicationService.Current.State[ "SmartText_URL" ].ToString();
                PhoneApplicationService.Current.State.Remove( "SmartText_URL" );

                if ( universalBarInitialized )
                {
                    this.UniversalBar.UpdateURLBarText( smartText );
                    WebBrowser_LoadPage( smartText );
                }
                else
                {
                    this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( true, smartText, false );
                }
            }
        }

        private void NavigatedBackUpdateFullscreenTimer()
        {
            // Ensure that the progress bar and universal bar are displayed again.
            if ( this.UniversalBar != null && this.UniversalBar.IsFullScreen() == false
                 && this.UniversalBar.GetProgressBar() != null )
            {
                // A collapsed progress bar starts the full-screen visibility timer with 5000, and
                // a visible one is hidden.
                if ( this.UniversalBar.GetProgressBar().Visibility == Visibility.Collapsed )
                {
                    StartFullScreenVisibilityTimer( 5000 );
                }
                else if ( this.UniversalBar.GetProgressBar().Visibility == Visibility.Visible )
                {
                    UrlProgressBar_Hide();
                }
            }
        }

        /// <summary>
        /// Restores the active tab after tombstoning, only when a saved window ID exists, it is not
        /// -1, and the active tab is marked Tombstoned. The flag is cleared first so this runs once
        /// per restore. CurrentURL must then be in state, or the dictionary indexer throws
        /// KeyNotFoundException.
        /// </summary>
        private void NavigatedBackWasTombstoned()
        {
            if ( PhoneApplicationService.Current.State.ContainsKey( "CurrentProxyWindowId" ) && Convert.ToInt32( PhoneApplicationService.Current.State[ "CurrentProxyWindowId" ] ) != -1 && App.ProxyWindow.GetActiveTabState().Tombstoned )
            {
                App.ProxyWindow.GetActiveTabState().Tombstoned = false;
                string URL = PhoneApplicationService.Current.State[ "CurrentURL" ].ToString();
                this.UniversalBar.PageTransitionEventArgs = new UniversalBar.UniversalBarEventArgs( true, URL, false );
                // The saved URL is queued for loading, and when the active tab's ContentLocation
                // differs from it the proxy window goes back one step.
                if ( App.ProxyWindow.GetActiveTabState().ContentLocation != URL )
                {
                    App.ProxyWindow.GoBack();
                }
            }
        }

        /// <summary>
        /// Shows the bar's request and refresh buttons again only if the bar was already
        /// initialized; the icon padding depends on whether the save-page icon is visible.
        /// </summary>
        private void NavigatedBackUpdateUniversalBar()
        {
            if ( universalBarInitialized )
            {
                this.UniversalBar.DisplayRequestButtons();
                this.UniversalBar.ShowRefreshButton();
                if ( isSavePageIconVisible )
                {
                    this.UniversalBar.PadLeftAndRightIcons();
                }
                else
                {
                    //force it to pad it correctly
                    this.UniversalBar.PadRightIconsOnly();
                }
                // The window count shown falls back to 0 when there is no proxy window.
                if ( App.ProxyWindow != null )
                {
                    this.UniversalBar.SetNumberOfAvailableWindows( App.ProxyWindow.GetWindowIDs().Count );
                }
                else
                {
                    this.UniversalBar.SetNumberOfAvailableWindows( 0 );
                }
            }
        }
    }
}

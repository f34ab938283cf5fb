/*
 * Plays one loaded ad on a XAML Page it builds in code: a MediaElement for the video, image
 * buttons for close, call-to-action, mute and privacy, a thin progress bar, and a WebView that
 * shows an end card read from an in-memory zip. LoadAd parses the ad JSON through the Ad setter,
 * loads the end card and the video source, and PlayAd then starts playback. A 200 ms
 * DispatcherTimer drives the progress bar, percentage tracking and the delayed appearance of the
 * buttons. Media, WebView, tap and back-key events move State through loading, playing, video
 * ended, end card and ad ended, and OnStateChanged fires on each set. Tracking goes out through
 * OnTPAT at most once per name and value, and a SemaphoreSlim keeps the media-opened handler from
 * interleaving with AbortLoadAd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Foundation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Input;
using DraleRel.utils;
using Windows.UI;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Text.RegularExpressions;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.Graphics.Display;
using Windows.UI.Popups;

namespace DraleRel
{
    internal sealed partial class AdPlayer : IDisposable, IAdPlayer
    {
        /// <summary>
        /// Raised by ButtonClicked for every action it handles, including Back, Mute, UnMute,
        /// Close, Replay and Download, not only the CTA button.
        /// </summary>
        public event EventHandler<AdClickedEventArgs> OnCTAClicked;
        /// <summary>
        /// Raised synchronously from the State setter on every assignment; PlayAd's direct write to
        /// _state is the one change that raises nothing.
        /// </summary>
        public event EventHandler<AdPlayerStateEventArgs> OnStateChanged;
        /// <summary>
        /// Raised on a thread-pool task, so handlers do not run on the UI thread; when nobody is
        /// subscribed, TPAT records nothing and the percentage tracking is skipped entirely.
        /// </summary>
        public event EventHandler<TPATEventArgs> OnTPAT;
        /// <summary>
        /// Raised by the Volume setter, and once more by PlayAd on the first play so listeners
        /// learn the starting volume.
        /// </summary>
        public event EventHandler OnVolumeChange;

        /// <summary>
        /// Playback fractions reported as play_percentage; the skipped-key loop in the timer tick
        /// relies on them being in ascending order.
        /// </summary>
        static double[] prctKeys = { 0, 0.25, 0.5, 0.75, 1 };
        /// <summary>
        /// Opacity of a button that is shown but not yet tappable in effect; ChangeButtonState
        /// moves between this, 1 and 0.
        /// </summary>
        static double disabledOpacity = 0.5;
        TimeSpan _position;
        /// <summary>
        /// Last fraction from prctKeys that was reported; -1 lies below every key, so on the first
        /// match all earlier keys count as skipped and are fired.
        /// </summary>
        double prevPlaybackPercent = -1;
        /// <summary>
        /// Set when LoadAd takes a new ad and cleared by Replay, so percentage tracking,
        /// postroll_view and the extra volume notification happen only on the first play.
        /// </summary>
        Boolean AdPlayFirstTime = false;
        Boolean ctaEnabled; // will cta button being visible 
        Boolean ctaDisplayOntouch; // will cta displayed on touch
        double ctaShowDelay; // will cta button will be shown after this time in secondes
        double ctaEnabledDelay; // will cta button will be active after this time in secondes
        /// <summary>
        /// Both close delays are seconds compared with the playback position; 0, the default when
        /// the JSON lacks the key, shows the close button on the first tick while the video is
        /// playing.
        /// </summary>
        double showCloseIncentivized; // close btn will appear after
        double showClose; // close btn will appear after
        AdPlayerStateEventArgs.AdPlayerState _state = AdPlayerStateEventArgs.AdPlayerState.Idle;
        /// <summary>
        /// True while a resume rebuilds the MediaElement; it makes Media_MediaOpened seek and play
        /// instead of reporting VideoLoadComplete, and makes Media_CurrentStateChanged only wait
        /// for Playing.
        /// </summary>
        Boolean restoringPlayer = false;
        /// <summary>
        /// Set when the app resumes; the hardware back key is ignored until restorePlayback finds
        /// nothing to restore or the restored media reaches Playing.
        /// </summary>
        Boolean resuming = false;

        AdManager.AdBundle currentAd = null;
        string postBundleFile = null;
        string videoFile = null;

        /// <summary>
        /// Opened only when no callToActionDest is given; otherwise it receives a network request
        /// that reports the click.
        /// </summary>
        Uri ctaURL = null;
        /// <summary>
        /// Preferred target for the launcher when present.
        /// </summary>
        Uri ctaURLResolved = null;

        double volume = 0;
        bool muted;

        /// <summary>
        /// Per-button tap permission; visible but disabled buttons keep IsTapEnabled true, so each
        /// tap handler checks this flag before acting.
        /// </summary>
        Dictionary<FrameworkElement, bool> buttonTapEnabled = new Dictionary<FrameworkElement, bool>();

        private DisplayOrientations orientation;
        /// <summary>
        /// Zip with the end card, served to the WebView by a LocalStreamUriResolver; stopPlayback
        /// treats a non-null value as "this ad has an end card".
        /// </summary>
        InMemoryZipHelper postBundle;
        /// <summary>
        /// Set only after the end card page finished loading; showing the end card before that is
        /// deferred to WebView_LoadCompleted.
        /// </summary>
        bool PostBundleLoaded = false;
        private bool Disposed = false;

        BitmapImage im_close;
        BitmapImage im_cta;
        BitmapImage im_mute_off;
        BitmapImage im_mute_on;
        BitmapImage im_privacy;

        /// <summary>
        /// Initial count 1, so it works as an async mutex between Media_MediaOpened and
        /// AbortLoadAd.
        /// </summary>
        SemaphoreSlim thisLock = new SemaphoreSlim(1);

        /// <summary>
        /// Group name for CTA click reports, used by NetManager_RequestComplete to pick out their
        /// results.
        /// </summary>
        string nsCTA;
        string ns;
        NetworkManager netManager;
        IDiagnosticLog Log;
        /// <summary>
        /// Keys of tracking events already raised: the event name alone, or name plus value; never
        /// cleared, so each key fires once per player.
        /// </summary>
        List<string> TPATLimit = new List<string>();

        MediaElement media;
        ProgressBar Progress;
        Image vg_close;
        Image vg_cta;
        Image vg_mute;
        WebView webView;
        Grid privacyText;
        Image vg_privacy;
        Grid rootGrid;

        /// <summary>
        /// Ticks every 200 ms while the video plays; started by PlayAd or a restore and stopped by
        /// stopPlayback, a media failure or Dispose.
        /// </summary>
        DispatcherTimer updatePositionTimer;

        /// <summary>
        /// Returns the time-interval for which content has been played.
        /// </summary>
        public TimeSpan VideoWatchedTime { get; private set; }

        /// <summary>
        /// Get the current state of the MediaElement.
        /// </summary>
        public AdPlayerStateEventArgs.AdPlayerState State
        {
            get
            {
                return _state;
            }

            // No equality check: assigning the same state again raises OnStateChanged again.
            private set
            {
                _state = value;
                Log.Trace("State change: " + value.ToString());
                if (OnStateChanged != null)
                {
                    OnStateChanged(this, new AdPlayerStateEventArgs(value));
                }
            }
        }

        public AdManager.AdBundle Ad
        {
            get
            {
                return currentAd;
            }

            // Assigning an ad resets the broken and streaming flags, then either clears every ad
            // field or fills them from the RequestAd JSON; a malformed JSON throws here and
            // LoadAd's catch turns it into AdFailed.
            private set
            {
                currentAd = value;
                // Clear the flag that marks whether the ad is broken or not
                IsAdBroken = false;
                IsStreaming = false;
                if (value == null)
                {
                    // Clear the ad related registers
                    showClose = 0;
                    showCloseIncentivized = 0;
                    ctaEnabled = false;
                    ctaEnabledDelay = 0;
                    ctaShowDelay = 0;
                    ctaDisplayOntouch= false;
                    videoFile = null;
                    postBundleFile = null;
                    ctaURL = null;
                    ctaURLResolved = null;
                }
                else
                {
                    // Take the callToActionUrl and callToActionDest out of the Ad JSON
                    // are the HTTP and OS URLs, respectively
                    JsonObject reqad = JsonValue.Parse(currentAd.RequestAd).GetObject();
                    // Missing keys fall back to 0, which means the close button shows at once.
                    MiscUtils.TryGetNamedValue(reqad, "showClose", out showClose, (double)0);
                    MiscUtils.TryGetNamedValue(reqad, "showCloseIncentivized", out showCloseIncentivized, (double)0);
                    // set cta button 
                    JsonObject cta_overlay;
                    // Time values default to NaN so that "missing" can be told apart from 0 below.
                    if (MiscUtils.TryGetNamedValue(reqad, "cta_overlay", out cta_overlay, null))
                    {
                        MiscUtils.TryGetNamedValue(cta_overlay, "enabled", out ctaEnabled, false);
                        MiscUtils.TryGetNamedValue(cta_overlay, "time_enabled", out ctaEnabledDelay, double.NaN);
                        MiscUtils.TryGetNamedValue(cta_overlay, "time_show", out ctaShowDelay, double.NaN);
                        MiscUtils.TryGetNamedValue(cta_overlay, "show_onclick", out ctaDisplayOntouch, false);
                        // Reconciles the two CTA delays: a missing one copies the other, and the
                        // show delay is capped at the enable delay. Example: time_enabled 2 and
                        // time_show 4 give both 2; only time_show 3 gives both 3; both missing
                        // stay NaN, and since NaN <= x is false the timer then never shows or
                        // enables the button.
                        if (double.IsNaN(ctaEnabledDelay))
                        {
                            if (!double.IsNaN(ctaShowDelay))
                            {
                                ctaEnabledDelay = ctaShowDelay;
                            }
                        }
                        else if (double.IsNaN(ctaShowDelay))
                        {
                            ctaShowDelay = ctaEnabledDelay;
                        } else if (ctaShowDelay > ctaEnabledDelay)
                        {
                            ctaShowDelay = ctaEnabledDelay;
                        }

                    } 


                    //  video file
                    videoFile =  currentAd.PartsReady.ContainsKey("url") ? currentAd.PartsReady["url"] : null;
                    // videoFile is a URI string; http or https means the MediaElement streams it,
                    // any other scheme is read as an app file in setMediaSource.
                    if(videoFile != null)
                    {
                        Uri video_url = new Uri(videoFile);
                        IsStreaming = video_url.Scheme == "http" || video_url.Scheme == "https";
                    }
                    // Grab the postbundle source
                    postBundleFile = currentAd.PartsReady.ContainsKey("postbundle") ? currentAd.PartsReady["postbundle"] : null;
                    

                    string copyURL = null;
                    // TryCreate leaves the field null when the value is not an absolute URI, so a
                    // bad URL behaves like a missing one.
                    if(MiscUtils.TryGetNamedValue(reqad, "callToActionUrl", out copyURL, null))
                    {
                        Uri.TryCreate(copyURL, UriKind.Absolute, out ctaURL);
                    }
                    if (MiscUtils.TryGetNamedValue(reqad, "callToActionDest", out copyURL, null))
                    {
                        Uri.TryCreate(copyURL, UriKind.Absolute, out ctaURLResolved);
                    }

                  
                    copyURL = null;

                    // A streaming ad with the CTA overlay turned on but no usable URL gets no CTA
                    // button.
                    if (ctaEnabled && IsStreaming && ctaURL == null && ctaURLResolved == null)
                    {
                        ctaEnabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only the Muted setter writes it, so it is always 0 or 1.
        /// </summary>
        public double Volume {
            get
            {
                return volume;
            }
            private set
            {
                volume = value;
                if (OnVolumeChange != null)
                {
                    OnVolumeChange(this, new EventArgs());
                }
            }
        }

        public Boolean Incentivized { get; set; }
        public String IncentivizedDialogTitle { get; set; } = "";
        public String IncentivizedDialogBody { get; set; } = "";
        public String IncentivizedDialogCloseButton { get; set; } = "";
        public String IncentivizedDialogContinueButton { get; set; } = "";

        /// <summary>
        /// Needs media and vg_mute to exist; the constructor first assigns it after constructPage
        /// and initMediaElement, which also gives vg_mute its first image. Unmuting sets Volume to
        /// 1 regardless of any earlier level.
        /// </summary>
        public bool Muted {
            get
            {
                return muted;
            }
            set
            {
                muted = value;
                media.IsMuted = value;
                if (value)
                {
                    vg_mute.Source = im_mute_on;
                    Volume = 0;
                }
                else
                {
                    vg_mute.Source = im_mute_off;
                    Volume = 1;
                }
            }
        }

        /// <summary>
        /// Records the tap flag first, then animates opacity only for a real change: hidden to
        /// shown goes 0 to 1 or 0.5, shown to hidden goes to 0 and turns taps off, and a shown
        /// button moves between 1 and 0.5 when enabled flips. Example: the close button at opacity
        /// 0 called with (true, true) fades 0 to 1 over 300 ms and becomes tappable.
        /// </summary>
        void ChangeButtonState(FrameworkElement target, Boolean enabled, Boolean visible, Boolean animated = true)
        {
            // Visibility is read from opacity, not from Visibility, so any opacity above 0 counts
            // as shown.
            Boolean wasEnabled = buttonTapEnabled.ContainsKey(target) && buttonTapEnabled[target];
            Boolean wasVisible = target.Opacity > 0;

            if (!buttonTapEnabled.ContainsKey(target))
            {
                buttonTapEnabled.Add(target, enabled);
            }else
            {
                buttonTapEnabled[target] = enabled;
            }

            // The tap flag above is already stored, so an unchanged visual state still updates tap
            // permission.
            if (wasEnabled == enabled && wasVisible == visible) // state not changed, do nothing
                return;

            var animation = new DoubleAnimation { Duration = TimeSpan.FromMilliseconds(300) };
            Storyboard.SetTargetProperty(animation, "Opacity");

            if (!wasVisible && visible)
            {
                animation.From = 0.0;
                animation.To = enabled ? 1.0 : disabledOpacity;
                // Taps stay on even when shown disabled; the tap handlers rely on buttonTapEnabled
                // instead.
                target.IsTapEnabled = true;
            }
            else if (wasVisible && !visible)
            {
                animation.From = target.Opacity;
                animation.To = 0.0;
                target.IsTapEnabled = false;
            }else if (wasVisible && !wasEnabled && enabled)
            {
                animation.From = target.Opacity;
                animation.To = 1.0;
            } else if (wasVisible && wasEnabled && !enabled)
            {
                animation.From = target.Opacity;
                animation.To = disabledOpacity;
            }
            else
            {
                // Reached when the button stays hidden, e.g. enabled flips while opacity is 0;
                // only the tap flag changes.
                return;
            }

           

            // Sets the end value as the local value, so it holds after the animation stops and is
            // the only change when animated is false.
            target.Opacity = (double)animation.To;
            // resetButtons passes false so buttons vanish at once before a new play.
            if (animated)
            {
                // the animation lets go of its end value, so that a later local value (resetButtons) shows
                animation.FillBehavior = FillBehavior.Stop;
                Storyboard.SetTarget(animation, target);
                var story = new Storyboard();
                story.Children.Add(animation);
                story.Begin();
            }
        }


        /// <summary>
        /// Gets the total media playback time.
        /// </summary>
        public TimeSpan VideoLength { get; private set; } = TimeSpan.Zero;

        /// <summary>
        /// orientation for the display
        /// </summary>
        public DisplayOrientations DisplayOrientation {
            // Maps the player's own orientation value onto the app's rotation preference;
            // AutoRotate maps to None, which sets no preference, and other values leave the
            // preference unchanged.
            get { return orientation;  }
            set {
                orientation = value;
                switch (orientation)
                {
                    case DisplayOrientations.Portrait:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Portrait;
                        break;
                    case DisplayOrientations.Landscape:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.Landscape;
                        break;
                    case DisplayOrientations.AutoRotate:
                        DisplayInformation.AutoRotationPreferences = Windows.Graphics.Display.DisplayOrientations.None;
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// True if the ad fails to play or loading. You need to recreate a new AdPlayer to play another ad if
        /// this property is true.
        /// </summary>
        public Boolean IsAdBroken { get; private set; }

        /// <summary>
        /// True if the ad is ended userexpectedly.
        /// </summary>
        public Boolean endUnexpectedly { get; private set; }


        /// <summary>
        /// The UI elements that host video and end card
        /// </summary>
        public Page Page { get; }

        /// <summary>
        /// True if the ad is streaming
        /// </summary>
        public Boolean IsStreaming { get; private set; }

        /// <summary>
        /// If set to true, when "Back" button is pressed and the video is playing,
        /// the close confirmation is shown immediately.
        /// Otherwise it is only shown once the close button in the ad is enabled.
        /// </summary>
        public Boolean BackButtonImmediatelyEnabled { get; set; }

        // Move the core page contruction logic out of the constructor to be compatible with Visual Studio Designer
        private void constructPage()
        {
            // Later children draw above earlier ones, so the buttons sit over the video and the
            // WebView, added last, covers everything once made visible.
            rootGrid = new Grid
            {
                Name = "rootGrid"
            };

            rootGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });

            Progress = new ProgressBar
            {
                Name = "Progress",
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Bottom,
                Height = 2,
                Foreground = new SolidColorBrush(Color.FromArgb(255, 0, 120, 215))
            };
            rootGrid.Children.Add(Progress);

            // Starts invisible and untappable; its image comes from loadImages, so that must run
            // before this method.
            vg_close = new Image { 
                Name = "vg_close", 
                HorizontalAlignment = HorizontalAlignment.Left, 
                Height = 32,
                VerticalAlignment = VerticalAlignment.Top,
                Width = 32,
                Margin = new Thickness(5,5,0,0),
                IsTapEnabled = false,
                Opacity = 0,
                Source = im_close
            };

            rootGrid.Children.Add(vg_close);

            var buttonPanel = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,

                Orientation = Orientation.Horizontal
            };

            // The label is a second step of the privacy button: tapping the icon shows it, and
            // tapping either again opens the privacy page.
            privacyText = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(127, 0, 0, 0)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Name = "privacyText",
                Opacity=0

            };
            privacyText.Children.Add(new TextBlock
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                TextWrapping = TextWrapping.Wrap,
                Text = "PRIVACY",
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = new SolidColorBrush(Colors.White),
                Margin = new Thickness(5, 0, 5, 0)
            })
            ;
           
            buttonPanel.Children.Add(privacyText);
            vg_privacy = new Image
            {
                Name = "vg_privacy",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Top,
                Width = 32,
                Margin = new Thickness(0,5,5,0),
                Source = im_privacy
            };

            buttonPanel.Children.Add(vg_privacy);


            rootGrid.Children.Add(buttonPanel);

            vg_cta = new Image
            {
                Name = "vg_cta",
                HorizontalAlignment = HorizontalAlignment.Left,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 32,
                Margin = new Thickness(5, 0, 0, 5),
                IsTapEnabled = false,
                Opacity=0,
                Source = im_cta
            };
            rootGrid.Children.Add(vg_cta);



            // No Source here; the constructor's Muted assignment sets the image.
            vg_mute = new Image
            {
                Name = "vg_mute",
                HorizontalAlignment = HorizontalAlignment.Right,
                Height = 32,
                VerticalAlignment = VerticalAlignment.Bottom,
                Width = 32,
                Margin = new Thickness(0, 0, 5, 5),

            };

            rootGrid.Children.Add(vg_mute);

            // Stays collapsed until showWebView reveals the end card.
            webView = new WebView
            {
                Name = "webView",
                Visibility = Visibility.Collapsed
            };

            Grid.SetRowSpan(webView, 1);
            rootGrid.Children.Add(webView);
        }


        /// <summary>
        /// The order is needed: images load before constructPage uses them, the grid exists before
        /// initMediaElement inserts the MediaElement, and Muted is set only once media and vg_mute
        /// exist.
        /// </summary>
        public AdPlayer(string ns) // xaml object wasn't there
        {
            Log = InstanceManager.Environment[ns].GetLogger<AdPlayer>();
            Log.Trace("Starting ad player");

            // Construct the page which will be used by others to integrate AdPlayer into other applications
            Page = new Page();
           
            loadImages();
            constructPage();
            Page.Content = rootGrid;

            updatePositionTimer = new DispatcherTimer();
            updatePositionTimer.Interval = TimeSpan.FromMilliseconds(200);
            updatePositionTimer.Tick += UpdatePositionTimer_Tick;

            Page.Unloaded += AdPlayer_Unloaded;
            initMediaElement();

            webView.ScriptNotify += WebView_ScriptNotify;
            webView.LoadCompleted += WebView_LoadCompleted;
            vg_close.Tapped += vg_close_Tapped;
            privacyText.Tapped += privacyText_Tapped;
            vg_privacy.Tapped += vg_privacy_Tapped;
            vg_cta.Tapped += vg_cta_Tapped;
            vg_mute.Tapped += vg_mute_Tapped;
            rootGrid.Tapped += Grid_Tapped;
            Muted = false;

            this.ns = ns;
           
            // Suffix keeps CTA report requests in their own group within the shared network
            // manager.
            nsCTA = ns + "_sdk_cta";
            netManager = InstanceManager.Environment[ns].NetworkManager;
            netManager.RequestComplete += NetManager_RequestComplete;

            // Listen to the hardware back key
            if (Windows.Foundation.Metadata.ApiInformation.IsApiContractPresent("Windows.Phone.PhoneContract", 1, 0))
            {
                // Hardware back button events exist only where the phone contract is present.
                Windows.Phone.UI.Input.HardwareButtons.BackPressed += HardwareButtons_BackPressed;
            }

            webView.SizeChanged += WebView_SizeChanged;
            // Resume restores playback, since the media may have lost its state while the app was
            // suspended.
            InstanceManager.Environment[ns].Resuming += AdPlayer_Resuming;
        }

        /// <summary>
        /// Runs on the UI thread every 200 ms; it does work only while the media is playing, the
        /// player is in PlayingVideo and the position has not moved back behind VideoWatchedTime.
        /// </summary>
        private void UpdatePositionTimer_Tick(object sender, object e)
        {
            // Get time elapsed
            _position = media.Position;
            // Video can only be played forward, so only handle the logic when there is a forward progress
            if (media.CurrentState == MediaElementState.Playing && _position >= VideoWatchedTime)
            {
                if (State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
                {
                    // monitor playeback percentage
                    if(AdPlayFirstTime && OnTPAT != null)  // don't need to check the tpat on Playback percentage if any registered action
                    {
                        // An unknown duration reads as zero, and the fraction positions would all
                        // be 0.
                        if (media.NaturalDuration.TimeSpan.TotalSeconds > 0) 
                        {
                            foreach (var perCont in prctKeys)
                            {
                               
                                // A key matches when the position is within 0.5 s of its point,
                                // rounded to 2 decimals. Example: a 20 s video has points 0, 5,
                                // 10, 15 and 20 s; at 10.3 s key 0.5 matches (0.3 away), and if
                                // the last reported key was 0 the loop below also fires 0.25
                                // first.
                                if (Math.Abs(Math.Round(perCont * media.NaturalDuration.TimeSpan.TotalSeconds,2) - _position.TotalSeconds) <= 0.5 && prevPlaybackPercent != perCont)
                                {
                                    // fire the skipped percentages first
                                    foreach (var prct in prctKeys)
                                    {
                                        // Stops at the matched key, which is fired after this
                                        // loop.
                                        if (perCont == prct)
                                        {
                                            break;
                                        }

                                        // Keys at or below the last reported one were already
                                        // sent, and TPAT's own dedup would drop them anyway.
                                        if (prct > prevPlaybackPercent)
                                        {
                                            TPAT(TPATEventArgs.TPATname.play_percentage, prct.ToString());
                                        }
                                    }

                                    // fire
                                    TPAT(TPATEventArgs.TPATname.play_percentage, perCont.ToString());

                                    // remember position
                                    prevPlaybackPercent = perCont;
                                    // At most one key is matched per tick.
                                    break;
                                }
                            }
                        }
                       
                    }

                    // show and enable the cta button after the configured delays
                    if (ctaEnabled && !ctaDisplayOntouch) // display on touch is not enabled
                    {
                        // Visibility and enablement follow their own delays every tick. Example:
                        // show 3 and enable 5 give a half-opaque, inert button from 3 s and a
                        // working one from 5 s.
                        ChangeButtonState(vg_cta, ctaEnabledDelay <= _position.TotalSeconds, ctaShowDelay <= _position.TotalSeconds);
                    }

                    // show the close button after the configured delay
                    if (vg_close.Opacity == 0 )
                    {
                        // Once shown, the close button is no longer checked here because its
                        // opacity is no longer 0.
                        if (_position.TotalSeconds >= (Incentivized? showCloseIncentivized: showClose))
                        {
                            ChangeButtonState(vg_close, true, true);
                        }
                    }

                    // Update progress bar
                    var ms = _position.TotalMilliseconds;
                    // PlayAd sets Maximum to 0 when the duration was not yet known, so in that
                    // case the bar stays at 0.
                    if (Progress.Maximum >= ms)
                    {
                        Progress.Value = ms;
                    }
                    // Also the resume point used by Media_MediaOpened when restoring.
                    VideoWatchedTime = _position;
                }
            }
        }

        /// <summary>
        /// The resume event may not arrive on the UI thread, so restoring is queued onto it.
        /// </summary>
        private void AdPlayer_Resuming(object sender, EventArgs e)
        {
            resuming = true;
            Task.Run(async () =>
            {
                await MiscUtils.ExecuteInUIThreadAsync(restorePlayback);
            }
            );
        }

        private async void restorePlayback()
        {
            // Only a video that is playing or starting is restored; the old element is replaced
            // and the same file reloaded, and Media_MediaOpened then seeks to VideoWatchedTime.
            if ((media.CurrentState == MediaElementState.Playing || State == AdPlayerStateEventArgs.AdPlayerState.StrartingPlayVideo) && !restoringPlayer)
            {
                restoringPlayer = true;
                initMediaElement();
                await setMediaSource(new Uri(videoFile));
            }
            else
            {
                // Nothing to restore, so the back key works again at once.
                resuming = false;
            }
        }


        /// <summary>
        /// Tells the end card page about the new size through a DOM resize event.
        /// </summary>
        private async void WebView_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            await webView.InvokeScriptAsync("eval", new[] { "window.dispatchEvent(new Event('resize'));" });

        }

        private async void HardwareButtons_BackPressed(object sender, Windows.Phone.UI.Input.BackPressedEventArgs e)
        {
            // Marked handled so the system back navigation never runs while the ad is on screen.
            e.Handled = true;
            if (resuming == true)
            {
                return;
            }

            // The Back action is reported before any state check, even when nothing closes.
            ButtonClicked(AdClickedEventArgs.ButtonAction.Back);
            if (State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
            {
                // During the video, back closes only if configured to or once the close button is
                // tappable; tryStopPlayback may still ask first for incentivized ads.
                if (BackButtonImmediatelyEnabled || (buttonTapEnabled.ContainsKey(vg_close) && buttonTapEnabled[vg_close]))
                    await tryStopPlayback();
            }
            else if (State == AdPlayerStateEventArgs.AdPlayerState.ShowingPostBungle)
            {
                // On the end card, back ends the ad; in other states it only reports the action.
                State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
            }
        }

        private void Media_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {

            Log.Warn("Video file is broken");

            // Reacts to the first failure only.
            if (IsAdBroken) return;
            IsAdBroken = true;
            if (updatePositionTimer.IsEnabled)
            {
                updatePositionTimer.Stop();
            }
            // A streamed ad stays in AdFailed; a local-file ad also moves on to AdEnded.
            State = AdPlayerStateEventArgs.AdPlayerState.AdFailed;
            if (!IsStreaming)
            {
                State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
            }

        }

        private void AdPlayer_Unloaded(object sender, RoutedEventArgs e)
        {
            // If app is unloaded before video finishes, end
            if (State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
            {
                // endUnexpectedly makes stopPlayback skip the end card and go straight to AdEnded.
                endUnexpectedly = true;
                stopPlayback();
            }
            else if (State != AdPlayerStateEventArgs.AdPlayerState.AdEnded)
            {
                // Any state other than playing or ended, e.g. loading or showing the end card,
                // ends directly.
                endUnexpectedly = true;
                State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
            }
        }



        private void NetManager_RequestComplete(object sender, NetworkResult e)
        {
            // Only failed CTA click reports are logged; results of other groups are ignored.
            if (e.Group == nsCTA)
            {
                if (e.Result == NetworkResultStatus.ERROR)
                {
                    Log.Warn("Request fails: " + e.Group + " - " + e.Data);
                }
            }
  
        }

        private async void WebView_LoadCompleted(object sender, Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {

            // Calls the page's init function with privacy enabled, if the page defines one.
            await webView.InvokeScriptAsync("eval", new[] {
                "if(typeof zentezaInit == 'function'){zentezaInit({\"privacyPolicyEnabled\":true})}"
            });

            // Installs window.actionClicked, which forwards its argument through
            // window.external.notify to WebView_ScriptNotify.
            await webView.InvokeScriptAsync("eval", new[] { "(function()"+
                "{window.actionClicked = function(e){window.external.notify(e)}})()"
            });
            PostBundleLoaded = true;
            // If the video finished while the page was still loading, stopPlayback left the state
            // at VideoEnded and the end card is shown here.
            if (State == AdPlayerStateEventArgs.AdPlayerState.VideoEnded)
            {
                showWebView();
            }
        }

        private void WebView_ScriptNotify(object sender, NotifyEventArgs e)
        {
            // Recognized values are download, close, replay and privacy; anything else is ignored.
            string ev = e.Value;
            if (ev == "download") {
                // Goes the same way as a CTA tap: launch the URL, then end the ad.
                ButtonClicked(AdClickedEventArgs.ButtonAction.Download);
                TPAT(TPATEventArgs.TPATname.postroll_click);
                return;
            }

            if (ev == "close")
            {
                State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                return;
            }

            if (ev == "replay")
            {
                ButtonClicked(AdClickedEventArgs.ButtonAction.Replay);
                return;
            }

            if (ev == "privacy")
            {
                // The ad ends before the privacy page opens.
                State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                openPrivacyLink();
                return;
            }
        }

        private void Media_MediaEnded(object sender, RoutedEventArgs e)
        {
            // stopPlayback does nothing unless the state is PlayingVideo.
            stopPlayback();
        }

        private void Media_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // During a restore the only step is waiting for Playing, which finishes the restore
            // and frees the back key.
            if (restoringPlayer)
            {
                if (media.CurrentState == MediaElementState.Playing)
                {
                    restoringPlayer = false;
                    if(State == AdPlayerStateEventArgs.AdPlayerState.StrartingPlayVideo)
                    {
                        State = AdPlayerStateEventArgs.AdPlayerState.PlayingVideo;
                    }
                    resuming = false;
                }
            }
            else
            {
                // A stop the player did not ask for ends the video; stopPlayback leaves
                // PlayingVideo before its own media.Stop, so that call does not come back here.
                if (media.CurrentState == MediaElementState.Stopped && State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
                {
                    stopPlayback();
                }
                else if (media.CurrentState == MediaElementState.Playing)
                {
                    // The duration is known once playing starts, and the state moves from
                    // StrartingPlayVideo to PlayingVideo.
                    VideoLength = media.NaturalDuration.TimeSpan;
                    if(State != AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
                    {
                        State = AdPlayerStateEventArgs.AdPlayerState.PlayingVideo;
                    }
                }
            }
            
        }

        private async void Media_MediaOpened(object sender, RoutedEventArgs e)
        {         
            // Serialized with AbortLoadAd; after an abort Ad is null and an opened event that
            // arrives late does nothing.
            await thisLock.WaitAsync();
            try
            {
                if (Ad != null)
                {
                    if (restoringPlayer)
                    {
                        // Continues from the last watched position on the new element and restarts
                        // tracking.
                        media.Position = VideoWatchedTime;

                        if (!updatePositionTimer.IsEnabled)
                            updatePositionTimer.Start();
                        media.Play();
                    }
                    else
                    {
                        // Signals that the video is ready for PlayAd.
                        State = AdPlayerStateEventArgs.AdPlayerState.VideoLoadComplete;
                    }
                }
            }
            finally
            {
                thisLock.Release();
            }
          
        }

        public async Task LoadAd(AdManager.AdBundle ad)
        {
            // A null ad is ignored without any state change.
            if(ad != null)
            {
                try
                {
                    Log.Trace("Begin loading ad");

                    // Save the ad parameters
                    if (this.Ad != ad)
                    {
                        // Loading the same bundle again keeps the parsed fields, AdPlayFirstTime
                        // and the tracking already done.
                        this.Ad = ad;
                        // This should be saved the first time when the ad package is loaded
                        postBundle = null;
                        // reset first time load video
                        AdPlayFirstTime = true;
                    }

                    if (postBundleFile != null) // Load post bundle
                    {
                        // The end card is fully loaded into memory before the video starts
                        // loading.
                        await loadPostBundle(new Uri(postBundleFile));
                    }
                    else // If there isn't any post-roll content
                    {
                        Log.Trace("End card is not presented in the ad");
                    }

                    if (videoFile != null) // Load video
                    {
                        // Sets LoadingVideo; VideoLoadComplete follows later from
                        // Media_MediaOpened.
                        await loadVideo(new Uri(videoFile));
                    }
                    else // If there isn't any video (probably wrong server configuration?)
                    {
                        Log.Trace("Video is not presented in the ad");
                        // No video: reports ready at once, and PlayAd goes straight to the end
                        // card.
                        State = AdPlayerStateEventArgs.AdPlayerState.VideoLoadComplete;
                    }
                }
                catch(Exception ex)
                {
                    Log.Error("Load ad failed", ex);
                    // Any failure in parsing or loading marks the ad broken and goes through
                    // AdFailed to AdEnded.
                    IsAdBroken = true;
                    State = AdPlayerStateEventArgs.AdPlayerState.AdFailed;
                    // Stop video playback to unlock audio driver (Windows Phone)
                    media.Stop();
                    State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                }
            }
           
        }

        /// <summary>
        /// Drops the media source by replacing the element, clears all ad fields and returns to
        /// Idle, under the same lock as Media_MediaOpened.
        /// </summary>
        public async void AbortLoadAd()
        {
            await thisLock.WaitAsync();
            try
            {
                Log.Trace("Aborting load streaming video");

                // remove the media source and set as default
                initMediaElement();
                Ad = null;

                State = AdPlayerStateEventArgs.AdPlayerState.Idle;
            }
            finally
            {
                thisLock.Release();
            }
        }

        public void PlayAd()
        {
            Log.Trace("Begin playing ad");

            // Ignored without an ad or while the video is still loading.
            if (Ad != null && State != AdPlayerStateEventArgs.AdPlayerState.LoadingVideo)
            {
                // A previous CTA may have set this; each play may show the end card again.
                skipPostBundle = false;

                // Play the video first, then show other parts here

                // Play the video clip
                if (videoFile != null)
                {
                    // Buttons, visibility, progress and watched time are reset on every play,
                    // including a replay.
                    State = AdPlayerStateEventArgs.AdPlayerState.StrartingPlayVideo;
                    resetButtons();
                    webView.Visibility = Visibility.Collapsed;
                    media.Visibility = Visibility.Visible;
                    Progress.Visibility = Visibility.Visible;
                    VideoWatchedTime = TimeSpan.Zero;
                    // Uses the duration if it is known now; otherwise Maximum is 0 and the timer
                    // never moves the bar.
                    Progress.Maximum = media.NaturalDuration.HasTimeSpan ? media.NaturalDuration.TimeSpan.TotalMilliseconds : 0.0;
                    Progress.Value = 0;
                    updatePositionTimer.Start();
                    
                    media.Play();
                   
                }
                else // If there isn't any video part to be played, continue to play the rest part
                {
                    // Mark the state
                    _state = AdPlayerStateEventArgs.AdPlayerState.VideoEnded;
                }

                // Play the rest parts
                if (postBundleFile != null)
                {
                    // When there is no video part, the end card is shown here once it has been loaded.
                    // Otherwise the end of the video playback takes the responsibility of 
                    // turning on the post-roll.
                    if (PostBundleLoaded && State == AdPlayerStateEventArgs.AdPlayerState.VideoEnded)
                    {
                        // In the no-video case the state reached VideoEnded through the field
                        // without an event, and showWebView now raises ShowingPostBungle; if the
                        // page is still loading, WebView_LoadCompleted shows it instead.
                        showWebView();
                    }
                } else if(videoFile == null) // This is an corner case: if the server doesn't give you any file, just close it ...
                {
                    // Neither video nor end card: the ad ends at once.
                    State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                }

                // Handlers learn the starting volume on the first play only.
                if (AdPlayFirstTime && OnVolumeChange != null)
                {
                    OnVolumeChange(this, new EventArgs());
                }

            }
        }

        private async Task loadPostBundle(Uri path)
        {
            // Begin retrieving the save file
            await Task.Run(async () => {
               // Reading and unpacking the zip run on the thread pool; the navigation below
               // touches the WebView.
               StorageFile file = await StorageFile.GetFileFromApplicationUriAsync(path);
               // Create an instance of the InMemoryZipHelper
               postBundle = new InMemoryZipHelper(file);
               await postBundle.Load();
            });

            LocalStreamUriResolver resolver = new LocalStreamUriResolver(postBundle);
            // The resolver serves index.html and the files it references from the zip in memory.
            webView.NavigateToLocalStreamUri(webView.BuildLocalStreamUri("tag", "index.html"), resolver);
        }

        private async Task loadVideo(Uri path)
        {
            // PlayAd refuses to start while this state holds.
            State = AdPlayerStateEventArgs.AdPlayerState.LoadingVideo;
            await setMediaSource(path);          
        }

        private async Task setMediaSource(Uri path)
        {
            // Streams are handed to the MediaElement as a URI; app files are opened as streams.
            if (IsStreaming)
            {
                media.Source = path;
            }else
            {
                IRandomAccessStream stream = null;
                string mimeType = "";
                await Task.Run(async () =>
                {
                    StorageFile file = await StorageFile.GetFileFromApplicationUriAsync(path);

                    // Create a stream from the file asynchronously
                    stream = await file.OpenReadAsync();
                    
                    // Determine the type of file to give the MediaElement hints on how to handle the stream.
                    mimeType = file.FileType;
                });

                media.SetSource(stream, mimeType);
            }
           
        }

        /// <summary>
        /// Hides the close button, CTA and privacy label instantly and marks them untappable; the
        /// mute and privacy icons stay as they are.
        /// </summary>
        void resetButtons()
        {
            ChangeButtonState(vg_close, false, false, false);
            ChangeButtonState(vg_cta, false, false, false);
            ChangeButtonState(privacyText, false, false, false);

        }
        /// <summary>
        /// Reports postroll_view only on the first play; TPAT would drop a second report anyway.
        /// </summary>
        void showWebView()
        {
            // show the rest of parts after the video finished
            webView.Visibility = Visibility.Visible;

            State = AdPlayerStateEventArgs.AdPlayerState.ShowingPostBungle;
            if (AdPlayFirstTime)
            {
                TPAT(TPATEventArgs.TPATname.postroll_view);
            }
        }

        /// <summary>
        ///  Determine store URI and parse to a proper URI format from a strore url
        /// </summary>
        /// <param name="storeUri"></param>
        private Boolean GetWindowsProductID(Uri storeUri, out string productID)
        {
            productID = null;

            if (storeUri == null)
            {
                return false;
            }

            string regExPattern = @"^https?://www\.microsoft\.com/.*store/(?=apps|games).*\/(\w+)\??.*";

            // Check for website URLs
            MatchCollection matches = Regex.Matches(storeUri.AbsoluteUri, regExPattern);
            // The pattern is anchored at the start, so at most one match exists.
            if (matches.Count == 1)
            {
                productID = matches[0].Groups[1].Value;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles every button and page action: CTA and Download launch a URL and close the ad,
        /// Replay restarts playback, and every action is raised on OnCTAClicked.
        /// </summary>
        private void ButtonClicked(AdClickedEventArgs.ButtonAction ev)
        {
            Log.Trace("button click handled: " + ev.ToString());
            Boolean forceClosing = false;
            if (ev == AdClickedEventArgs.ButtonAction.CTA || ev == AdClickedEventArgs.ButtonAction.Download)
            {
                // Prefers callToActionDest; forceClose is true whenever callToActionUrl itself is
                // opened, including when both are null.
                var openUri = ctaURLResolved == null ? ctaURL : ctaURLResolved;
                Boolean forceClose = openUri == ctaURL;
                string productId;
                if (GetWindowsProductID(openUri,out productId) ) {
                    // The store protocol URI makes the launcher open the store app instead of the
                    // browser.
                    openUri = new Uri("ms-windows-store://pdp/?ProductId=" + productId);
                }

                // With no usable URL nothing is launched, but the ad still closes below.
                if (openUri != null)
                {
                    async void handler()
                    {
                        await Windows.System.Launcher.LaunchUriAsync(openUri);
                    }
                    
                    // The launcher has to be called on the UI thread.
                    Task.Run(async () => { await MiscUtils.ExecuteInUIThreadAsync(handler); });
                    
                    // when both callToActionDest and callToActionUrl are given, report the click to callToActionUrl
                    if (ctaURL != null && !forceClose) // ctaURLResolved != null
                    {
                        if (ctaURL.Scheme == "http" || ctaURL.Scheme == "https") {
                            Task.Run(async () =>
                            {
                                var request = InstanceManager.Environment[ns].NetworkRequest;
                                request.Url = ctaURL.ToString();
                                request.RetryCount = 5;
                                request.Group = nsCTA;
                                await netManager.AddRequestAsync(request);
                            });
                        }
                    }
                }

            
                // The ad closes without the end card.
                skipPostBundle = true;
                forceClosing = true;
            }
            else if (ev == AdClickedEventArgs.ButtonAction.Replay)
            {
                // Replay plays without first-play tracking.
                AdPlayFirstTime = false; // marked it's already visible for first show
                PlayAd();
            }

            if (OnCTAClicked != null)
            {
                OnCTAClicked(this, new AdClickedEventArgs(ev));
            }

            // During the video stopPlayback ends it and, because of skipPostBundle, goes on to
            // AdEnded; otherwise the ad ends directly.
            if (forceClosing)
            {
                
                // Close the ad window
                if (State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
                {                  
                    stopPlayback();
                }
                else
                {
                    State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                }
            }
        }

        /// <summary>
        /// Set by CTA or Download to skip the end card when stopping; PlayAd clears it.
        /// </summary>
        bool skipPostBundle = false;

        private void TPAT(TPATEventArgs.TPATname ev)
        {
            if (OnTPAT != null)
            {
                // track just one time each
                if (!TPATLimit.Contains(ev.ToString())) 
                {
                    TPATLimit.Add(ev.ToString());

                    Log.Trace("Handled TPAT event: " + ev.ToString());

                    Task.Run(() => OnTPAT(this, new TPATEventArgs(ev)));

                }

            }
        }

        /// <summary>
        /// The key joins name and value, e.g. play_percentage with 0.5, so each fraction is
        /// reported once.
        /// </summary>
        private void TPAT(TPATEventArgs.TPATname ev, string value)
        {
            if(OnTPAT != null)
            {
                // track limited tyoe each tracking url
                if (!TPATLimit.Contains(ev.ToString()+value))
                {
                    TPATLimit.Add(ev.ToString() + value);
                    Log.Trace(string.Format("Handled TPAT event: {0} {1}",ev.ToString(),value));

                    Task.Run(() => OnTPAT(this, new TPATEventArgs(ev, value)));
                }
            }
        }

        private async void vg_close_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Tapping a half-opaque disabled close button does nothing.
            if (buttonTapEnabled.ContainsKey(vg_close) && buttonTapEnabled[vg_close])
            {
                await tryStopPlayback();
            }

        }

        /// <summary>
        /// Acts only in PlayingVideo: stops the timer and media, hides the video and progress, then
        /// shows the end card or ends the ad.
        /// </summary>
        private void stopPlayback()
        { 
            // Play the rest parts
            if (State == AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
            {

                if (updatePositionTimer.IsEnabled)
                {
                    updatePositionTimer.Stop();
                }

                // Set before media.Stop so the resulting Stopped event does not run this method
                // again.
                State = AdPlayerStateEventArgs.AdPlayerState.VideoEnded;

                // Hide the medai player
                media.Stop();
                media.Visibility = Visibility.Collapsed;
                Progress.Visibility = Visibility.Collapsed;


                if (postBundle != null && !endUnexpectedly && !skipPostBundle)
                {
                    // An end card that is still loading is shown later by WebView_LoadCompleted;
                    // the state waits at VideoEnded meanwhile.
                    if (PostBundleLoaded)          
                        showWebView();
                } else 
                {
                    // Pass the final state immediately if there is not corresponding post-roll part
                    State = AdPlayerStateEventArgs.AdPlayerState.AdEnded;
                }
            }
        }
       

        private void vg_cta_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Taps on the shown but disabled CTA are ignored.
            if (buttonTapEnabled.ContainsKey(vg_cta) && buttonTapEnabled[vg_cta])
            {
                
                ButtonClicked(AdClickedEventArgs.ButtonAction.CTA);
            }
        }

        
        private void vg_mute_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Toggle the value
            Muted = !Muted;
            // mute and unmute are each tracked once per player, while OnCTAClicked gets every
            // toggle.
            if (Muted)
            {
                // track tap 
                TPAT(TPATEventArgs.TPATname.mute);
                ButtonClicked(AdClickedEventArgs.ButtonAction.Mute);   
            }
            else
            {
                // track untap
                TPAT(TPATEventArgs.TPATname.unmute);
                ButtonClicked(AdClickedEventArgs.ButtonAction.UnMute);
            }
        }

        private void Grid_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Tapped bubbles from the child elements too, so a tap anywhere shows the CTA at once,
            // enabled.
            if (ctaEnabled && ctaDisplayOntouch)
            {
                ChangeButtonState(vg_cta, true, true);
            }
        }

      

        private void vg_privacy_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // A second tap on the icon while the label is active opens the page and hides the
            // label.
            if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
            {
                openPrivacyLink();
                ChangeButtonState(privacyText, false, false, true);
            } else {
                // The first tap reveals the label and makes it active.
                if (privacyText.Opacity == 0)
                {
                    ChangeButtonState(privacyText, true, true);
                }
            }

        }

        private void privacyText_Tapped(object sender, TappedRoutedEventArgs e)
        {
            // Only an active, visible label opens the privacy page.
            if (buttonTapEnabled.ContainsKey(privacyText) && buttonTapEnabled[privacyText])
            {
                openPrivacyLink();
                ChangeButtonState(privacyText, false, false, true);
            }
        }

        /// <summary>
        /// Open privacy window
        /// </summary>
        private void openPrivacyLink()
        {

            Log.Trace("Opening privacy link");

            // Opens the fixed privacy page through the system launcher on the UI thread.
            Task.Run(async () =>
            {
                await MiscUtils.ExecuteInUIThreadAsync(async () => { await Windows.System.Launcher.LaunchUriAsync(new Uri("https://www.adnetwork.example/privacy/")); });
            });
        }

        /// <summary>
        /// Must run before constructPage, which uses these images as button sources.
        /// </summary>
        private void loadImages()
        {
            im_close = loadImage(Resources.vg_close);
            im_cta = loadImage(Resources.vg_cta);
            im_mute_off = loadImage(Resources.vg_mute_off);
            im_mute_on = loadImage(Resources.vg_mute_on);
            im_privacy = loadImage(Resources.vg_privacy);
        }

        private static BitmapImage loadImage(string png)
        {
            var image = new BitmapImage();
            // Decodes base64 text into bytes and loads the bitmap from a memory stream.
            image.SetSource(new MemoryStream(Convert.FromBase64String(png)).AsRandomAccessStream());
            return image;
        }

        /// <summary>
        /// Detaching the handlers first keeps late events from the old element away from the
        /// player; the new element keeps the mute setting.
        /// </summary>
        private void initMediaElement()
        {
            if (media != null)
            {
                media.MediaOpened -= Media_MediaOpened;
                media.MediaEnded -= Media_MediaEnded;
                media.MediaFailed -= Media_MediaFailed;
                media.CurrentStateChanged -= Media_CurrentStateChanged;
                media.Stop();
                rootGrid.Children.Remove(media);
            }
            media = new MediaElement { Name = "media", IsMuted = muted };
            media.MediaOpened += Media_MediaOpened;
            media.MediaEnded += Media_MediaEnded;
            media.MediaFailed += Media_MediaFailed;
            media.CurrentStateChanged += Media_CurrentStateChanged;
            // first in the grid, so that the buttons stay over the video
            rootGrid.Children.Insert(0, media);
        }

        /// <summary>
        /// Close confirmation: an incentivized ad asks first and goes on playing on Continue
        /// </summary>
        private async Task tryStopPlayback()
        {
            // Only a playing video can be closed this way.
            if (State != AdPlayerStateEventArgs.AdPlayerState.PlayingVideo)
                return;
            if (Incentivized)
            {
                // The video pauses while the dialog is up; any answer other than the close
                // button's label resumes playback.
                media.Pause();
                var dialog = new MessageDialog(IncentivizedDialogBody, IncentivizedDialogTitle);
                dialog.Commands.Add(new UICommand(IncentivizedDialogCloseButton));
                dialog.Commands.Add(new UICommand(IncentivizedDialogContinueButton));
                if ((await dialog.ShowAsync()).Label != IncentivizedDialogCloseButton)
                {
                    media.Play();
                    return;
                }
            }
            // After a close the end card can still show unless a CTA set skipPostBundle.
            TPAT(TPATEventArgs.TPATname.video_close);
            ButtonClicked(AdClickedEventArgs.ButtonAction.Close);
            stopPlayback();
        }

        public void Dispose()
        {
            // Repeated calls do nothing.
            if (Disposed)
                return;
            updatePositionTimer.Stop();
            media.Stop();
            netManager.RequestComplete -= NetManager_RequestComplete;
            // Removes the handlers registered on shared objects, so they no longer call into this
            // player.
            InstanceManager.Environment[ns].Resuming -= AdPlayer_Resuming;
            Windows.Phone.UI.Input.HardwareButtons.BackPressed -= HardwareButtons_BackPressed;
            Disposed = true;
        }
    }
}

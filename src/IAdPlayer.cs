/*
 * Contract for a disposable ad player tied to a XAML Page. Its members cover asynchronously
 * loading an AdManager.AdBundle, aborting a load, playing, mute and volume, the texts of an
 * incentivized dialog, back-button and orientation settings, and queries for state, video timing
 * and streaming. Changes reach callers through four events: state, call-to-action clicks, TPAT and
 * volume.
 */
using System;
using Windows.ApplicationModel;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;

namespace DraleRel
{
    /// <summary>
    /// Extends IDisposable, so the holder of a player is responsible for disposing it.
    /// </summary>
    internal  interface IAdPlayer : IDisposable
    {
        event EventHandler<AdClickedEventArgs> OnCTAClicked;
        event EventHandler<AdPlayerStateEventArgs> OnStateChanged;
        event EventHandler<TPATEventArgs> OnTPAT;
        event EventHandler OnVolumeChange;

        AdPlayerStateEventArgs.AdPlayerState State
        {
            get;
        }

        bool Incentivized { get; set; }

        string IncentivizedDialogTitle { get; set; }

        string IncentivizedDialogBody { get; set; }

        string IncentivizedDialogCloseButton { get; set; }

        string IncentivizedDialogContinueButton { get; set; }

        bool Muted { get; set; }

        void PlayAd();
        void AbortLoadAd();
        /// <summary>
        /// LoadAd is the only member that returns a Task, so the load of a bundle can be awaited.
        /// </summary>
        System.Threading.Tasks.Task LoadAd( global::DraleRel.AdManager.AdBundle ad);

        TimeSpan VideoLength
        {
            get;
        }

        TimeSpan VideoWatchedTime
        {
            get;
        }

        double Volume
        {
            get;
        }

        AdManager.AdBundle Ad
        {
            get;
        }

        bool endUnexpectedly
        {
            get;
        }

        Page Page
        {
            get;
        }

        bool IsAdBroken
        {
            get;
        }

        bool IsStreaming
        {
            get;
        }

        bool BackButtonImmediatelyEnabled
        {
            get;
            set;
        }

        DisplayOrientations DisplayOrientation
        {
            get;
            set;
        }
    }
}

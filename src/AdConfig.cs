/*
 * Holds the settings for showing one ad: orientation, sound, whether the ad is incentivized, the
 * texts of the dialog asked on closing such an ad, user and placement ids, and eight free string
 * slots. Clone copies every setting into a fresh, independent instance.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Windows.UI.Xaml.Input;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Navigation;

namespace DraleRel
{
    public sealed partial class AdConfig: IAdConfigClass
    {
        string[] _extra = null;

        public AdConfig()
        {
            // Every instance starts with eight null slots, and Clone relies on exactly this size.
            _extra = new string[8];
        }

        public bool Incentivized { get; set; }
        public DisplayOrientations Orientation { get; set; } = DisplayOrientations.AutoRotate;
        public bool SoundEnabled { get; set; } = true;
        public string IncentivizedDialogTitle { get; set; } = "Close this ad?";
        public string IncentivizedDialogBody { get; set; } = "The reward is given only for the whole video. Close it anyway?";
        public string IncentivizedDialogCloseButton { get; set; } = "Close";
        public string IncentivizedDialogContinueButton { get; set; } = "Continue";
        public string UserId { get; set; }
        public string Placement { get; set; }
        public bool BackButtonImmediatelyEnabled { get; set; }
       
        /// <summary>
        /// Returns the instance's own array, so callers fill slots by writing into it; the array
        /// itself cannot be replaced.
        /// </summary>
        public string[] Extra
        {
            get { return _extra; }
        }

        public AdConfig Clone()
        {
            AdConfig adConfig = new AdConfig();
            adConfig.Incentivized = this.Incentivized;
            adConfig.Orientation = this.Orientation;
            adConfig.SoundEnabled = this.SoundEnabled;
            adConfig.IncentivizedDialogTitle = this.IncentivizedDialogTitle;
            adConfig.IncentivizedDialogBody = this.IncentivizedDialogBody;
            adConfig.IncentivizedDialogCloseButton = this.IncentivizedDialogCloseButton;
            adConfig.IncentivizedDialogContinueButton = this.IncentivizedDialogContinueButton;
            adConfig.UserId = this.UserId;
            adConfig.Placement = this.Placement;
            adConfig.BackButtonImmediatelyEnabled = this.BackButtonImmediatelyEnabled;
            // Copies slot by slot into the clone's own array instead of sharing the reference, so
            // writes through one config never show up in the other.
            for (int i = 0; i < 8; i++) {
                adConfig.Extra[i] = this.Extra[i];
            }
            return adConfig;
        }
    }
}

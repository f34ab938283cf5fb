/*
 * Carries an ad id and whether its call to action was clicked, both fixed at construction.
 */
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdEndEventArgs : IAdEndEventArgsClass
    {
        public AdEndEventArgs([In] string id, [In] bool callToActionClicked)
        {
            this.Id = id;
            this.CallToActionClicked = callToActionClicked;
        }

        public string Id { get; }
        public bool CallToActionClicked { get; }
    }
}

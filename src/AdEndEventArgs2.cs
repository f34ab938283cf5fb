using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdEndEventArgs2 : IAdEndEventArgsClass
    {
        public AdEndEventArgs2([In] string id, [In] bool callToActionClicked)
        {
            this.Id = id;
            this.CallToActionClicked = callToActionClicked;
        }
    }
}

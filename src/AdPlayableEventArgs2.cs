using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdPlayableEventArgs2:IAdPlayableEventArgsClass
    {
        public AdPlayableEventArgs2([In] bool adPlayable)
        {
            this.AdPlayable = adPlayable;
        }
        
    }
}

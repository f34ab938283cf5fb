using System.Runtime.InteropServices;

namespace DraleRel
{
    internal sealed partial class AdEventArgs2: IAdEventArgsClass
    {
        public AdEventArgs2([In] string id)
        {
            this.Id = id;
        }
        
    }
}

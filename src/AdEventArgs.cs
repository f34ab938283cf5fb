/*
 * Carries the id of the ad an event refers to.
 */
using System.Runtime.InteropServices;

namespace DraleRel
{
    public sealed partial class AdEventArgs: IAdEventArgsClass
    {
        public AdEventArgs([In] string id)
        {
            this.Id = id;
        }

        public string Id { get; }
        
    }
}

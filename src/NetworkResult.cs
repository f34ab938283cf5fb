using System;

namespace DraleRel
{
    class NetworkResult:EventArgs
    {
        public string Id { get; set; }
        public NetworkResultStatus Result { get; set; }
        public int Status { get; set; }
        public string Data { get; set; }
        public string Group { get; set; }
        public string Cid { get; set; }
        public string Cid2 { get; set; }
        public bool IsFile { get; set; }
        
    }
}

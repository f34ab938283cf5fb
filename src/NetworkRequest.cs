using DraleRel.utils;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace DraleRel
{
    [DataContract]
    class NetworkRequest:DBEntity
    {
        [DataMember]
        public string Id { get; set; } = System.Guid.NewGuid().ToString();

        [DataMember]
        public string Url { get; set; }

        [DataMember]
        public NetworkRequestMethod Method { get; set; } = NetworkRequestMethod.GET;

        [DataMember]
        public NetworkRequestState State { get; set; } = NetworkRequestState.NEW;

        [DataMember]
        public System.Collections.Generic.Dictionary<string, string> Headers { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        [DataMember]
        public System.Collections.Generic.Dictionary<string, string> Query { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        [DataMember]
        public System.Collections.Generic.Dictionary<string, string> Data { get; set; } = new System.Collections.Generic.Dictionary<string, string>();

        [DataMember]
        public System.DateTime When { get; set; } = System.DateTime.Now;

        [DataMember]
        public int RetryCount { get; set; } = 1;

        [DataMember]
        public System.TimeSpan RetryPeriod { get; set; } = System.TimeSpan.FromSeconds(30); // Set default to 30 seconds. 

        [DataMember]
        public System.TimeSpan MaxBackoffPeriod { get; set; } = System.TimeSpan.FromSeconds(30); // Set default to 30 seconds. 

        [DataMember]
        public System.DateTime BestBefore { get; set; } = System.DateTime.Now + System.TimeSpan.FromDays(7); // Message expires in a week    
        
        [DataMember]
        public string Group { get; set; }
        
        [DataMember]
        public string Cid { get; set; }

        [DataMember]
        public string Cid2 { get; set; }

        [DataMember]
        public bool AsFile { get; set; }


        [DataMember]
        public NetworkResultContentType ExpectedContentType { get; set; } = NetworkResultContentType.ANY;

       
        [DataMember]
        public bool KeepFile { get; set; }

        [DataMember]
        public int RetryPass { get; set; }

        [DataMember]
        public bool ProgressiveBackoffEnabled { get; set; } = false;

        #region DBEntity impl
        public object[] GetIndex(string name)
        {
            switch (name)
            {
                case "StateWhen":
                    return new object[] { this.State.ToPrimitiveType(), this.When.ToPrimitiveType() };
                case "BestBefore":
                    return new object[] { this.BestBefore.ToPrimitiveType() };
                case "cid1":
                    return new object[] { this.Group.ToPrimitiveType() };
                default:
                    throw new System.NotImplementedException("Index is not implemented");
            }
        }

        public object GetPrimaryKey()
        {
            return this.Id.ToPrimitiveType();
        }
        #endregion
    }
}

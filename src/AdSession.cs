/*
 * Records one ad showing as a serializable entity: placement, user, ad data, timing, plays,
 * clicks, user actions and extra key-value pairs, with its Id as the primary key.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using DraleRel.utils;

namespace DraleRel
{
    /// <summary>
    /// Only members marked DataMember take part in serialization.
    /// </summary>
    [DataContract]
    class AdSession : DBEntity
    {
        [DataMember]
        public string Id { get; set; } = Guid.NewGuid().ToString();
        [DataMember]
        public string Placement { get; set; }
        [DataMember]
        public string User { get; set; }
        [DataMember]
        public bool Incentivized { get; set; }
        [DataMember]
        public string AdData { get; set; }
        /// <summary>
        /// Each session assumes a fifteen-second ad until AdDuration is set otherwise.
        /// </summary>
        [DataMember]
        public TimeSpan AdDuration { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Both StartTime and EndTime start at the local time of construction, so an unfinished
        /// session has zero length.
        /// </summary>
        [DataMember]
        public DateTime StartTime { get; set; } = DateTime.Now;
        [DataMember]
        public DateTime EndTime { get; set; } = DateTime.Now;
        [DataMember]
        public List<TimeSpan> PlaysDuration { get; set; } = new List<TimeSpan>();
        [DataMember]
        public List<DateTime> PlaysStart { get; set; } = new List<DateTime>();
        [DataMember]
        public List<string> Clicks { get; set; } = new List<string>();
        [DataMember]
        public Dictionary<string, string> ExtraInfo { get; set; } = new Dictionary<string, string>();

        [DataMember]
        public Dictionary<int, Dictionary<DateTime, string>> UserActions { get; set; } = new Dictionary<int, Dictionary<DateTime, string>>();
        [DataMember]
        public DateTime DownloadClicked { get; set; } = DateTime.Now;
        [DataMember]
        public TimeSpan ReadyIn { get; set; } = TimeSpan.Zero;
        
        public object[] GetIndex(string name)
        {
            throw new NotImplementedException("Index is not implemented");
        }

        /// <summary>
        /// The key is the Id passed through MiscUtils.ToPrimitiveType.
        /// </summary>
        public object GetPrimaryKey()
        {
            return MiscUtils.ToPrimitiveType(Id);
        }
    }
}

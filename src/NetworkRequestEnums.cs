/*
 * Data-contract enums for a network request's method and state, and for a result's status and
 * content type. Each member has an explicit number and a matching EnumMember string.
 */
namespace DraleRel
{
    /// <summary>
    /// Values start at 1, so a zero value matches no member. Each EnumMember string equals its
    /// number, so the serialized form does not depend on the member names.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal enum NetworkRequestMethod
    {
        [System.Runtime.Serialization.EnumMember(Value = "1")]
        GET = 1,
        [System.Runtime.Serialization.EnumMember(Value = "2")]
        POST = 2,
        [System.Runtime.Serialization.EnumMember(Value = "3")]
        POSTJSON = 3
    };

    /// <summary>
    /// Request states run NEW, SENT, DONE in rising numeric order.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal enum NetworkRequestState
    {
        [System.Runtime.Serialization.EnumMember(Value = "1")]
        NEW = 1,
        [System.Runtime.Serialization.EnumMember(Value = "2")]
        SENT = 2,
        [System.Runtime.Serialization.EnumMember(Value = "3")]
        DONE = 3
    };

    [System.Runtime.Serialization.DataContract]
    internal enum NetworkResultStatus
    {
        [System.Runtime.Serialization.EnumMember(Value = "1")]
        DONE = 1,
        [System.Runtime.Serialization.EnumMember(Value = "2")]
        ERROR = 2
    };

    [System.Runtime.Serialization.DataContract]
    internal enum NetworkResultContentType
    {
        [System.Runtime.Serialization.EnumMember(Value = "1")]
        ANY = 1,
        [System.Runtime.Serialization.EnumMember(Value = "2")]
        JSON = 2
    };
}

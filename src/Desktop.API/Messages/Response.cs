/*
 * Data contracts for the Desktop API answers: each carries a Result and an Info text, and
 * Response<T> adds a typed Data payload. SystemInfo, InstanceInfo and VariableInfo are payload
 * shapes, with an instance holding a list of name and value pairs. A refused request gets only its
 * Result set.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BelveNex.Communications.Server.AMTS.Desktop.API.Messages
{
    /// <summary>
    ///		What every Desktop API call answers
    /// </summary>
    [DataContract]
    public class Response
    {
        [DataMember] public string Result { get; set; }
        [DataMember] public string Info { get; set; }
    }

    [DataContract]
    public class Response<T> : Response
    {
        /// <summary>
        /// In a refused answer this stays at the default for T.
        /// </summary>
        [DataMember] public T Data { get; set; }
    }

    [DataContract]
    public class SystemInfo
    {
        [DataMember] public string Product { get; set; }
        [DataMember] public string Version { get; set; }
        [DataMember] public string ServerUTCOffset { get; set; }
    }

    [DataContract]
    public class InstanceInfo
    {
        [DataMember] public string InstanceID { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public string Result { get; set; }
        [DataMember] public List<VariableInfo> Variables { get; set; }
    }

    [DataContract]
    public class VariableInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Value { get; set; }
    }
}

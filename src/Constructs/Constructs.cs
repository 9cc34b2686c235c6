using System;
using System.Runtime.Serialization;

namespace BelveNex.Constructs.v11
{
    /// <summary>
    ///		A task instance that is running, or queued to run
    /// </summary>
    [DataContract]
    public class RunningTaskConstruct
    {
        [DataMember] public string InstanceID { get; set; }
        [DataMember] public string TaskName { get; set; }
        [DataMember] public string TaskPath { get; set; }
        [DataMember] public bool IsQueued { get; set; }
    }

    /// <summary>
    ///		A task instance that has ended
    /// </summary>
    [DataContract]
    public class CompletedTaskConstruct
    {
        [DataMember] public string InstanceID { get; set; }

        /// <summary>
        ///		How the instance ended, with the values of Desktop.API.TaskResult
        /// </summary>
        [DataMember] public int TaskStatus { get; set; }

        /// <summary>
        ///		The instance's variables as JSON text: [{"name":"value"}, ...]
        /// </summary>
        [DataMember] public string Variables { get; set; }
    }

    [DataContract]
    public class TaskServiceTaskHistoryEventConstruct
    {
        [DataMember] public string InstanceID { get; set; }
    }

    [DataContract]
    public class VariableConstruct
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string InitalValue { get; set; }
    }

    /// <summary>
    ///		The task service preferences
    /// </summary>
    [DataContract]
    public class AgentPropertiesConstruct
    {
        /// <summary>
        ///		Secret: kept encrypted by the task service, see TransportHelper
        /// </summary>
        [DataMember] public string DefaultUserPassword { get; set; }
    }
}

namespace BelveNex.Constructs.v11.Licensing
{
    public class LicenseKeyInfo
    {
        public bool IsKeyValid { get; set; }
        public int OEM { get; set; }
        public DateTime ExpirationDate { get; set; }
        public string HardwareID { get; set; }
    }
}

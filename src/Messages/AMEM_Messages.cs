/*
 * Request and response types, in matching pairs, for the event monitor's pipe operations:
 * executing a task, reporting a fired trigger, snapshots of running tasks, settings and triggers,
 * stopping an instance and toggling triggering. Each is a data contract with no data members, so
 * it serializes as an empty element and carries only its type.
 */
using System;
using System.Runtime.Serialization;

namespace BelveNex.Messages.WCF.AMEM
{
    #region Event monitor pipe messages

    [DataContract] public class ExecuteTaskRequestMessage { }
    [DataContract] public class ExecuteTaskResponseMessage { }
    [DataContract] public class NotifyThatTriggerFiredRequestMessage { }
    [DataContract] public class NotifyThatTriggerFiredResponseMessage { }
    [DataContract] public class QueryRunningTasksSnapshotRequestMessage { }
    [DataContract] public class QueryRunningTasksSnapshotResponseMessage { }
    [DataContract] public class QueryServiceSettingsRequestMessage { }
    [DataContract] public class QueryServiceSettingsResponseMessage { }
    [DataContract] public class QueryTriggersRequestMessage { }
    [DataContract] public class QueryTriggersResponseMessage { }
    [DataContract] public class StopTaskInstanceRequestMessage { }
    [DataContract] public class StopTaskInstanceResponseMessage { }
    [DataContract] public class ToggleTriggeringRequestMessage { }
    [DataContract] public class ToggleTriggeringResponseMessage { }

    #endregion
}

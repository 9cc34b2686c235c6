using System;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Web;

namespace BelveNex.Communications.Server.AMTS.Desktop.API
{
    /// <summary>
    /// COM clients know this enum by its fixed Guid, so keep the Guid and every explicit number as
    /// they are. The numbers jump from 2 to 5.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    [System.Runtime.InteropServices.Guid("1B0F9D89-E82B-43EA-AEBD-88FB0339F16D")]
    public enum ResponseResultTypes
    {
        Unknown = 0,
        Success = 1,
        Failure = 2,
        BadParameter = 5,
        ConnectionError = 6,
        ApiDisabled = 7,
        InvalidLicense = 8,
        LongRunningOperation = 9
    }

    /// <summary>
    /// Success is 0, so an unset TaskResult reads as Success. An unset ResponseResultTypes reads as
    /// Unknown.
    /// </summary>
    public enum TaskResult
    {
        /// <summary>
        /// The task completed without error.
        /// </summary>
        Success = 0x0000,

        /// <summary>
        /// The task ran but the task did not complete due to a built-in stop, an error in a process invocation, or due to normal completion with indications that something went wrong while it was running (e.g.,  File not found).
        /// </summary>
        Failure = 0x0001,

        /// <summary>
        /// One or more processes or tasks stopped at their own request.
        /// </summary>
        Stopped = 0x0002,

        /// <summary>
        /// Jobs were stopped due to failure due to job priority setting.
        /// </summary>
        PriorityAbort = 0x0003,

        /// <summary>
        /// One or more processes or tasks were scheduled, but were aborted before they ran due to an error or the scheduler stopping before they ran.
        /// </summary>
        Aborted = 0x0004,
    }
}

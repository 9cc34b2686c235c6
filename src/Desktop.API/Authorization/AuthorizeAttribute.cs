/*
 * An operation attribute that puts a credentials check in front of the operation. When WCF applies
 * dispatch behavior, it swaps the operation's invoker for an AuthorizingInvoker that holds the
 * original invoker and the operation's return type. On each synchronous call, that wrapper reads
 * the HTTP Basic Authorization header and hands the password to the service's IAMTS implementor.
 * Only an Accepted answer lets the wrapped invoker run. Otherwise the caller gets status 401 and a
 * freshly built answer of the return type whose Result is "unauthorized".
 */
using System;
using System.Net;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Web;
using System.Text;
using BelveNex.Communications.Server.AMTS.Desktop.API.Messages;
using BelveNex.Messages.WCF.AMTS;

namespace BelveNex.Communications.Server.AMTS.Desktop.API.Authorization
{
    /// <summary>
    ///		Runs the operation only for a request whose HTTP Basic password the task service accepts;
    ///		any other request is answered 401 with the Result "unauthorized"
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class AuthorizeAttribute : Attribute, IOperationBehavior
    {
        public void AddBindingParameters(OperationDescription operationDescription, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(OperationDescription operationDescription, ClientOperation clientOperation)
        {
        }

        public void ApplyDispatchBehavior(OperationDescription operationDescription, DispatchOperation dispatchOperation)
        {
            // The return type is taken from the synchronous method, because a refused call must be
            // answered with an object of that type.
            dispatchOperation.Invoker = new AuthorizingInvoker(dispatchOperation.Invoker, operationDescription.SyncMethod.ReturnType);
        }

        public void Validate(OperationDescription operationDescription)
        {
        }
    }

    /// <summary>
    ///		Wraps an operation's invoker with the credentials check
    /// </summary>
    internal class AuthorizingInvoker : IOperationInvoker
    {
        #region Constants

        private const string AUTHFAILURE = "unauthorized";
        /// <summary>
        /// The trailing space is part of the prefix, so "Basic" alone fails the check; its length
        /// marks where the base64 text starts.
        /// </summary>
        private const string BASIC_SCHEME = "Basic ";

        #endregion

        #region Data Members

        private IOperationInvoker m_Invoker;
        private Type m_ResponseType;

        #endregion

        #region Constructors

        public AuthorizingInvoker(IOperationInvoker invoker, Type responseType)
        {
            m_Invoker = invoker;
            m_ResponseType = responseType;
        }

        #endregion

        #region IOperationInvoker

        public bool IsSynchronous
        {
            get { return m_Invoker.IsSynchronous; }
        }

        public object[] AllocateInputs()
        {
            return m_Invoker.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            // The instance must be a BelvenexService, since its implementor decides. The check
            // runs before the wrapped invoker, so the operation body never runs for a refused
            // request.
            if (IsAuthorized(((BelvenexService)instance).ServerImplementor))
                return m_Invoker.Invoke(instance, inputs, out outputs);

            // A refused call produces no out values.
            outputs = new object[0];
            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
            // The return type must derive from Response and have a parameterless constructor;
            // otherwise creating or casting the answer throws instead of returning 401.
            Response response = (Response)Activator.CreateInstance(m_ResponseType);
            response.Result = AUTHFAILURE;
            return response;
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return m_Invoker.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return m_Invoker.InvokeEnd(instance, out outputs, result);
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///		Asks the task service whether the password of the request's Basic credentials is accepted
        /// </summary>
        private static bool IsAuthorized(IAMTS serverImplementor)
        {
            // A missing header, or one with another scheme such as Bearer, is refused without
            // asking the task service.
            string header = WebOperationContext.Current.IncomingRequest.Headers[HttpRequestHeader.Authorization];
            if (header == null || !header.StartsWith(BASIC_SCHEME, StringComparison.OrdinalIgnoreCase))
                return false;

            string credentials;
            try
            {
                // Example: "Basic dXNlcjpwYXNz" yields "user:pass". Text that is not base64 throws
                // FormatException and is refused.
                credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(BASIC_SCHEME.Length).Trim()));
            }
            catch (FormatException)
            {
                return false;
            }

            // The split is at the first colon, so the user name is ignored and the password may
            // contain colons: "a:b:c" gives the password "b:c".
            int separator = credentials.IndexOf(':');
            if (separator < 0)
                return false;

            AuthenticationRequestMessage request = new AuthenticationRequestMessage { Password = credentials.Substring(separator + 1) };
            // Each check makes a fresh AMTSSession. A null answer, or any code other than
            // Accepted, refuses the request.
            AuthenticationResponseMessage response = serverImplementor.Authenticate(request, new AMTSSession());
            return response != null && response.ResultCode == AuthenticationResultCodes_t.Accepted;
        }

        #endregion
    }
}

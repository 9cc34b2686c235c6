using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;

namespace BelveNex.Communications.Server.AMTS
{
    /// <summary>
    /// Holds the host and certificate settings for the TCP and HTTP endpoints. The settings are
    /// write-only, so only derived classes can read them back. The hosts stay null and the ports
    /// stay -1 until something assigns them.
    /// </summary>
    public class AMTSWCFServerHostBase
    {
        /// <summary>
        /// Specifies the certificate find target for a certificate.
        /// </summary>
        [ComVisible(false)]
        protected System.Security.Cryptography.X509Certificates.StoreLocation m_CertStoreLocation;

        /// <summary>
        /// Gets or sets the name of the certificate store from 
        /// which a certificate is loaded.
        /// </summary>
        [ComVisible(false)]
        protected System.Security.Cryptography.X509Certificates.StoreName m_CertStoreName;

        /// <summary>
        /// Gets or sets the type of search to perform when finding the
        /// certificate.
        /// </summary>
        [ComVisible(false)]
        protected System.Security.Cryptography.X509Certificates.X509FindType m_CertSearchType;

        /// <summary>
        /// Gets or sets the value to search for when locating the certificate.
        /// </summary>
        protected string m_CertSearchValue;

        protected ServiceHost m_TCPServiceHost = null;
        protected ServiceHost m_HTTPServiceHost = null;
        protected int m_TCPServicePort = -1;
        protected int m_HTTPServicePort = -1;
        protected bool m_UseSecurity = false;

        /// <summary>
        /// Accesses the TCP service host instance.
        /// </summary>
        public ServiceHost TCPServiceHost
        {
            get
            {
                return m_TCPServiceHost;
            }
        }

        /// <summary>
        /// Accesses the HTTP service host instance.
        /// </summary>
        public ServiceHost HTTPServiceHost
        {
            get
            {
                return m_HTTPServiceHost;
            }
        }

        /// <summary>
        /// Sets the TCP service port.
        /// </summary>
        public int TCPServicePort
        {
            set
            {
                m_TCPServicePort = value;
            }
        }

        /// <summary>
        /// Sets the HTTP service port.
        /// </summary>
        public int HTTPServicePort
        {
            set
            {
                m_HTTPServicePort = value;
            }
        }

        /// <summary>
        /// Sets the security status of the services.  True if transport
        /// level security should be used.
        /// </summary>
        public bool UseSecurity
        {
            set
            {
                m_UseSecurity = value;
            }
        }

        /// <summary>
        /// Sets the location of the certificate store
        /// </summary>
        [ComVisible(false)]
        public System.Security.Cryptography.X509Certificates.StoreLocation CertStoreLocation
        {
            set
            {
                m_CertStoreLocation = value;
            }
        }

        /// <summary>
        /// Sets the name of the certificate store from 
        /// which a certificate is loaded.
        /// </summary>
        [ComVisible(false)]
        public System.Security.Cryptography.X509Certificates.StoreName CertStoreName
        {
            set
            {
                m_CertStoreName = value;
            }
        }

        /// <summary>
        /// Sets the type of search to perform when finding the
        /// certificate.
        /// </summary>
        [ComVisible(false)]
        public System.Security.Cryptography.X509Certificates.X509FindType CertSearchType
        {
            set
            {
                m_CertSearchType = value;
            }
        }

        /// <summary>
        /// Sets the value to search for when locating the certificate.
        /// </summary>
        public string CertSearchValue
        {
            set
            {
                m_CertSearchValue = value;
            }
        }

    }

    /// <summary>
    /// Summary description for AMTSWCFServiceBase.
    /// </summary>
    public class AMTSWCFServiceBase
    {
        /// <summary>
        /// Opens and closes whichever of the two assigned hosts are set. A host left null is
        /// skipped by both Open and Close.
        /// </summary>
        protected ServiceHost m_TCPServiceHost = null;
        protected ServiceHost m_HTTPServiceHost = null;

        /// <summary>
        /// Default constructor
        /// </summary>
        public AMTSWCFServiceBase()
        {

        }

        /// <summary>
        /// Set the TCP host for this service
        /// </summary>
        public ServiceHost TCPServiceHost
        {
            set
            {
                m_TCPServiceHost = value;
            }
        }

        /// <summary>
        /// Set Http host for this service
        /// </summary>
        public ServiceHost HTTPServiceHost
        {
            set
            {
                m_HTTPServiceHost = value;
            }
        }

        /// <summary>
        /// Perform necessary processing to open this service
        /// </summary>
        public void Open()
        {
            // The TCP host opens first, so if its Open throws, the HTTP host is never opened.
            if (m_TCPServiceHost != null)
                m_TCPServiceHost.Open();
            
            if (m_HTTPServiceHost != null)
                m_HTTPServiceHost.Open();
        }

        /// <summary>
        /// Perform necessary processing to close this service
        /// </summary>
        public void Close()
        {
            // Closing follows the same order, so an exception from the TCP host leaves the HTTP
            // host open.
            if (m_TCPServiceHost != null)
                m_TCPServiceHost.Close();

            if (m_HTTPServiceHost != null)
                m_HTTPServiceHost.Close();
        }

        /// <summary>
        /// Close this communication channel
        /// </summary>
        /// <param name="parameters">The parameters required for closing the channel</param>
        protected void CloseChannel(object parameters)
        {
            // The argument must be an object array whose first element is the channel or null. Any
            // other shape throws here, before the wait.
            object[] args = (object[])parameters;

            IContextChannel contextChannel = (IContextChannel)args[0];
            // Blocks the calling thread for one second before the close, even when the channel is
            // null.
            System.Threading.Thread.Sleep(1000);
            
            if (contextChannel != null)
                contextChannel.Close();
        }
    }
}

// Stand-ins for the directory service's client side: LANDETRO.Common.WCF.Base, LANDETRO.Directory.API
// and LANDETRO.Directory.Base. The service is a server that can't be had here, so WCFClient hands the
// caller an in-process stand-in of the channel, which answers from the GFIDS_LDAP_URL and
// GFIDS_LDAP_BASE_URL settings and faults with a LANDETRODirectoryException when one is unset.
using System;
using System.Linq;
using System.ServiceModel;
using LANDETRO.Directory.Base;

namespace LANDETRO.Common.WCF.Base
{
    public enum Authentication
    {
        Windows
    }

    public class WindowsClientMessageInspector
    {
    }

    /// <summary>
    /// Client holds the first class of the channel's own assembly that implements it.
    /// </summary>
    public class WCFClient<TChannel, TInspector> : IDisposable where TChannel : class
    {
        public WCFClient(Authentication authentication)
        {
            var type = typeof(TChannel).Assembly.GetTypes().First(t => t.IsClass && typeof(TChannel).IsAssignableFrom(t));
            Client = (TChannel)Activator.CreateInstance(type);
        }

        public TChannel Client { get; private set; }

        public void Dispose()
        {
            Client = null;
        }
    }
}

namespace LANDETRO.Directory.Base
{
    public class LANDETRODirectoryException
    {
        private readonly int _eventLogId;

        public LANDETRODirectoryException(string message, int eventLogId)
        {
            Message = message;
            _eventLogId = eventLogId;
        }

        public string Message { get; private set; }

        public int GetMessageEventLogID()
        {
            return _eventLogId;
        }
    }
}

namespace LANDETRO.Directory.API
{
    public interface IManagement
    {
        string GetLDAPUrl();
        string GetLDAPBaseUrl();
    }
}

namespace LANDETRO.Directory.API.Infrastructure
{
    using LANDETRO.Directory.API;

    internal class Management : IManagement
    {
        /// <summary>
        /// Event log id of the fault for a setting that is not configured.
        /// </summary>
        internal const int SettingMissingEventLogId = 1001;

        public string GetLDAPUrl()
        {
            return Setting("GFIDS_LDAP_URL");
        }

        public string GetLDAPBaseUrl()
        {
            return Setting("GFIDS_LDAP_BASE_URL");
        }

        private static string Setting(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                var message = "The directory service setting " + name + " is not configured";
                throw new FaultException<LANDETRODirectoryException>(new LANDETRODirectoryException(message, SettingMissingEventLogId), message);
            }
            return value;
        }
    }
}

/*
 * Reads directory entries and search results into plain values and builds AdUser and AdGroup
 * objects from them. The string and generic GetProperty helpers turn a missing attribute into an
 * empty string or a default value, and the two converters use them for every scalar field. Each
 * converter first checks the entry's objectClass and logs and returns null on a mismatch. It then
 * keeps only the SMTP proxy addresses and fills the object, with DSType choosing which attributes
 * supply the display name and user name.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;
using LANDETRO.Common.Logging;

namespace LANDETRO.Common.UserManagement.AD
{
    internal static class DirectoryExtensions
    {
        /// <summary>
        /// One logger is shared by every method here, and the converters write to it only when they
        /// reject an entry.
        /// </summary>
        private static ILogger _log = LogManager.GetLogger("UserManagement.AD");

        public static string GetProperty(this SearchResult entry, string propertyName)
        {
            string result = string.Empty;

            // Only the first value of a multi-valued attribute is returned, and an empty name or
            // an attribute with no values yields an empty string.
            if (!string.IsNullOrEmpty(propertyName) && entry.Properties[propertyName].Count > 0)
            {
                result = (entry.Properties[propertyName][0].ToString()) ?? string.Empty;
            }

            return result;
        }

        public static string GetProperty(this DirectoryEntry entry, string propertyName)
        {
            string result = string.Empty;

            if (!string.IsNullOrEmpty(propertyName))
            {
                // A null Value, as for an unset attribute, becomes an empty string rather than
                // null, so the converters can assign the result directly.
                result = (entry.Properties[propertyName].Value ?? string.Empty).ToString();
            }

            return result;
        }

        public static T GetProperty<T>(this DirectoryEntry entry, string propertyName)
        {
            T result = default(T);

            if (!string.IsNullOrEmpty(propertyName))
            {
                // Conversion goes through T's TypeCode, so T must be a type that
                // Convert.ChangeType supports; an unset attribute gives default(T), for example 0
                // for int.
                result = (entry.Properties[propertyName].Value == null) ? default(T) : (T)Convert.ChangeType(entry.Properties[propertyName].Value, Type.GetTypeCode(typeof(T)));
            }

            return result;
        }

        public static string ObjectSid(this DirectoryEntry entry)
        {
            // objectSid holds the binary SID, which is parsed from offset 0 and returned in its
            // S-1-... string form.
            return new SecurityIdentifier(entry.Properties["objectSid"].Value as byte[], 0).ToString();
        }

        public static AdUser ConvertToUser(this DirectoryEntry entry, DSType dsType)
        {
            if (entry.Properties["objectClass"] == null)
            {
                _log.ErrorFormat("ConvertToUser({0}): objbectClass attribute does not exists.", entry.Guid);
                return null;
            }

            List<string> objectClass = new List<string>();
            foreach (string v in entry.Properties["objectClass"])
            {
                objectClass.Add(v);
            }

            // An entry whose objectClass values lack "user" is rejected before any other
            // attribute, objectSid included, is read.
            if (!objectClass.Contains("user"))
            {
                _log.ErrorFormat("ConvertToUser({0}): Object is not a user.", entry.Guid);
                return null;
            }

            List<string> proxyAddresses = new List<string>();
            if (entry.Properties["proxyAddresses"] != null)
            {
                foreach (object v in entry.Properties["proxyAddresses"])
                {
                    string address = v.ToString().ToLower();
                    if (address.StartsWith("smtp:"))
                    {
                        proxyAddresses.Add(address.Substring(5));
                    }
                }
            }

            AdUser e = new AdUser();
            e.ObjectType = ObjectType.User;
            e.ObjectGuid = entry.Guid.ToString();
            e.ObjectSid = entry.ObjectSid();
            e.ObjectClass = objectClass;
            e.CommonName = entry.GetProperty("cn");
            // GFIDS entries take the display name from landetroDisplayName and, below, the user
            // name from cn, while AD entries use displayName and sAMAccountName.
            e.DisplayName = (dsType == DSType.GFIDS) ? entry.GetProperty("landetroDisplayName") : entry.GetProperty("displayName");
            e.Description = entry.GetProperty("description");
            e.EmailAddress = entry.GetProperty("mail");
            e.ProxyAddresses = proxyAddresses;
            e.UserPrincipalName = entry.GetProperty("userPrincipalName");
            e.UserName = (dsType == DSType.GFIDS) ? entry.GetProperty("cn") : entry.GetProperty("sAMAccountName");
            e.Title = entry.GetProperty("title");
            e.FirstName = entry.GetProperty("givenName");
            e.LastName = entry.GetProperty("sn");
            e.Address = entry.GetProperty("postalAddress");
            e.Phone = entry.GetProperty("telephoneNumber");
            e.Fax = entry.GetProperty("facsimileTelephoneNumber");
            e.Company = entry.GetProperty("company");
            e.Department = entry.GetProperty("department");
            e.Office = entry.GetProperty("physicalDeliveryOfficeName");
            e.Mobile = entry.GetProperty("mobile");
            return e;
        }

        public static AdGroup ConvertToGroup(this DirectoryEntry entry, DSType dsType)
        {
            if (entry.Properties["objectClass"] == null)
            {
                _log.ErrorFormat("ConvertToGroup({0}): objbectClass attribute does not exists.", entry.Guid);
                return null;
            }

            List<string> objectClass = new List<string>();
            foreach (string v in entry.Properties["objectClass"])
            {
                objectClass.Add(v);
            }

            // Unlike ConvertToUser, this check runs on the raw property collection rather than on
            // the copied list.
            if (!entry.Properties["objectClass"].Contains("group"))
            {
                _log.ErrorFormat("ConvertToGroup({0}): Object is not a group.", entry.Guid);
                return null;
            }

            List<string> proxyAddresses = new List<string>();
            if (entry.Properties["proxyAddresses"] != null)
            {
                foreach (object v in entry.Properties["proxyAddresses"])
                {
                    string address = v.ToString().ToLower();
                    if (address.StartsWith("smtp:"))
                    {
                        proxyAddresses.Add(address.Substring(5));
                    }
                }
            }

            AdGroup e = new AdGroup();
            e.ObjectType = ObjectType.Group;
            e.ObjectGuid = entry.Guid.ToString();
            e.ObjectSid = entry.ObjectSid();
            e.ObjectClass = objectClass;
            e.CommonName = entry.GetProperty("cn");
            e.DisplayName = entry.GetProperty("displayName");
            e.Description = entry.GetProperty("description");
            e.EmailAddress = entry.GetProperty("mail");
            e.ProxyAddresses = proxyAddresses;
            // groupType is read as a signed int and then reinterpreted as the uint flags enum, so
            // -2147483646 becomes 0x80000002; an unset value gives 0, which means no flags.
            e.GroupType = (GroupType)entry.GetProperty<int>("groupType");
            return e;
        }
    }
}

/*
 * Data shapes for directory objects that AdManagement returns: AdObject holds the fields users and
 * groups share, and AdGroup adds a group type.
 */
using System.Collections.Generic;

namespace LANDETRO.Common.UserManagement.AD
{
    public class AdObject
    {
        public ObjectType ObjectType { get; set; }
        /// <summary>
        /// AdManagement caches this value, binds with it as &lt;GUID=...&gt; and keys member
        /// de-duplication on it.
        /// </summary>
        public string ObjectGuid { get; set; }
        public string ObjectSid { get; set; }
        public List<string> ObjectClass { get; set; }
        public string CommonName { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string EmailAddress { get; set; }
        public List<string> ProxyAddresses { get; set; }
    }

    public class AdGroup : AdObject
    {
        public GroupType GroupType { get; set; }
    }
}

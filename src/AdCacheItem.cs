/*
 * One entry of AdManagement's static lookup cache: the object GUID a query found, when the entry
 * expires, and a flag cleared when rebinding by that GUID fails.
 */
using System;

using LANDETRO.Common.Logging;

namespace LANDETRO.Common.UserManagement.AD
{
    public class AdCacheItem
    {
        public string Guid { get; private set; }

        public bool IsValid { get; set; }

        public DateTime ExpireDate { get; set; }

        public AdCacheItem(string guid, DateTime expireDate)
        {
            Guid = guid;
            IsValid = true;
            ExpireDate = expireDate;
        }
    }
}

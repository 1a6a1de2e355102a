/*
 * Declares the shared vocabulary of the directory layer: search options, the user or group kind,
 * the directory flavour switch, group type bit flags, the kinds of search criteria and a clock
 * abstraction that gives the current time or a time offset by hours.
 */
using System;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Xml.XPath;
using LANDETRO.Common.Logging;
using LANDETRO.Common.UserManagement;
using System.Security.Principal;
using System.Security.Cryptography;
using LANDETRO.Directory.API;
using LANDETRO.Directory.API.Infrastructure;

namespace LANDETRO.Common.UserManagement.AD
{
    [Flags]
    
    enum AdManagementOptions
    {
        None,
        SearchOnGC = 1
    }

    public enum ObjectType
    {
        User,
        Group
    }

    public enum DSType
    {
        AD,
        GFIDS
    }

    [Flags]
    public enum GroupType : uint
    {
        /// <summary>
        /// Values are bit flags meant to be combined, so a groupType of 0x80000002 reads as
        /// SECURITY_ENABLED plus ACCOUNT_GROUP.
        /// </summary>
        BUILTIN_LOCAL_GROUP = 0x00000001,
        ACCOUNT_GROUP = 0x00000002,
        RESOURCE_GROUP = 0x00000004,
        UNIVERSAL_GROUP = 0x00000008,
        APP_BASIC_GROUP = 0x00000010,
        APP_QUERY_GROUP = 0x00000020,
        SECURITY_ENABLED = 0x80000000
    }    

    public enum SearchType
    {
        ObjectGuid,
        ObjectSid,
        CommonName,
        DisplayName,
        Email,
        EmailEx,
        UserName,
        UserPrincipal
    }

    public interface ICalendar
    {
        DateTime Now();
        DateTime NowAddHours(int hours);
    }
}

/*
 * Looks up users and groups in an Active Directory or GFIDS directory and turns each entry into an
 * AdUser or AdGroup. Init must run first: it builds the shared searcher _ds, the search root _de
 * and the bind prefix _basePath, either from a semicolon-separated option string or from the GFIDS
 * management service. Single lookups go through GetAdObject(SearchType, ...), which keeps a static
 * cache from query to object GUID and then rebinds by that GUID, so data is read fresh each time.
 * Membership queries walk memberOf values or group member lists recursively, keeping each object
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Text.RegularExpressions;
using LANDETRO.Common.Logging;
using LANDETRO.Common.WCF.Base;
using LANDETRO.Directory.API;
using LANDETRO.Directory.Base;

namespace LANDETRO.Common.UserManagement.AD
{
    public class AdManagement : IDisposable
    {
        /// <summary>
        /// Clock used only to stamp and check cache expiry in GetAdObject.
        /// </summary>
        private ICalendar _calendar;

        /// <summary>
        /// Uses the system clock through Calendar.
        /// </summary>
        public AdManagement()
        {
            _calendar = new Calendar();
        }

        /// <summary>
        /// Takes any ICalendar; cache expiry in GetAdObject follows whatever time it reports.
        /// </summary>
        public AdManagement(ICalendar calendar)
        {
            _calendar = calendar;
        }

        #region Fields

        protected ILogger _log = LogManager.GetLogger("UserManagement.AD");

        /// <summary>
        /// Flags set by ParseOptions; SearchOnGC is the only flag tested here, and the GFIDS branch
        /// of Init does not set any.
        /// </summary>
        internal AdManagementOptions _options;

        /// <summary>
        /// Credentials and authentication type that GetDirectoryEntry puts on every entry it
        /// builds; empty until ParseOptions reads username and password, and Secure unless
        /// authenticationtype overrides it.
        /// </summary>
        internal string _username;
        internal string _password;
        internal AuthenticationTypes _authenticationType = AuthenticationTypes.Secure;
        internal DSType _dsType;
        internal string _basePath;

        /// <summary>
        /// Search root and searcher built by Init and shared by every query; each query overwrites
        /// _ds.Filter.
        /// </summary>
        internal DirectoryEntry _de;
        internal DirectorySearcher _ds;

        /// <summary>
        /// Attributes loaded by the searchers Init sets up.
        /// </summary>
        private string[] _propertiesToLoad = new string[] 
        { "objectSid"
        , "objectClass"
        , "cn"
        , "landetroDisplayName"
        , "displayName"
        , "description" 
        , "mail"
        , "proxyAddresses"
        , "userPrincipalName"
        , "sAMAccountName"
        , "title", "postalAddress"
        , "telephoneNumber"
        , "facsimileTelephoneNumber"
        , "department"
        , "physicalDeliveryOfficeName"
        };

        #endregion

        #region DirectoryEntryExtensions

        /// <summary>
        /// Asks the current forest for a global catalog server; the Forest and GlobalCatalog
        /// objects are disposed, while the returned DirectoryEntry belongs to the caller.
        /// </summary>
        private DirectoryEntry GetGCNew()
        {
            using (Forest forest = Forest.GetCurrentForest())
            {
                using (GlobalCatalog globalCatalog = forest.FindGlobalCatalog())
                {
                    return globalCatalog.GetDirectoryEntry();
                }
            }
        }

        /// <summary>
        /// Binds to the GC: root and uses its first child as the global catalog entry; if the root
        /// has no children it logs and falls back to GetGCNew.
        /// </summary>
        private DirectoryEntry GetGC()
        {
            using (DirectoryEntry gcRoot = new DirectoryEntry("GC:"))
            {
                var childrenEnum = gcRoot.Children.GetEnumerator();

                if (childrenEnum.MoveNext())
                {
                    return childrenEnum.Current as DirectoryEntry;
                }
            }

            _log.Error("Global Catalog not found...trying with the new method!");

            return GetGCNew();
        }

        /// <summary>
        /// The stored credentials go on every entry built here, so ParseOptions must have read
        /// username and password before it builds _de.
        /// </summary>
        private DirectoryEntry GetDirectoryEntry(string path)
        {
            DirectoryEntry de = new DirectoryEntry(path);
            de.Username = _username;
            de.Password = _password;
            de.AuthenticationType = _authenticationType;

            return de;
        }

        private DirectoryEntry BindUsingGuid(string guid)
        {
            string directoryEntryPath = string.Format("{0}<GUID={1}>", _basePath, guid);

            return GetDirectoryEntry(directoryEntryPath);
        }

        private DirectoryEntry BindUsingSid(string sid)
        {
            string directoryEntryPath = string.Format("{0}<SID={1}>", _basePath, sid);

            return GetDirectoryEntry(directoryEntryPath);
        }

        private DirectoryEntry BindUsingDN(string dn)
        {
            string directoryEntryPath = _basePath + dn;

            return GetDirectoryEntry(directoryEntryPath);
        }

        #endregion

        #region private AD

        /// <summary>
        /// These helpers bind, convert and dispose the entry; null means the bind failed or the
        /// object is neither a user nor a group.
        /// </summary>
        private AdObject GetAdObjectByGuid(string guid)
        {
            using (DirectoryEntry de = BindUsingGuid(guid))
            {
                return GetAdObject(de);
            }
        }

        private AdObject GetAdObjectBySid(string sid)
        {
            using (DirectoryEntry de = BindUsingSid(sid))
            {
                return GetAdObject(de);
            }
        }

        private AdObject GetAdObjectByDN(string dn)
        {
            using (DirectoryEntry de = BindUsingDN(dn))
            {
                return GetAdObject(de);
            }
        }

        private AdObject GetAdObject(DirectoryEntry de)
        {
            try
            {
                // Reading Guid forces the actual bind, so a bad path or a missing object throws
                // here and yields null instead of failing during conversion.
                _ = de.Guid;
            }
            catch (Exception)
            {
                _log.Error("GetAdObject: Invalid path - " + de.Path);
                return null;
            }

            // check if the object is a user or group
            if (de.Properties["objectClass"].Contains("user"))
            {
                // user is tested before group, so an entry whose objectClass holds both values is
                // returned as a user.
                return de.ConvertToUser(_dsType);
            }
            else if (de.Properties["objectClass"].Contains("group"))
            {
                return de.ConvertToGroup(_dsType);
            }

            _log.ErrorFormat("GetAdObject({0}): Object type unknown", de.Guid);

            return null;
        }

        /// <summary>
        /// Runs whatever filter is currently on _ds and converts each hit, skipping those that
        /// convert to null.
        /// </summary>
        private List<AdObject> GetAdObjects(bool getAllProperties)
        {
            var list = new List<AdObject>();
            try
            {
                // Find the first instance
                using (SearchResultCollection searchResults = _ds.FindAll())
                {
                    DirectoryEntry de;
                    AdObject ado;

                    // FindAll fetches results in pages of _ds.PageSize, 500 as set in Init; the
                    // collection is disposed when the loop ends.
                    foreach (SearchResult result in searchResults)
                    {
                        de = result.GetDirectoryEntry();

                        try
                        {
                            ado = null;
                            // A global catalog holds only part of each object's attributes, so
                            // when all properties are wanted on a GC search the hit is rebound by
                            // its NativeGuid through _basePath and read in full.
                            if (getAllProperties && (_options & AdManagementOptions.SearchOnGC) == AdManagementOptions.SearchOnGC)
                            {
                                ado = GetAdObjectByGuid(de.NativeGuid);
                            }
                            else
                            {
                                ado = GetAdObject(de);
                            }
                            if (ado != null)
                            {
                                list.Add(ado);
                            }
                        }
                        finally
                        {
                            // Each result's entry is disposed even when conversion throws.
                            if (de != null)
                            {
                                de.Dispose();
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure ends the whole loop; the objects gathered up to then are still
                // returned, so the error shows only in the log.
                _log.Error("GetAdObjects - " + e.Message);
            }
            return list;
        }

        /// <summary>
        /// Returns the distinguishedName of the object with this GUID, or null when the bind or the
        /// property read fails.
        /// </summary>
        private string GetObjectPath(string objectId)
        {
            using (DirectoryEntry objectDE = BindUsingGuid(objectId))
            {
                try
                {
                    return objectDE.Properties["distinguishedName"][0].ToString();
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        #endregion

        #region private

        /// <summary>
        /// Hides password values before options are logged: server:dc01;password:abc;gc becomes
        /// server:dc01;password:****;gc. Null or empty input comes back unchanged.
        /// </summary>
        private static string MaskSecrets(string adOptions)
        {
            if (string.IsNullOrEmpty(adOptions))
            {
                return adOptions;
            }

            return Regex.Replace(adOptions, @"(password:?)[^;]*", "$1****", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reads name:value pairs separated by semicolons; a name with no value, such as gc, acts
        /// as a flag. Names are matched in lower case, values are kept as written, and unknown
        /// names are logged and skipped.
        /// </summary>
        private void ParseOptions(String adOptions)
        {
            string server = string.Empty;
            string basedn = string.Empty;

            //Match the regular expression pattern against a text string.
            Regex r = new Regex(@"(\w+):?([^;]+)?;?");
            // Group 1 is the option name and group 2 runs up to the next semicolon, so a value may
            // hold commas and equals signs, e.g. basedn:DC=corp,DC=local.
            foreach (Match m in r.Matches(adOptions))
            {
                var option = m.Groups[1].Value.ToLower();
                var value = m.Groups[2].Value;

                switch (option)
                {
                    case "gc":
                        _options |= AdManagementOptions.SearchOnGC;
                        break;
                    case "server":
                        server = value;
                        break;
                    case "basedn":
                        basedn = value;
                        break;
                    case "username":
                        _username = value;
                        break;
                    case "password":
                        _password = value;
                        break;
                    case "referralchasing":
                        {
                            ReferralChasingOption rc;
                            if (Enum.TryParse<ReferralChasingOption>(value, out rc))
                            {
                                // Written straight onto _ds, which is why Init creates the
                                // searcher before calling this method.
                                _ds.ReferralChasing = rc;
                            }
                            else
                            {
                                _log.Warn("Failed to parse ReferralChasingOption enum [{0}]", value);
                            }
                        }
                        break;
                    case "authenticationtype":
                        {
                            AuthenticationTypes at;
                            if (Enum.TryParse<AuthenticationTypes>(value, out at))
                            {
                                _authenticationType = at;
                            }
                            else
                            {
                                _log.Warn("Failed to parse AuthenticationTypes enum [{0}]", value);
                            }
                        }
                        break;
                    default:
                        _log.Warn("Unknown option - {0}:{1}", option, value);
                        break;
                }
            }
            {
                var ldapPath = string.Empty;

                if (!string.IsNullOrWhiteSpace(server))
                {
                    ldapPath = (_options & AdManagementOptions.SearchOnGC) == AdManagementOptions.SearchOnGC ? "GC://" : "LDAP://";
                    ldapPath += server;
                    _basePath += server;
                    _basePath += '/';
                }

                if (!string.IsNullOrWhiteSpace(basedn))
                {
                    if (string.IsNullOrEmpty(ldapPath))
                    {
                        ldapPath = (_options & AdManagementOptions.SearchOnGC) == AdManagementOptions.SearchOnGC ? "GC://" : "LDAP://";
                    }
                    else
                    {
                        ldapPath += '/';
                    }
                    ldapPath += basedn;
                }

                // With neither server nor basedn and no gc flag, _de keeps its earlier value.
                if (!string.IsNullOrEmpty(ldapPath))
                {
                    _de = GetDirectoryEntry(ldapPath);
                }
                else if ((_options & AdManagementOptions.SearchOnGC) == AdManagementOptions.SearchOnGC)
                {
                    // gc alone means the global catalog is found automatically.
                    _de = GetGC();
                }

                _ds.SearchRoot = _de;

                // Credentials are set on the search root again because an entry from GetGC does
                // not carry them.
                _ds.SearchRoot.Username = _username;
                _ds.SearchRoot.Password = _password;
                _ds.SearchRoot.AuthenticationType = _authenticationType;
            }
        }

        #endregion

        #region Public

        /// <summary>
        /// Must be called before any query. Returns false, after logging, when setup fails or the
        /// type is neither AD nor GFIDS.
        /// </summary>
        public virtual bool Init(DSType type, string adOptions)
        {
            // set up the object members based on the service type
            _dsType = type;

            string errMsg;

            if (_dsType == DSType.AD)
            {
                try
                {
                    _log.Info("---------------------------------------------------------");
                    _log.Info("Init: Type:            AD");
                    _log.Info("Init: ADOptions:       " + MaskSecrets(adOptions));

                    // Reset before ParseOptions, which appends the server and a slash to it.
                    _basePath = "LDAP://";

                    _ds = new DirectorySearcher();

                    _ds.PageSize = 500;
                    _ds.SearchScope = SearchScope.Subtree;
                    _ds.PropertiesToLoad.AddRange(_propertiesToLoad);
                    // Referral chasing defaults to None; a referralchasing option parsed next can
                    // override it.
                    _ds.ReferralChasing = ReferralChasingOption.None;

                    ParseOptions(adOptions);

                    _log.Info("Init: Options:         " + _options);
                    _log.Info("Init: BasePath:        " + _basePath);
                    _log.Info("Init: SearchRoot:      " + _ds.SearchRoot.Path);
                    _log.Info("Init: PageSize:        " + _ds.PageSize);
                    _log.Info("Init: ReferralChasing: " + _ds.ReferralChasing);
                }
                catch (Exception e)
                {
                    // The option string is masked here too, so a password never reaches the error
                    // log.
                    errMsg = string.Format("AdManagment: Failed to get AD settings [{0}] - {1}", MaskSecrets(adOptions), e.Message);
                    _log.Error(errMsg);
                    return false;
                }
                return true;
            }
            else if (_dsType == DSType.GFIDS)
            {
                _log.Info("---------------------------------------------------------");
                _log.Info("Init: Type:     GFIDS");

                try
                {
                    // GFIDS settings come from the directory management service over WCF with
                    // Windows authentication; adOptions is not read on this path.
                    using (WCFClient<IManagement, WindowsClientMessageInspector> client = new WCFClient<IManagement, WindowsClientMessageInspector>(Authentication.Windows))
                    {
                        var ldapUrl = client.Client.GetLDAPUrl();
                        _log.Info("Init: LDAPUrl:  " + ldapUrl);

                        // check if we got a valid entry in settings
                        try
                        {
                            // Failures while building the entry or searcher are logged as invalid
                            // settings; failures talking to the service go to the outer catches.
                            _de = GetDirectoryEntry(ldapUrl);
                            _ds = new DirectorySearcher(_de);

                            _ds.PropertiesToLoad.AddRange(_propertiesToLoad);

                            _ds.PageSize = 500;
                            _ds.SearchScope = SearchScope.Subtree;
                        }
                        catch (Exception e)
                        {
                            _log.Error("AdManagment: Invalid GFIDS settings - " + e.Message);
                            return false;
                        }

                        // The bind prefix is a separate service setting from the search root URL.
                        _basePath = client.Client.GetLDAPBaseUrl();
                        _log.Info("Init: BasePath: " + _basePath);
                    }
                }
                catch (System.ServiceModel.FaultException<LANDETRODirectoryException> fe)
                {
                    // Logs the message and event log ID carried in the service fault detail.
                    _log.ErrorFormat("AdManagment: Failed to get GFIDS settings - Msg: {0}, {1}", fe.Detail.Message, fe.Detail.GetMessageEventLogID());
                    return false;
                }
                catch (Exception e)
                {
                    _log.Error("AdManagment: Failed to get GFIDS settings - " + e.Message);
                    return false;
                }
                return true;
            }
            else
            {
                _log.Error("AdManagment: Unknown directory service type - " + _dsType);
            }

            return false;
        }

        /// <summary>
        /// Static, so every AdManagement instance and both directory types share it. It maps a
        /// query to the GUID it found and an expiry time; an expired entry is removed only when the
        /// same key is looked up again.
        /// </summary>
        internal static ConcurrentDictionary<string, AdCacheItem> _cache = new ConcurrentDictionary<string, AdCacheItem>();

        /// <summary>
        /// A cache hit still rebinds by GUID, so the cache saves the search but not the read.
        /// </summary>
        public virtual AdObject GetAdObject(SearchType type, string filter, bool getAllProperties)
        {
            // getAllProperties not impemented for Guid, sid & DN

            _log.InfoFormat("GetAdObject({0}): type: {1}, filter: {0}", filter, type);

            // The key is the numeric search type, a plus sign and the filter as passed in, e.g.
            // 3+jdoe for a type whose value is 3; keys compare case-sensitively, so jdoe and JDoe
            // are cached apart.
            var cacheKey = ((long)type) + "+" + filter;

            bool validCache = false;

            AdCacheItem cached;

            if (_cache.TryGetValue(cacheKey, out cached))
            {
                // An entry stays usable up to and including its expiry time; only an expiry
                // strictly earlier than now evicts it.
                if (cached.ExpireDate < _calendar.Now())
                {
                    _log.Info("Removing Cache for {0} as it has Expired", cacheKey);

                    AdCacheItem cacheItem;

                    _cache.TryRemove(cacheKey, out cacheItem);
                }
                else
                {
                    validCache = true;
                }
            }

            if (validCache)
            {
                // An entry marked invalid is still retried with the same GUID; the flag only
                // changes what is logged.
                if (!cached.IsValid)
                {
                    _log.Info("GetAdObject({0}): Item in cache but not valid most probable has been deleted.", filter);
                }

                var cachedADO = GetAdObjectByGuid(cached.Guid);

                if (cachedADO != null)
                {
                    _log.Info("GetAdObject({0}): Item successfully retrieved from cache.", filter);

                    return cachedADO;
                }

                // we got here as the object could have been deleted
                // for this reason invalidate the cache for this item
                if (type == SearchType.ObjectGuid || type == SearchType.ObjectSid)
                {
                    // For GUID and SID queries the key names the object itself, so a failed rebind
                    // means it is gone: the entry stays, marked invalid, and null is returned
                    // without a search. For name or mail queries the entry is dropped and a fresh
                    // search follows, since the value may now match another object.
                    _log.Info("GetAdObject({0}): The cache item was deleted - marking the item as invalid.", filter);

                    // mark the cache item as invalid but don't remove it yet
                    cached.IsValid = false;

                    return null;
                }

                {
                    AdCacheItem cItem;
                    _cache.TryRemove(cacheKey, out cItem);
                }
            }

            AdObject ado = null;

            // if option is guid
            if (type == SearchType.ObjectGuid)
            {
                // GUID and SID values go into the bind path unchanged and do not use _ds.
                ado = GetAdObjectByGuid(filter);
            }
            // if option is sid
            else if (type == SearchType.ObjectSid)
            {
                ado = GetAdObjectBySid(filter);
            }
            else
            {
                // Only search-based types pass through FilterSpecialCharacters, and the log lines
                // below then show the processed value.
                filter = filter.FilterSpecialCharacters();

                string filterType;

                switch (type)
                {
                    case SearchType.CommonName:
                        {
                            // For jdoe this gives
                            // (&(|(objectClass=user)(objectClass=group))(cn=jdoe)).
                            filterType = "(&(|(objectClass=user)(objectClass=group))(cn=" + filter + "))";
                        }
                        break;
                    case SearchType.DisplayName:
                        {
                            // GFIDS directories keep the display name in landetroDisplayName and
                            // the login in cn.
                            if (_dsType == DSType.GFIDS)
                            {
                                filterType = "(&(|(objectClass=user)(objectClass=group))(landetroDisplayName=" + filter + "))";
                            }
                            else
                            {
                                filterType = "(&(|(objectClass=user)(objectClass=group))(displayName=" + filter + "))";
                            }
                        }
                        break;
                    case SearchType.Email:
                        {
                            filterType = "(&(|(objectClass=user)(objectClass=group))(mail=" + filter + "))";
                        }
                        break;
                    case SearchType.EmailEx:
                        {
                            filterType = "(&(|(objectClass=user)(objectClass=group))(|(mail=" + filter + ")(proxyAddresses=smtp:" + filter + ")))";
                        }
                        break;
                    case SearchType.UserName:
                        {
                            if (_dsType == DSType.GFIDS)
                            {
                                // GFIDS directories keep the login in cn, so UserName searches cn
                                // there and sAMAccountName in AD.
                                filterType = "(&(objectClass=user)(cn=" + filter + "))";
                            }
                            else
                            {
                                filterType = "(&(objectClass=user)(sAMAccountName=" + filter + "))";
                            }
                        }
                        break;
                    case SearchType.UserPrincipal:
                        {
                            filterType = "(&(objectClass=user)(userPrincipalName=" + filter + "))";
                        }
                        break;
                    default:
                        {
                            // An unsupported type throws to the caller and nothing is cached.
                            throw new Exception("Unknown type");
                        }
                }

                // Replaces whatever filter the previous query left on the shared searcher.
                _ds.Filter = filterType;

                // Takes the first match only; if several objects match, which one comes back is up
                // to the directory.
                var result = _ds.FindOne();

                if (result == null)
                {
                    _log.Warn("GetAdObject({0}): Item NOT found.", filter);
                }
                else
                {
                    using (var de = result.GetDirectoryEntry())
                    {
                        // Same global catalog rebind as in the private GetAdObjects.
                        if (getAllProperties && (_options & AdManagementOptions.SearchOnGC) == AdManagementOptions.SearchOnGC)
                        {
                            ado = GetAdObjectByGuid(de.NativeGuid);
                        }
                        else
                        {
                            ado = GetAdObject(de);
                        }
                    }
                }
            }

            if (ado != null)
            {
                _log.Info("GetAdObject({0}): Item found.", filter);

                // Only successful lookups are cached, for 24 hours from the calendar's now; TryAdd
                // keeps any entry another call added first for the same key.
                _cache.TryAdd(cacheKey, new AdCacheItem(ado.ObjectGuid, _calendar.NowAddHours(24)));
            }

            return ado;
        }

        /// <summary>
        /// Runs a raw LDAP filter given by the caller, with no escaping; null or empty returns an
        /// empty list without searching.
        /// </summary>
        public virtual List<AdObject> GetAdObjects(string filter, bool getAllProperties)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return new List<AdObject>();
            }

            _ds.Filter = filter;

            var items = GetAdObjects(getAllProperties);

            _log.InfoFormat("GetAdObjects({0}): {1} objects found.", filter, items.Count);

            return items;
        }

        /// <summary>
        /// Collects the groups an object belongs to through memberOf; with firstLevel false it also
        /// follows each group's own memberOf.
        /// </summary>
        public virtual List<AdGroup> GetObjectMemberOf(string objectId, bool firstLevel, bool getAllProperties)
        {
            _log.InfoFormat("GetObjectMemberOf({0}): firstLevel:{1}, getAllProperties:{2}.", objectId, firstLevel, getAllProperties);

            Dictionary<string, AdGroup> groups = new Dictionary<string, AdGroup>();

            using (DirectoryEntry objectDE = BindUsingGuid(objectId))
            {
                GetObjectMemberOf(objectDE, ref groups, firstLevel);
            }

            var list = groups.Values.ToList<AdGroup>();

            _log.InfoFormat("GetObjectMemberOf({0}): {1} memberOf.", objectId, list.Count);

            return list;
        }

        /// <summary>
        /// The dictionary is keyed by group DN, so each group is bound and walked at most once,
        /// which also stops cycles among nested groups. An exception ends only the loop at the
        /// level where it happens; outer levels carry on.
        /// </summary>
        private void GetObjectMemberOf(DirectoryEntry objectDE, ref Dictionary<string, AdGroup> groups, bool firstLevel)
        {
            try
            {
                // memberOf lists the DNs of the groups this object belongs to directly.
                foreach (string groupdn in objectDE.Properties["memberOf"])
                {
                    if (!groups.ContainsKey(groupdn))
                    {
                        using (var de = BindUsingDN(groupdn))
                        {
                            groups.Add(groupdn, GetAdObject(de) as AdGroup);

                            if (!firstLevel)
                            {
                                GetObjectMemberOf(de, ref groups, firstLevel);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("GetObjectMemberOf - " + e.Message);
            }
        }

        public virtual List<AdObject> GetGroupMembers(string groupId, bool firstLevel, bool getAllProperties)
        {
            _log.InfoFormat("GetGroupMembers({0}): firstLevel:{1}, getAllProperties:{2}.", groupId, firstLevel, getAllProperties);

            var members = new List<AdObject>();

            Dictionary<string, AdGroup> groups = new Dictionary<string, AdGroup>();
            Dictionary<string, AdUser> users = new Dictionary<string, AdUser>();

            using (DirectoryEntry groupDE = BindUsingGuid(groupId))
            {
                GetGroupMembers(groupDE, ref groups, ref users, firstLevel);
            }

            // Groups come first in the result, then users.
            members.AddRange(groups.Values);
            members.AddRange(users.Values);

            _log.InfoFormat("GetGroupMembers({0}): {1} members.", groupId, members.Count);

            return members;
        }

        private void GetGroupMembers(DirectoryEntry groupDE, ref Dictionary<string, AdGroup> groups, ref Dictionary<string, AdUser> users, bool firstLevel)
        {
            try
            {
                // The ADSI Members method on the group yields native member objects, each wrapped
                // in a new DirectoryEntry below.
                object dnMembers = groupDE.Invoke("Members", new object[] { });

                foreach (object member in (IEnumerable)dnMembers)
                {
                    using (var de = new DirectoryEntry(member))
                    {
                        var ado = GetAdObject(de);

                        if (ado == null)
                        {
                            continue;
                        }

                        // Both dictionaries are keyed on ObjectGuid, so each member is kept once
                        // and a group reached again through nesting is not walked twice.
                        if (groups.ContainsKey(ado.ObjectGuid) || users.ContainsKey(ado.ObjectGuid))
                        {
                            continue;
                        }

                        // A non-group is kept only if it converts to AdUser; anything else is
                        // dropped.
                        if (ado.ObjectType == ObjectType.Group)
                        {
                            var group = ado as AdGroup;

                            if (group != null)
                            {
                                groups.Add(ado.ObjectGuid, group);

                                if (!firstLevel)
                                {
                                    GetGroupMembers(de, ref groups, ref users, firstLevel);
                                }
                            }
                        }
                        else
                        {
                            var user = ado as AdUser;

                            if (user != null)
                            {
                                users.Add(ado.ObjectGuid, user);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error("GetGroupMembers - " + e.Message);
            }
        }

        /// <summary>
        /// Same walk as GetGroupMembers; the groups found serve only for recursion and
        /// de-duplication, and just the users are returned, nested ones included when firstLevel is
        /// false.
        /// </summary>
        public virtual List<AdUser> GetGroupUsers(string groupId, bool firstLevel, bool getAllProperties)
        {
            _log.InfoFormat("GetGroupUsers({0}): firstLevel:{1}, getAllProperties:{2}.", groupId, firstLevel, getAllProperties);

            using (DirectoryEntry groupDE = BindUsingGuid(groupId))
            {
                Dictionary<string, AdGroup> groups = new Dictionary<string, AdGroup>();
                Dictionary<string, AdUser> users = new Dictionary<string, AdUser>();

                GetGroupMembers(groupDE, ref groups, ref users, firstLevel);

                var list = users.Values.ToList<AdUser>();

                _log.InfoFormat("GetGroupUsers({0}): {1} users.", groupId, list.Count);

                return list;
            }
        }

        /// <summary>
        /// Check if an object is a member of another object
        /// </summary>
        /// <param name="objectId">object</param>
        /// <param name="groupId">group</param>
        /// <param name="firstLevel">true - check only the first level, false - check all levels</param>
        /// <returns></returns>
        public virtual bool IsMemberof(string objectId, string groupId, bool firstLevel)
        {
            using (DirectoryEntry objectDE = BindUsingGuid(objectId))
            {
                _log.InfoFormat("IsMemberof({0}): ...", objectId);
                try
                {
                    // Reading Guid forces the bind, so a missing object gives false here.
                    _ = objectDE.Guid;
                }
                catch (Exception)
                {
                    _log.ErrorFormat("IsMemberof({0}): Failed to get object.", objectId);
                    return false;
                }

                // The group is turned into its DN because memberOf values are DNs.
                var dn = GetObjectPath(groupId);

                if (string.IsNullOrEmpty(dn))
                {
                    return false;
                }

                // The DN goes through FilterSpecialCharactersDN before it is placed inside the
                // filter.
                dn = dn.FilterSpecialCharactersDN();

                DirectorySearcher ds = new DirectorySearcher(objectDE);
                // Base scope rooted at the object itself: the search returns the object when the
                // filter matches it and nothing otherwise, so a non-null result means membership.
                ds.SearchScope = SearchScope.Base;

                if (firstLevel)
                {
                    ds.Filter = string.Format("(memberOf={0})", dn);
                }
                else
                {
                    // This matching rule makes Active Directory follow memberOf through nested
                    // groups, so indirect membership also matches.
                    ds.Filter = string.Format("(memberOf:1.2.840.113556.1.4.1941:={0})", dn);
                }

                var result = ds.FindOne() != null;

                _log.InfoFormat("IsMemberof({0}): {1}.", objectId, result);

                return result;
            }
        }

        #endregion

        #region public IDisposable Members

        /// <summary>
        /// Fields are nulled after disposal, so a second call does nothing; the static cache is
        /// left as it is, and queries need a new Init afterwards.
        /// </summary>
        public void Dispose()
        {
            if (_ds != null)
            {
                _ds.Dispose();
                _ds = null;
            }
            if (_de != null)
            {
                _de.Dispose();
                _de = null;
            }
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}

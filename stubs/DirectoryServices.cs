// Stand-in for System.DirectoryServices and System.DirectoryServices.ActiveDirectory (ADSI, a Windows
// COM API) with the members this library calls, over Mono's Novell.Directory.Ldap. Paths are
// "LDAP://host[:port]/dn" (389) and "GC://host[:port]/dn" (3268); a path with no host goes to
// LDAP_SERVER and an empty dn means the server's defaultNamingContext. Binds are simple binds with the
// entry's Username and Password, else LDAP_USERNAME and LDAP_PASSWORD.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using Novell.Directory.Ldap;

namespace System.DirectoryServices
{
    [Flags]
    public enum AuthenticationTypes
    {
        None = 0,
        Secure = 1,
        Encryption = 2,
        SecureSocketsLayer = 2,
        ReadonlyServer = 4,
        Anonymous = 16,
        FastBind = 32,
        Signing = 64,
        Sealing = 128,
        Delegation = 256,
        ServerBind = 512
    }

    public enum ReferralChasingOption
    {
        None = 0,
        Subordinate = 32,
        External = 64,
        All = 96
    }

    public enum SearchScope
    {
        Base = 0,
        OneLevel = 1,
        Subtree = 2
    }

    public class DirectoryEntry : IDisposable
    {
        private PropertyCollection _properties;

        public DirectoryEntry(string path)
        {
            Path = path;
        }

        /// <summary>
        /// Takes an entry that Invoke("Members") gave.
        /// </summary>
        public DirectoryEntry(object adsObject)
        {
            // The real constructor wraps a native ADSI object; this stub casts the argument to
            // DirectoryEntry and copies its path, credentials and authentication type, so any
            // other object throws InvalidCastException.
            var entry = (DirectoryEntry)adsObject;
            Path = entry.Path;
            Username = entry.Username;
            Password = entry.Password;
            AuthenticationType = entry.AuthenticationType;
        }

        public string Path { get; private set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public AuthenticationTypes AuthenticationType { get; set; }

        /// <summary>
        /// All the entry's attributes, read once by a base search.
        /// </summary>
        public PropertyCollection Properties
        {
            get
            {
                if (_properties == null)
                {
                    _properties = Ldap.Search(this, LdapConnection.SCOPE_BASE, "(objectClass=*)", null).Single().Properties;
                }
                return _properties;
            }
        }

        public Guid Guid
        {
            get { return new Guid((byte[])Properties["objectGUID"].Value); }
        }

        public string NativeGuid
        {
            get { return string.Concat(Guid.ToByteArray().Select(b => b.ToString("x2"))); }
        }

        /// <summary>
        /// Only "GC:" has children here: one global catalog root, "GC://" + LDAP_SERVER.
        /// </summary>
        public IEnumerable Children
        {
            get
            {
                // The real property enumerates the entry's child objects; this stub throws
                // NotSupportedException for every path but "GC:".
                if (Path != "GC:")
                {
                    throw new NotSupportedException("Children of " + Path);
                }
                var server = Environment.GetEnvironmentVariable("LDAP_SERVER");
                return string.IsNullOrEmpty(server) ? new DirectoryEntry[0] : new[] { new DirectoryEntry("GC://" + server) };
            }
        }

        /// <summary>
        /// Only "Members": one entry per DN of the group's member attribute, bound like the group.
        /// </summary>
        public object Invoke(string methodName, params object[] args)
        {
            if (methodName != "Members")
            {
                // The real Invoke calls the named ADSI method on the native object with args; here
                // args is ignored and every other name throws NotSupportedException.
                throw new NotSupportedException(methodName);
            }
            return Properties["member"].Cast<string>().Select(Sibling).ToList();
        }

        /// <summary>
        /// The entry of a DN on this entry's server, with its scheme and credentials.
        /// </summary>
        internal DirectoryEntry Sibling(string dn)
        {
            var path = new LdapPath(Path);
            return new DirectoryEntry(path.Scheme + "://" + (path.Server == null ? "" : path.Server + "/") + dn)
            {
                Username = Username,
                Password = Password,
                AuthenticationType = AuthenticationType
            };
        }

        /// <summary>
        /// Does nothing, while the real class releases its native ADSI object; the stub's LDAP
        /// connections stay open in Ldap.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly Dictionary<string, PropertyValueCollection> _values = new Dictionary<string, PropertyValueCollection>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// objectGUID and objectSid values are byte[], all others strings.
        /// </summary>
        internal PropertyCollection(LdapEntry entry)
        {
            foreach (LdapAttribute attribute in entry.getAttributeSet())
            {
                var name = attribute.Name;
                var binary = name.Equals("objectGUID", StringComparison.OrdinalIgnoreCase) || name.Equals("objectSid", StringComparison.OrdinalIgnoreCase);
                _values[name] = new PropertyValueCollection(binary ? attribute.ByteValueArray.Select(v => (object)(byte[])(Array)v) : attribute.StringValueArray);
            }
        }

        /// <summary>
        /// Never null: an attribute the entry lacks has no values.
        /// </summary>
        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                PropertyValueCollection values;
                return _values.TryGetValue(propertyName, out values) ? values : new PropertyValueCollection(new object[0]);
            }
        }
    }

    public class PropertyValueCollection : IEnumerable
    {
        private readonly List<object> _values;

        internal PropertyValueCollection(IEnumerable<object> values)
        {
            _values = values.ToList();
        }

        public int Count
        {
            get { return _values.Count; }
        }

        public object this[int index]
        {
            get { return _values[index]; }
        }

        /// <summary>
        /// Null, the one value, or all values as object[].
        /// </summary>
        public object Value
        {
            get { return _values.Count == 0 ? null : _values.Count == 1 ? _values[0] : _values.ToArray(); }
        }

        public bool Contains(object value)
        {
            return _values.Contains(value);
        }

        public IEnumerator GetEnumerator()
        {
            return _values.GetEnumerator();
        }
    }

    public class DirectorySearcher : IDisposable
    {
        private DirectoryEntry _searchRoot;

        public DirectorySearcher()
        {
            Filter = "(objectClass=*)";
            SearchScope = SearchScope.Subtree;
            PropertiesToLoad = new StringCollection();
        }

        public DirectorySearcher(DirectoryEntry searchRoot) : this()
        {
            _searchRoot = searchRoot;
        }

        /// <summary>
        /// With none set, the domain root of LDAP_SERVER.
        /// </summary>
        public DirectoryEntry SearchRoot
        {
            get { return _searchRoot ?? (_searchRoot = new DirectoryEntry("LDAP://")); }
            set { _searchRoot = value; }
        }

        public string Filter { get; set; }

        public SearchScope SearchScope { get; set; }

        public StringCollection PropertiesToLoad { get; private set; }

        public int PageSize { get; set; }

        /// <summary>
        /// PageSize and ReferralChasing are stored but FindAll never reads them, so results are not
        /// paged and referrals are not chased; the real searcher uses both, and its ReferralChasing
        /// defaults to External, not None as here.
        /// </summary>
        public ReferralChasingOption ReferralChasing { get; set; }

        public SearchResultCollection FindAll()
        {
            var attributes = PropertiesToLoad.Count == 0 ? null : PropertiesToLoad.Cast<string>().ToArray();
            var results = new SearchResultCollection();
            results.AddRange(Ldap.Search(SearchRoot, (int)SearchScope, Filter, attributes));
            return results;
        }

        public SearchResult FindOne()
        {
            return FindAll().FirstOrDefault();
        }

        public void Dispose()
        {
        }
    }

    public class SearchResultCollection : List<SearchResult>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class SearchResult
    {
        private readonly DirectoryEntry _root;
        private readonly string _dn;

        internal SearchResult(DirectoryEntry root, LdapEntry entry)
        {
            _root = root;
            _dn = entry.DN;
            Properties = new PropertyCollection(entry);
        }

        public PropertyCollection Properties { get; private set; }

        public DirectoryEntry GetDirectoryEntry()
        {
            return _root.Sibling(_dn);
        }
    }

    /// <summary>
    /// A path split into scheme, server (null when the path names none) and dn.
    /// </summary>
    internal class LdapPath
    {
        public LdapPath(string path)
        {
            var schemeEnd = path.IndexOf("://", StringComparison.Ordinal);
            if (schemeEnd < 0)
            {
                throw new ArgumentException("Unknown path " + path);
            }
            Scheme = path.Substring(0, schemeEnd).ToUpperInvariant();
            var rest = path.Substring(schemeEnd + 3);
            var slash = rest.IndexOf('/');
            var first = slash < 0 ? rest : rest.Substring(0, slash);
            if (first.Length == 0 || first.Contains("=") || first.StartsWith("<"))
            {
                Dn = slash == 0 ? rest.Substring(1) : rest;
            }
            else
            {
                Server = first;
                Dn = slash < 0 ? "" : rest.Substring(slash + 1);
            }
        }

        public string Scheme { get; private set; }

        public string Server { get; private set; }

        public string Dn { get; private set; }
    }

    internal static class Ldap
    {
        /// <summary>
        /// Connections stay open for reuse, one per server and identity: Novell's Disconnect aborts
        /// its reader thread, which crashes Mono now and then.
        /// </summary>
        private static readonly Dictionary<string, LdapConnection> _connections = new Dictionary<string, LdapConnection>();

        /// <summary>
        /// Searches on the entry's server with its credentials; search references are skipped.
        /// </summary>
        public static List<SearchResult> Search(DirectoryEntry root, int scope, string filter, string[] attributes)
        {
            var path = new LdapPath(root.Path);
            var server = path.Server ?? Environment.GetEnvironmentVariable("LDAP_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                throw new InvalidOperationException("No server in " + root.Path + " and LDAP_SERVER is not set");
            }
            var port = path.Scheme == "GC" ? 3268 : 389;
            var colon = server.LastIndexOf(':');
            if (colon >= 0)
            {
                port = int.Parse(server.Substring(colon + 1));
                server = server.Substring(0, colon);
            }
            var own = !string.IsNullOrEmpty(root.Username);
            var username = own ? root.Username : Environment.GetEnvironmentVariable("LDAP_USERNAME");
            var password = own ? root.Password : Environment.GetEnvironmentVariable("LDAP_PASSWORD");
            lock (_connections)
            {
                var key = server + ":" + port + "\n" + username + "\n" + password;
                LdapConnection connection;
                if (!_connections.TryGetValue(key, out connection) || !connection.Connected)
                {
                    connection = new LdapConnection();
                    connection.Connect(server, port);
                    // Always a simple bind with name and password: AuthenticationType is never
                    // read, whereas the real DirectoryEntry uses it to choose, for example, a
                    // Secure or SecureSocketsLayer bind.
                    connection.Bind(username, password);
                    _connections[key] = connection;
                }
                var dn = path.Dn;
                if (dn.Length == 0)
                {
                    var rootDse = connection.Search("", LdapConnection.SCOPE_BASE, "(objectClass=*)", new[] { "defaultNamingContext" }, false);
                    dn = rootDse.next().getAttribute("defaultNamingContext").StringValue;
                }
                var list = new List<SearchResult>();
                var results = connection.Search(dn, scope, filter, attributes, false);
                while (results.hasMore())
                {
                    try
                    {
                        list.Add(new SearchResult(root, results.next()));
                    }
                    catch (LdapReferralException)
                    {
                    }
                }
                return list;
            }
        }
    }
}

namespace System.DirectoryServices.ActiveDirectory
{
    /// <summary>
    /// The forest of LDAP_SERVER.
    /// </summary>
    public class Forest : IDisposable
    {
        private readonly string _server;

        private Forest(string server)
        {
            _server = server;
        }

        public static Forest GetCurrentForest()
        {
            var server = Environment.GetEnvironmentVariable("LDAP_SERVER");
            if (string.IsNullOrEmpty(server))
            {
                throw new InvalidOperationException("LDAP_SERVER is not set");
            }
            return new Forest(server);
        }

        public GlobalCatalog FindGlobalCatalog()
        {
            // Returns LDAP_SERVER without any lookup, whereas the real method locates a global
            // catalog server in the forest and throws when none is found.
            return new GlobalCatalog(_server);
        }

        public void Dispose()
        {
        }
    }

    public class GlobalCatalog : IDisposable
    {
        private readonly string _server;

        internal GlobalCatalog(string server)
        {
            _server = server;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("GC://" + _server);
        }

        public void Dispose()
        {
        }
    }
}

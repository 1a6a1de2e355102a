/*
 * Integration tests of AdManagement against a live directory reached through LDAP_SERVER,
 * LDAP_USERNAME and LDAP_PASSWORD, and for the GFIDS type through the GFIDS_LDAP_URL and
 * GFIDS_LDAP_BASE_URL settings. Each test builds a fresh manager with the Init helper, which fails
 * the test if Init returns false. Tests then check lookups, group membership and the fields _ds,
 * _de, _basePath and _authenticationType, which show how the options were applied. Parallel runs
 * are switched off because the static _cache, the redirected Console.Error and the environment
 * variables are all process-wide.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Linq;
using LANDETRO.Common.UserManagement.AD;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs against the domain of tools/with-dc (tools/directory.ldif): Staff holds Alice and the
    /// nested group Engineers, which holds Bob.
    /// </summary>
    public class AdManagementTests
    {
        private static readonly string Server = Environment.GetEnvironmentVariable("LDAP_SERVER");

        /// <summary>
        /// Starts with a semicolon so it can be appended to other options; the no-server test drops
        /// that first character with Substring(1) to use the credentials alone.
        /// </summary>
        private static readonly string Credentials = ";username:" + Environment.GetEnvironmentVariable("LDAP_USERNAME") + ";password:" + Environment.GetEnvironmentVariable("LDAP_PASSWORD");

        private static readonly string Options = "server:" + Server + ";basedn:DC=example,DC=test" + Credentials;

        /// <summary>
        /// Time is fixed at construction, so Now returns the same value until a test moves Time
        /// forward, which pushes cache entries past their expiry without waiting.
        /// </summary>
        private class TestCalendar : ICalendar
        {
            public DateTime Time = DateTime.Now;

            public DateTime Now()
            {
                return Time;
            }

            public DateTime NowAddHours(int hours)
            {
                return Time.AddHours(hours);
            }
        }

        public AdManagementTests()
        {
            // xUnit runs the constructor before every test; without this, a lookup cached by an
            // earlier test could answer a later one and hide a broken search.
            AdManagement._cache.Clear();
        }

        private static AdManagement Init(DSType type, string options, ICalendar calendar = null)
        {
            var management = calendar == null ? new AdManagement() : new AdManagement(calendar);
            Assert.True(management.Init(type, options));
            return management;
        }

        /// <summary>
        /// Returns everything written to Console.Error while action ran; the old writer is restored
        /// in finally, so a failed assertion inside action still leaves error output going where it
        /// went before.
        /// </summary>
        private static string Logged(Action action)
        {
            var error = Console.Error;
            var log = new StringWriter();
            Console.SetError(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetError(error);
            }
            return log.ToString();
        }

        private static string Guid(AdManagement management, string userName)
        {
            return management.GetAdObject(SearchType.UserName, userName, false).ObjectGuid;
        }

        private static IEnumerable<string> Names(IEnumerable<AdObject> objects)
        {
            // Sorted so comparisons don't depend on the order the directory returns entries in,
            // while a duplicate still makes Assert.Equal fail.
            return objects.Select(o => o.CommonName).OrderBy(n => n);
        }

        [Fact]
        public void LooksUpSeededUserByUserName()
        {
            var user = Assert.IsType<AdUser>(Init(DSType.AD, Options).GetAdObject(SearchType.UserName, "alice", false));

            Assert.Equal(ObjectType.User, user.ObjectType);
            Assert.Contains("user", user.ObjectClass);
            Assert.Equal("Alice Smith", user.CommonName);
            Assert.Equal("Alice Smith", user.DisplayName);
            Assert.Equal("alice", user.UserName);
            Assert.Equal("alice@example.test", user.UserPrincipalName);
            Assert.Equal("alice@example.test", user.EmailAddress);
            Assert.Equal(new[] { "alice@example.test", "a.smith@example.test" }, user.ProxyAddresses);
            Assert.Equal("Alice", user.FirstName);
            Assert.Equal("Smith", user.LastName);
            Assert.Equal("Engineer", user.Title);
            Assert.Equal("Research", user.Department);
            Assert.Equal("Example Ltd", user.Company);
            Assert.Equal("+1 555 0100", user.Phone);
            Assert.Equal("Seeded user", user.Description);
            // The SID must be a domain SID whose last part, the RID, lies in 1000 to 1999, e.g.
            // S-1-5-21-1-2-3-1105.
            Assert.Matches("^S-1-5-21-[0-9-]+-1[0-9]{3}$", user.ObjectSid);
        }

        [Fact]
        public void InitParsesOptionsSkipsWhatDoesNotParseAndMasksThePassword()
        {
            var management = new AdManagement();
            // Valid referralchasing and authenticationtype values come before invalid ones for the
            // same keys, so the asserts below show that a value that fails to parse is logged and
            // skipped without overwriting the earlier one; colour is an unknown key, and
            // Secure,Sealing parses as a comma-separated flags value.
            var log = Logged(() => Assert.True(management.Init(DSType.AD, Options + ";referralchasing:All;authenticationtype:Secure,Sealing;colour:red;referralchasing:Sometimes;authenticationtype:Kerberos")));

            Assert.Equal(ReferralChasingOption.All, management._ds.ReferralChasing);
            Assert.Equal(AuthenticationTypes.Secure | AuthenticationTypes.Sealing, management._authenticationType);
            Assert.Equal("LDAP://" + Server + "/DC=example,DC=test", management._ds.SearchRoot.Path);
            Assert.Equal("LDAP://" + Server + "/", management._basePath);
            Assert.Contains("Unknown option - colour:red", log);
            Assert.Contains("Failed to parse ReferralChasingOption enum [Sometimes]", log);
            Assert.Contains("Failed to parse AuthenticationTypes enum [Kerberos]", log);
            Assert.Contains("password:****", log);
            Assert.DoesNotContain(Environment.GetEnvironmentVariable("LDAP_PASSWORD"), log);
            Assert.Equal("Alice Smith", management.GetAdObject(SearchType.UserName, "alice", false).CommonName);
        }

        [Fact]
        public void InitWithoutServerUsesGlobalCatalogOrDefaultDomainRoot()
        {
            // gc without server: the root is expected to be the global catalog on LDAP_SERVER with
            // no dn, which the stub resolves to the server's defaultNamingContext.
            var gc = Init(DSType.AD, "gc" + Credentials);
            Assert.Equal("GC://" + Server, gc._ds.SearchRoot.Path);
            Assert.Equal("Bob Jones", gc.GetAdObject(SearchType.UserName, "bob", true).CommonName);

            // Neither gc nor server: _de stays null and lookups still work through the searcher's
            // default root.
            var plain = Init(DSType.AD, Credentials.Substring(1));
            Assert.Null(plain._de);
            Assert.Equal("Alice Smith", plain.GetAdObject(SearchType.UserName, "alice", false).CommonName);
        }

        [Fact]
        public void GetAdObjectByGuidAndSid()
        {
            var management = Init(DSType.AD, Options);
            var alice = management.GetAdObject(SearchType.UserName, "alice", false);

            Assert.Equal("Alice Smith", management.GetAdObject(SearchType.ObjectGuid, alice.ObjectGuid, false).CommonName);
            var bySid = management.GetAdObject(SearchType.ObjectSid, alice.ObjectSid, false);
            Assert.Equal(alice.ObjectGuid, bySid.ObjectGuid);
            Assert.Null(management.GetAdObject(SearchType.ObjectGuid, System.Guid.NewGuid().ToString(), false));
        }

        /// <summary>
        /// Ali* finding nothing shows an asterisk in the value is matched literally, not as a
        /// wildcard, and Carol (Ops) being found shows parentheses don't break the filter; EmailEx
        /// finds Alice by an address that is only among her proxy addresses.
        /// </summary>
        [Theory]
        [InlineData(SearchType.CommonName, "Bob Jones", "Bob Jones")]
        [InlineData(SearchType.DisplayName, "Alice Smith", "Alice Smith")]
        [InlineData(SearchType.Email, "bob@example.test", "Bob Jones")]
        [InlineData(SearchType.EmailEx, "a.smith@example.test", "Alice Smith")]
        [InlineData(SearchType.UserPrincipal, "bob@example.test", "Bob Jones")]
        [InlineData(SearchType.CommonName, "Carol (Ops)", "Carol (Ops)")]
        [InlineData(SearchType.CommonName, "Ali*", null)]
        [InlineData(SearchType.UserName, "nobody", null)]
        public void GetAdObjectBySearchTypeMatchesTheValueExactly(SearchType type, string value, string commonName)
        {
            var ado = Init(DSType.AD, Options).GetAdObject(type, value, false);

            Assert.Equal(commonName, ado == null ? null : ado.CommonName);
            Assert.True(ado == null || ado is AdUser);
        }

        [Fact]
        public void GetAdObjectFindsGroups()
        {
            var management = Init(DSType.AD, Options);
            var staff = Assert.IsType<AdGroup>(management.GetAdObject(SearchType.Email, "staff@example.test", false));

            Assert.Equal("Staff", staff.CommonName);
            Assert.Equal(ObjectType.Group, staff.ObjectType);
            // Staff must carry both SECURITY_ENABLED and ACCOUNT_GROUP, and Engineers
            // UNIVERSAL_GROUP alone, so the flags are compared as one combined value.
            Assert.Equal(GroupType.SECURITY_ENABLED | GroupType.ACCOUNT_GROUP, staff.GroupType);
            var engineers = Assert.IsType<AdGroup>(management.GetAdObject(SearchType.CommonName, "Engineers", false));
            Assert.Equal(GroupType.UNIVERSAL_GROUP, engineers.GroupType);
            Assert.Equal("Nested in Staff", engineers.Description);
        }

        [Fact]
        public void GlobalCatalogWithAllPropertiesRereadsOverLdap()
        {
            // gc together with server and basedn gives a GC root that keeps the dn; with true as
            // the last argument, Title and Department must still be filled by both GetAdObject and
            // GetAdObjects.
            var management = Init(DSType.AD, "gc;" + Options);
            Assert.Equal("GC://" + Server + "/DC=example,DC=test", management._ds.SearchRoot.Path);

            var user = (AdUser)management.GetAdObject(SearchType.UserName, "alice", true);
            Assert.Equal("Engineer", user.Title);
            Assert.Equal("Research", user.Department);
            var users = management.GetAdObjects("(sAMAccountName=bob)", true).Cast<AdUser>();
            Assert.Equal("Manager", Assert.Single(users).Title);
        }

        [Fact]
        public void CacheServesByGuidAndDropsExpiredOrUnboundEntries()
        {
            var calendar = new TestCalendar();
            var management = Init(DSType.AD, Options, calendar);
            // Both lookups put a real entry for bob and alice in the cache before the test
            // rewrites them.
            var bobGuid = Guid(management, "bob");
            Guid(management, "alice");

            // Alice's key now points at Bob's GUID for 24 hours, so getting Bob back shows the
            // cache is read first, is keyed as the numeric search type, a plus and the value, and
            // is resolved by GUID.
            AdManagement._cache[(long)SearchType.UserName + "+alice"] = new AdCacheItem(bobGuid, calendar.NowAddHours(24));
            Assert.Equal("Bob Jones", management.GetAdObject(SearchType.UserName, "alice", false).CommonName);

            // At 25 hours the 24-hour entry has expired, and a fresh search returns Alice again.
            calendar.Time = calendar.Time.AddHours(25);
            Assert.Equal("Alice Smith", management.GetAdObject(SearchType.UserName, "alice", false).CommonName);

            var missing = System.Guid.NewGuid().ToString();
            // A cached GUID that no object has makes the lookup fall back to searching by user
            // name, which still finds Bob.
            AdManagement._cache[(long)SearchType.UserName + "+bob"] = new AdCacheItem(missing, calendar.NowAddHours(24));
            Assert.Equal("Bob Jones", management.GetAdObject(SearchType.UserName, "bob", false).CommonName);

            var byGuid = new AdCacheItem(missing, calendar.NowAddHours(24));
            AdManagement._cache[(long)SearchType.ObjectGuid + "+" + bobGuid] = byGuid;
            // An ObjectGuid search has no such fallback: a cached GUID that finds nothing gives
            // null, and the cache item is marked invalid.
            Assert.Null(management.GetAdObject(SearchType.ObjectGuid, bobGuid, false));
            Assert.False(byGuid.IsValid);
        }

        [Fact]
        public void GetAdObjectsReturnsAllMatches()
        {
            var management = Init(DSType.AD, Options);
            var objects = management.GetAdObjects("(|(sAMAccountName=alice)(sAMAccountName=bob)(cn=Staff))", false);

            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Staff" }, Names(objects));
            Assert.Equal(2, objects.OfType<AdUser>().Count());
            Assert.IsType<AdGroup>(objects.Single(o => o.CommonName == "Staff"));
            // An empty filter gives an empty list, not null or an error.
            Assert.Empty(management.GetAdObjects("", false));
        }

        [Fact]
        public void GetObjectMemberOfFollowsNestedGroupsOnce()
        {
            var management = Init(DSType.AD, Options);
            var bob = Guid(management, "bob");

            // With the second argument true only Engineers comes back; with false Staff, which
            // holds Engineers, is added, each group once; an unknown GUID gives an empty list.
            Assert.Equal(new[] { "Engineers" }, Names(management.GetObjectMemberOf(bob, true, false)));
            Assert.Equal(new[] { "Engineers", "Staff" }, Names(management.GetObjectMemberOf(bob, false, false)));
            Assert.Empty(management.GetObjectMemberOf(System.Guid.NewGuid().ToString(), false, false));
        }

        [Fact]
        public void GetGroupMembersAndUsersFollowNestedGroupsOnce()
        {
            var management = Init(DSType.AD, Options);
            var staff = management.GetAdObject(SearchType.CommonName, "Staff", false).ObjectGuid;

            // Staff directly holds Alice and Engineers; with false Bob is added through Engineers,
            // which is still listed once, and GetGroupUsers keeps only the users.
            Assert.Equal(new[] { "Alice Smith", "Engineers" }, Names(management.GetGroupMembers(staff, true, false)));
            Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Engineers" }, Names(management.GetGroupMembers(staff, false, false)));
            Assert.Equal(new[] { "Alice Smith" }, Names(management.GetGroupUsers(staff, true, false)));
            Assert.Equal(new[] { "Alice Smith", "Bob Jones" }, Names(management.GetGroupUsers(staff, false, false)));
        }

        [Fact]
        public void IsMemberofDirectNestedAndUnknown()
        {
            var management = Init(DSType.AD, Options);
            var staff = management.GetAdObject(SearchType.CommonName, "Staff", false).ObjectGuid;
            var alice = Guid(management, "alice");
            var bob = Guid(management, "bob");

            // Arguments are member, then group: Bob is in Staff only through Engineers, so he
            // counts only when the third argument is false; an unknown group or member gives false
            // rather than throwing.
            Assert.True(management.IsMemberof(alice, staff, true));
            Assert.False(management.IsMemberof(bob, staff, true));
            Assert.True(management.IsMemberof(bob, staff, false));
            Assert.False(management.IsMemberof(alice, System.Guid.NewGuid().ToString(), false));
            Assert.False(management.IsMemberof(System.Guid.NewGuid().ToString(), staff, false));
        }

        [Fact]
        public void FilterSpecialCharactersEscapesEachAsItsCommentSays()
        {
            // Backslash, asterisk, parentheses, NUL and slash each become a backslash and two hex
            // digits, the LDAP filter escape form; the DN variant leaves NUL as it is, and an
            // empty string stays empty.
            Assert.Equal(@"a\5c\2a\28\29\00\2fb", "a\\*()\0/b".FilterSpecialCharacters());
            Assert.Equal("a\\\\2a\\28\\29\0\\2fb", "a\\*()\0/b".FilterSpecialCharactersDN());
            Assert.Equal("", "".FilterSpecialCharacters());
        }

        [Fact]
        public void GfidsInitSearchesUnderTheServiceUrl()
        {
            var management = Init(DSType.GFIDS, null);

            // Under GFIDS the search root and base path come from the directory service's two URL
            // settings, and the root has no username, so the stub binds with LDAP_USERNAME and
            // LDAP_PASSWORD.
            Assert.Equal(Environment.GetEnvironmentVariable("GFIDS_LDAP_URL"), management._ds.SearchRoot.Path);
            Assert.Equal(Environment.GetEnvironmentVariable("GFIDS_LDAP_BASE_URL"), management._basePath);
            Assert.Null(management._ds.SearchRoot.Username);
            Assert.Equal(3, management.GetAdObjects("(|(cn=Alice Smith)(cn=Bob Jones)(cn=Staff))", false).Count);
        }

        [Fact]
        public void GfidsInitFailsOnServiceFaultOrUnknownType()
        {
            var url = Environment.GetEnvironmentVariable("GFIDS_LDAP_URL");
            // Unsetting the URL makes GetLDAPUrl fault; the setting is restored in finally so
            // tests run after this one still find it.
            Environment.SetEnvironmentVariable("GFIDS_LDAP_URL", null);
            try
            {
                var log = Logged(() => Assert.False(new AdManagement().Init(DSType.GFIDS, null)));
                // The logged text carries the fault detail's message and its event log id, 1001.
                Assert.Contains("Failed to get GFIDS settings - Msg: The directory service setting GFIDS_LDAP_URL is not configured, 1001", log);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GFIDS_LDAP_URL", url);
            }
            Assert.False(new AdManagement().Init((DSType)7, Options));
        }

        [Fact]
        public void GfidsLookupsUseTheDirectoryServiceAttributes()
        {
            var management = Init(DSType.GFIDS, null);

            // Under GFIDS the display name searched is Alice Smith (Directory), her UserName comes
            // back as Alice Smith, and a user-name search takes Bob Jones, not bob; GUID and SID
            // lookups still give back the same object.
            var alice = (AdUser)management.GetAdObject(SearchType.DisplayName, "Alice Smith (Directory)", false);
            Assert.Equal("Alice Smith (Directory)", alice.DisplayName);
            Assert.Equal("Alice Smith", alice.UserName);
            Assert.Null(management.GetAdObject(SearchType.DisplayName, "Bob Jones", false));
            Assert.Equal("bob", ((AdUser)management.GetAdObject(SearchType.UserName, "Bob Jones", false)).UserPrincipalName.Split('@')[0]);
            Assert.Null(management.GetAdObject(SearchType.UserName, "bob", false));
            Assert.Equal("Alice Smith", management.GetAdObject(SearchType.ObjectGuid, alice.ObjectGuid, false).CommonName);
            Assert.Equal(alice.ObjectGuid, management.GetAdObject(SearchType.ObjectSid, alice.ObjectSid, false).ObjectGuid);
        }
    }
}

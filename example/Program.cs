/*
 * Looks up one directory object from the command line and prints it. The four arguments are the
 * directory type, an options string for AdManagement.Init, a search type and the value to match.
 * The object from GetAdObject is printed property by property through reflection, and for a user
 * its groups follow. The exit code is 2 for bad arguments, 1 when Init fails or nothing matches,
 * and 0 otherwise.
 */
using System;
using System.Collections.Generic;
using LANDETRO.Common.UserManagement.AD;

namespace Example
{
    /// <summary>
    /// Looks one object up: Example DSTYPE OPTIONS SEARCHTYPE VALUE, e.g.
    /// Example AD "server:127.0.0.1;basedn:DC=example,DC=test;username:...;password:..." UserName alice
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            DSType dsType;
            SearchType searchType;
            // Enum.TryParse is case-sensitive here, so "ad" is rejected, and it accepts numeric
            // strings such as "7" even when no member has that value.
            if (args.Length != 4 || !Enum.TryParse(args[0], out dsType) || !Enum.TryParse(args[2], out searchType))
            {
                Console.WriteLine("Usage: Example AD|GFIDS OPTIONS " + string.Join("|", Enum.GetNames(typeof(SearchType))) + " VALUE");
                return 2;
            }

            using (var management = new AdManagement())
            {
                if (!management.Init(dsType, args[1]))
                {
                    Console.WriteLine("Init failed for " + dsType + "; the log above says why.");
                    return 1;
                }

                var ado = management.GetAdObject(searchType, args[3], true);
                if (ado == null)
                {
                    Console.WriteLine("No object found with " + searchType + " " + args[3] + ".");
                    return 1;
                }

                foreach (var property in ado.GetType().GetProperties())
                {
                    var value = property.GetValue(ado);
                    var list = value as List<string>;
                    // A List<string> value prints comma-joined; a null value prints as nothing.
                    Console.WriteLine("{0,-18} {1}", property.Name + ":", list != null ? string.Join(", ", list) : value);
                }

                if (ado is AdUser)
                {
                    Console.WriteLine("Groups:");
                    foreach (var group in management.GetObjectMemberOf(ado.ObjectGuid, false, false))
                    {
                        Console.WriteLine("  " + (group == null ? "(not a group)" : group.CommonName));
                    }
                }
            }
            return 0;
        }
    }
}

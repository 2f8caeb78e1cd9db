// Stand-in for Active Directory: searches the LDIF file of a DirectoryEntry, with only the members
// that Program.cs calls.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.DirectoryServices
{
    public class DirectorySearcher : IDisposable
    {
        public DirectorySearcher(DirectoryEntry searchRoot)
        {
            SearchRoot = searchRoot;
        }

        public DirectoryEntry SearchRoot { get; set; }

        public string Filter { get; set; }

        /// <summary>
        /// Binds with the search root's credentials, then returns the first entry that matches the
        /// filter, or null. Filters are (&amp;(a=v)(b=w)...) or (a=v), of equality terms, or (a=*)
        /// for presence.
        /// </summary>
        public SearchResult FindOne()
        {
            List<Dictionary<string, string>> entries = Ldif.Read(SearchRoot.File);
            if (!entries.Exists(e => Matches(e, "sAMAccountName", SearchRoot.Username) && e.GetValueOrDefault("userPassword") == SearchRoot.Password))
                throw new Exception("The user name or password is incorrect.");
            MatchCollection terms = Regex.Matches(Filter, @"\(([^()&=]+)=([^()]*)\)");
            foreach (Dictionary<string, string> entry in entries)
            {
                bool all = true;
                foreach (Match term in terms)
                    // An unescaped * asks only that the attribute is present.
                    all = all && (term.Groups[2].Value == "*" ? entry.ContainsKey(term.Groups[1].Value)
                        : Matches(entry, term.Groups[1].Value, Regex.Replace(term.Groups[2].Value, @"\\([0-9a-fA-F]{2})",
                            m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString())));
                if (all)
                    return new SearchResult(SearchRoot, entry["dn"]);
            }
            return null;
        }

        public void Dispose()
        {
        }

        static bool Matches(Dictionary<string, string> entry, string name, string value)
        {
            return string.Equals(entry.GetValueOrDefault(name), value, StringComparison.OrdinalIgnoreCase);
        }
    }

    public class SearchResult
    {
        readonly DirectoryEntry root;
        readonly string dn;

        internal SearchResult(DirectoryEntry root, string dn)
        {
            this.root = root;
            this.dn = dn;
        }

        public DirectoryEntry GetDirectoryEntry()
        {
            return new DirectoryEntry("LDAP://" + root.Server + "/" + dn, root.Username, root.Password, AuthenticationTypes.Secure);
        }
    }
}

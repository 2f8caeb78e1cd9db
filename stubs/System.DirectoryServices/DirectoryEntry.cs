// Stand-in for Active Directory: a directory entry kept in the LDIF file <server>.ldif of the
// working folder, with only the members that Program.cs calls.
using System.Collections.Generic;
using System.IO;

namespace System.DirectoryServices
{
    public enum AuthenticationTypes
    {
        Secure = 1
    }

    public class DirectoryEntry : IDisposable
    {
        internal readonly string Server, Dn, Username, Password;
        internal string File;
        readonly Dictionary<string, string> values;
        readonly Dictionary<string, string> changes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The path is LDAP://server or LDAP://server/DN.
        /// </summary>
        public DirectoryEntry(string path, string username, string password, AuthenticationTypes authenticationType)
        {
            string[] parts = path.Substring("LDAP://".Length).Split('/', 2);
            Server = parts[0];
            Dn = parts.Length > 1 ? parts[1] : null;
            Username = username;
            Password = password;
            File = Path.GetFullPath(Server + ".ldif");
            values = Ldif.Read(File).Find(e => string.Equals(e.GetValueOrDefault("dn"), Dn, StringComparison.OrdinalIgnoreCase))
                ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Properties = new PropertyCollection(this);
        }

        public PropertyCollection Properties { get; }

        public object Invoke(string methodName, params object[] args)
        {
            if (!string.Equals(methodName, "SetPassword", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(methodName + " is not supported.");
            // The password is written at once, without waiting for CommitChanges.
            values["userPassword"] = args[0].ToString();
            Ldif.Write(File, Dn, new Dictionary<string, string> { { "userPassword", values["userPassword"] } });
            return null;
        }

        public void CommitChanges()
        {
            Ldif.Write(File, Dn, changes);
            changes.Clear();
        }

        public void Close()
        {
            File = null;
        }

        public void Dispose()
        {
            Close();
        }

        public class PropertyCollection
        {
            readonly DirectoryEntry entry;

            internal PropertyCollection(DirectoryEntry entry)
            {
                this.entry = entry;
            }

            public PropertyValueCollection this[string propertyName] => new PropertyValueCollection(entry, propertyName);
        }

        public class PropertyValueCollection
        {
            readonly DirectoryEntry entry;
            readonly string name;

            internal PropertyValueCollection(DirectoryEntry entry, string name)
            {
                this.entry = entry;
                this.name = name;
            }

            public object Value
            {
                get { return entry.values.GetValueOrDefault(name); }
                set { entry.values[name] = entry.changes[name] = value.ToString(); }
            }
        }
    }

    /// <summary>
    /// Reads and writes the LDIF file: entries separated by blank lines, each a "dn: ..." line and
    /// then "name: value" lines; "#" lines are comments. Names are matched without regard to case.
    /// </summary>
    static class Ldif
    {
        internal static List<Dictionary<string, string>> Read(string file)
        {
            List<Dictionary<string, string>> entries = new List<Dictionary<string, string>>();
            Dictionary<string, string> entry = null;
            foreach (string line in System.IO.File.ReadAllLines(file))
            {
                string[] pair = Pair(line);
                if (line.Trim() == "")
                    entry = null;
                else if (pair != null)
                {
                    if (entry == null)
                        entries.Add(entry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                    entry[pair[0]] = pair[1];
                }
            }
            return entries;
        }

        /// <summary>
        /// Replaces the changed attributes of entry dn in place and adds the new ones at its end.
        /// </summary>
        internal static void Write(string file, string dn, Dictionary<string, string> changes)
        {
            List<string> lines = new List<string>(System.IO.File.ReadAllLines(file));
            Dictionary<string, string> rest = new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase);
            bool inEntry = false;
            for (int i = 0; i <= lines.Count; i++)
            {
                if (i == lines.Count || lines[i].Trim() == "")
                {
                    if (inEntry)
                    {
                        foreach (KeyValuePair<string, string> change in rest)
                            lines.Insert(i++, change.Key + ": " + change.Value);
                        rest.Clear();
                    }
                    inEntry = false;
                }
                else if (Pair(lines[i]) is string[] pair)
                {
                    if (pair[0].Equals("dn", StringComparison.OrdinalIgnoreCase))
                        inEntry = string.Equals(pair[1], dn, StringComparison.OrdinalIgnoreCase);
                    else if (inEntry && rest.Remove(pair[0], out string value))
                        lines[i] = pair[0] + ": " + value;
                }
            }
            System.IO.File.WriteAllLines(file, lines);
        }

        /// <summary>
        /// The trimmed name and value of a "name: value" line, or null for a comment or other line.
        /// </summary>
        static string[] Pair(string line)
        {
            if (line.StartsWith("#") || !line.Contains(':'))
                return null;
            string[] pair = line.Split(':', 2);
            return new[] { pair[0].Trim(), pair[1].Trim() };
        }
    }
}

/*
 * Creates, changes and looks up users and groups on an Active Directory domain controller over
 * LDAPS. Each operation that reaches the server goes through Run, which opens a new connection on
 * port 636, simple-binds with TLS on, runs one piece of work and then disposes the connection. Any
 * exception from connecting, binding, searching or sending becomes the method's failed value, and
 * its message goes to ErrorAD. Objects are found by sAMAccountName with Find, which throws when
 * nothing matches, so an unknown name fails the whole operation before any change is sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.DirectoryServices.Protocols;

namespace BRARENEX.Authentication
{
    /// <summary>
    /// Talks to an AD domain controller over LDAPS with a simple bind. A failed call returns false
    /// or an empty string and leaves its error text in ErrorAD.
    /// </summary>
    public class ADManager
    {
        public enum objectClass { AUTHUSER, GROUP }

        private const int LdapsPort = 636;
        /// <summary>
        /// The ACCOUNTDISABLE bit of userAccountControl, set by DisableUserAccount and cleared by
        /// EnableUserAccount.
        /// </summary>
        private const int AccountDisabled = 2;

        private readonly string _domainController;
        private readonly string _rootOU;
        private readonly string _adAdmin;
        private readonly string _password;

        /// <summary>
        /// Only failures write this, so after a success it still holds the message of the last
        /// failed call.
        /// </summary>
        public string ErrorAD { get; private set; } = string.Empty;

        public ADManager(string domainController, string rootOU, string adAdmin, string password)
        {
            _domainController = domainController;
            _rootOU = rootOU;
            _adAdmin = adAdmin;
            _password = password;
        }

        /// <summary>Binds to the controller with the admin name and password.</summary>
        public bool Connect()
        {
            return Connect(_domainController, _rootOU, _adAdmin, _password);
        }

        /// <summary>Binds to the controller with the given name and password.</summary>
        public bool Connect(string domainController, string rootOU, string userName, string password)
        {
            // The work does nothing and returns true, so the result reports only whether the bind
            // succeeded.
            return Run(domainController, rootOU, userName, password, connection => true, false);
        }

        /// <summary>
        /// The names of the user's groups, each followed by '|'. An empty ou searches the whole
        /// domain.
        /// </summary>
        public string GetAllUserGroups(string domainController, string ou, string adAdmin, string password, string userName)
        {
            // The bind name is completed from the instance's root OU, not from ou, while the
            // search base comes from ou.
            return Run(domainController, _rootOU, adAdmin, password, connection =>
            {
                string searchBase = string.IsNullOrEmpty(ou) ? DomainDN(_rootOU) : ou;
                // A sign-in name of the form DOMAIN\name or name@domain is looked up by its account name.
                string accountName = userName.Substring(userName.LastIndexOf('\\') + 1).Split('@')[0];
                SearchResultEntry user = Find(connection, objectClass.AUTHUSER, accountName, searchBase, "memberOf");
                StringBuilder groups = new StringBuilder();
                // A user who belongs to no group has no memberOf value, and the result is then the
                // empty string.
                if (user.Attributes.Contains("memberOf"))
                {
                    foreach (string groupDN in user.Attributes["memberOf"].GetValues(typeof(string)))
                    {
                        // For example CN=Admins,OU=Panel,DC=example,DC=test adds Admins| to the
                        // list.
                        groups.Append(FirstRdnValue(groupDN)).Append('|');
                    }
                }
                return groups.ToString();
            }, string.Empty);
        }

        /// <summary>Creates a global security group named groupName under rootOU.</summary>
        public bool CreateSecurityGroup(string groupName, string rootOU)
        {
            // AD makes a group a global security group when no groupType is given.
            return Admin(connection => Send(connection, new AddRequest("CN=" + groupName + "," + rootOU,
                new DirectoryAttribute("objectClass", "group"),
                new DirectoryAttribute("sAMAccountName", groupName))));
        }

        /// <summary>Creates an enabled user account with its password under rootOU.</summary>
        public bool CreateUserAccount(string userName, string rootOU, string userPassword)
        {
            // 512 is the normal-account value with the disable bit clear, so the account can sign
            // in at once; AD accepts unicodePwd only on an encrypted connection, which Run's LDAPS
            // gives.
            return Admin(connection => Send(connection, new AddRequest("CN=" + userName + "," + rootOU,
                new DirectoryAttribute("objectClass", "user"),
                new DirectoryAttribute("sAMAccountName", userName),
                new DirectoryAttribute("unicodePwd", PasswordValue(userPassword)),
                new DirectoryAttribute("userAccountControl", "512"))));
        }

        /// <summary>The DN of the user or group whose sAMAccountName is name, or "".</summary>
        public string GetObjectDN(objectClass cls, string name, string rootOU)
        {
            // Binds with the admin account; a name that is not found makes Find throw, so the
            // result is the empty string and the message goes to ErrorAD.
            return Run(_domainController, _rootOU, _adAdmin, _password,
                connection => Find(connection, cls, name, rootOU).DistinguishedName, string.Empty);
        }

        /// <summary>Deletes the object; an empty DN (a failed look-up) keeps the look-up's error.</summary>
        public bool DeleteObject(string dn)
        {
            return !string.IsNullOrEmpty(dn) && Admin(connection => Send(connection, new DeleteRequest(dn)));
        }

        public bool SetUserPassword(string userName, string rootOU, string newPassword, objectClass cls)
        {
            // The DN is looked up on the same connection just before the modify; an unknown name
            // throws there and no change is sent.
            return Admin(connection => Send(connection, new ModifyRequest(Find(connection, cls, userName, rootOU).DistinguishedName,
                DirectoryAttributeOperation.Replace, "unicodePwd", PasswordValue(newPassword))));
        }

        public bool DisableUserAccount(string userName, string rootOU, objectClass cls)
        {
            // For example 512 | 2 gives 514, a disabled normal account.
            return SetAccountControl(userName, rootOU, cls, control => control | AccountDisabled);
        }

        public bool EnableUserAccount(string userName, string rootOU, objectClass cls)
        {
            // For example 514 & ~2 gives 512 again; the other bits are kept.
            return SetAccountControl(userName, rootOU, cls, control => control & ~AccountDisabled);
        }

        private bool SetAccountControl(string userName, string rootOU, objectClass cls, Func<int, int> change)
        {
            return Admin(connection =>
            {
                SearchResultEntry entry = Find(connection, cls, userName, rootOU, "userAccountControl");
                // The attribute arrives as text and is parsed before the bit change; the new value
                // is written back whole with Replace.
                int control = int.Parse((string)entry.Attributes["userAccountControl"][0]);
                return Send(connection, new ModifyRequest(entry.DistinguishedName,
                    DirectoryAttributeOperation.Replace, "userAccountControl", change(control).ToString()));
            });
        }

        private bool Admin(Func<LdapConnection, bool> work)
        {
            // Admin jobs bind with the instance's admin name and password and fail as false.
            return Run(_domainController, _rootOU, _adAdmin, _password, work, false);
        }

        /// <summary>Binds, runs work, and turns any failure into the failed value and ErrorAD.</summary>
        private T Run<T>(string domainController, string rootOU, string userName, string password, Func<LdapConnection, T> work, T failed)
        {
            try
            {
                // The using block disposes the connection whether work returns or throws.
                using (LdapConnection connection = new LdapConnection(new LdapDirectoryIdentifier(domainController, LdapsPort),
                    new NetworkCredential(BindName(userName, rootOU), password), AuthType.Basic))
                {
                    connection.SessionOptions.ProtocolVersion = 3;
                    // TLS is switched on before Bind, so the Basic simple bind sends the password
                    // only inside the encrypted session.
                    connection.SessionOptions.SecureSocketLayer = true;
                    connection.Bind();
                    return work(connection);
                }
            }
            catch (Exception ex)
            {
                // Catching every exception covers bind errors, server error results and Find's
                // not-found error alike.
                ErrorAD = ex.Message;
                return failed;
            }
        }

        private static bool Send(LdapConnection connection, DirectoryRequest request)
        {
            // SendRequest throws when the server returns an error result, so reaching the next
            // line means the request succeeded.
            connection.SendRequest(request);
            return true;
        }

        private static SearchResultEntry Find(LdapConnection connection, objectClass cls, string name, string searchBase, params string[] attributes)
        {
            string category = cls == objectClass.GROUP ? "(objectClass=group)" : "(objectCategory=person)(objectClass=user)";
            // For example a user named carol gives
            // (&(objectCategory=person)(objectClass=user)(sAMAccountName=carol)).
            string filter = "(&" + category + "(sAMAccountName=" + EscapeFilter(name) + "))";
            SearchResponse response = (SearchResponse)connection.SendRequest(
                new SearchRequest(searchBase, filter, SearchScope.Subtree, attributes.Length > 0 ? attributes : new[] { "1.1" }));
            if (response.Entries.Count == 0)
            {
                throw new InvalidOperationException("'" + name + "' was not found under '" + searchBase + "'.");
            }
            return response.Entries[0];
        }

        /// <summary>A plain name is sent as AD's implicit UPN, name@ the domain that rootOU names.</summary>
        private static string BindName(string userName, string rootOU)
        {
            // Names holding @, a backslash or = are taken as a UPN, a DOMAIN\name or a DN and sent
            // unchanged.
            if (userName.IndexOfAny(new[] { '@', '\\', '=' }) >= 0)
            {
                return userName;
            }
            return userName + "@" + string.Join(".", DomainParts(rootOU).Select(part => part.Substring(3)));
        }

        private static string DomainDN(string rootOU)
        {
            // For example OU=Panel,DC=example,DC=test gives DC=example,DC=test, the domain root.
            return string.Join(",", DomainParts(rootOU));
        }

        private static string[] DomainParts(string dn)
        {
            return dn.Split(',').Select(part => part.Trim())
                .Where(part => part.StartsWith("DC=", StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        private static string FirstRdnValue(string dn)
        {
            // Takes the value of the first RDN up to the first unescaped comma, so CN=Smith\,
            // Ann,OU=Panel keeps Smith\, Ann, and the next line drops the backslash to give Smith,
            // Ann.
            string value = Regex.Match(dn, @"^[^=]+=((?:\\.|[^,])*)").Groups[1].Value;
            return Regex.Replace(value, @"\\(.)", "$1");
        }

        private static string EscapeFilter(string value)
        {
            // Replaces each filter special character with a backslash and its two-digit hex code
            // as RFC 4515 requires, so a*b becomes a\2ab and matches a literal star.
            return Regex.Replace(value, @"[\\*()\0]", match => "\\" + ((int)match.Value[0]).ToString("x2"));
        }

        private static byte[] PasswordValue(string password)
        {
            // AD takes a new password as the text in double quotes encoded in UTF-16LE.
            return Encoding.Unicode.GetBytes("\"" + password + "\"");
        }
    }
}

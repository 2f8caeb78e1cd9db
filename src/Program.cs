/*
 * Resets an Active Directory user's password to a freshly generated random one, clears any lockout
 * and emails the new password to the account's address. Main copies seven arguments into static
 * fields, then ChangePass looks the user up through GetDirectoryEntryByUserName, which also fills
 * Email and DisplayName. ChangePass then sets the password, commits, logs and calls SendEmail. The
 * admin and sender passwords arrive as Base64 ciphertext that Decrypt reverses; a one-argument run
 * instead encrypts one appSettings value with Encrypt so it can be passed later. Data moves
 * between methods only through the static fields, so ChangePass must follow Main's assignments and
 * SendEmail must follow ChangePass setting userPass.
 */
using System;
using System.DirectoryServices;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace ADPassChangeEmail
{
    /// <summary>
    /// Static fields carry the run's shared state, while each instance owns the random generator
    /// that the strong-password helpers use; ChangePass creates an instance only to call
    /// GenerateRandomStrongPassword.
    /// </summary>
    class Program
    {
        /// <summary>
        /// This instance initializer can read the static sets because statics are initialized
        /// before any instance exists; the combined pool has 26 + 26 + 10 + 1 = 63 characters.
        /// </summary>
        private string allChars = alphaCaps + alphaLow + numerics + special;
        RandomNumberGenerator r = RandomNumberGenerator.Create();
        private static String alphaCaps = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private static String alphaLow = "abcdefghijklmnopqrstuvwxyz";
        private static String numerics = "1234567890";
        /// <summary>
        /// With a single character here, the guaranteed special slot of every generated password is
        /// always that same character.
        /// </summary>
        private static String special = "@";
        public static string userName = null;
        public static string adDomain = null;
        public static string adminUser = null;
        public static string adminPassword = null;
        /// <summary>
        /// Starts as the fallback recipient from the last argument and is overwritten whenever the
        /// account has a mail attribute.
        /// </summary>
        public static string Email = null;
        /// <summary>
        /// Set by ChangePass only after the directory commit succeeds, and read by SendEmail to
        /// build the message body.
        /// </summary>
        static public string userPass = null;
        public static string DisplayName = null;
        public static string SenderEmail = null;
        public static string SenderPassword = null;
        /// <summary>
        /// Main method
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            // Arguments in order: user name, DNS domain, admin user, encrypted admin password,
            // sender address, encrypted sender password, fallback recipient address.
            // One argument is the key of an App.config setting whose value is encrypted in place.
            if (args.Length == 1)
                EncryptAppSetting(args[0]);
            else if (args.Length < 7)
                Console.WriteLine("Please enter username");
            else
            {
                userName = args[0];
                adDomain = args[1];
                adminUser = args[2];
                // Both secrets hold ciphertext produced by Encrypt and are decrypted only at the
                // point of use.
                adminPassword = args[3];
                SenderEmail = args[4];
                SenderPassword = args[5];
                Email = args[6];
                ChangePass();
            }
            // Runs on every branch, so the console waits for input before the program exits.
            Console.Read();

        }


        /// <summary>
        /// Chooses four distinct slots and fills them with one uppercase letter, one lowercase
        /// letter, one digit and one special character, drawing the other slots from the full pool.
        /// For length 10, if the draws give slots 7, 2, 9 and 0, then position 0 is '@', 2 is
        /// lowercase, 7 is uppercase and 9 is a digit. The slots always fall within 0 to 9, even
        /// for longer passwords.
        /// </summary>
        public string GenerateRandomStrongPassword(int length)
        {
            string rStr = "";
            if (length < 4)
                throw new Exception("Number of characters should be greater than 4.");
            String key = "0123456789";
            // For length 6 the slot digits shrink to "012345", so every chosen slot is a valid
            // index into the result.
            if (length < key.Length)
                key = key.Substring(0, length);
            // Each call removes the digit it returned from key, so the four slots are distinct; at
            // least four digits remain because lengths under 4 were rejected.
            int n1 = getRandomPosition(ref key);
            int n2 = getRandomPosition(ref key);
            int n3 = getRandomPosition(ref key);
            int n4 = getRandomPosition(ref key);
            for (int loop = 0; loop < length; loop++)
            {
                // Because the slots differ, each guaranteed class is written exactly once and no
                // slot can be claimed twice.
                if (loop == n1)
                    rStr = rStr + getRandomChar(alphaCaps);
                else if (loop == n2)
                    rStr = rStr + getRandomChar(alphaLow);
                else if (loop == n3)
                    rStr = rStr + getRandomChar(numerics);
                else if (loop == n4)
                    rStr = rStr + getRandomChar(special);
                else
                    rStr = rStr + getRandomChar(allChars);
            }
            return rStr;
        }
        private string getRandomChar(string fullString)
        {
            // A value in [0, 1) times the length, floored, gives an index from 0 to length − 1;
            // for example 0.999 × 26 = 25.97 becomes 25.
            return fullString.ToCharArray()[(int)(Math.Floor(NextSecureDouble(r) * fullString.Length))].ToString();
        }
        private int getRandomPosition(ref string posArray)
        {
            int nRetVal;
            // Picks a digit character, and Replace removes its single occurrence so it cannot be
            // drawn again; ref makes the caller's key shrink.
            string key = (posArray.ToCharArray()[(int)(Math.Floor(NextSecureDouble(r) * posArray.Length))]).ToString();
            nRetVal = int.Parse(key);
            posArray = posArray.Replace(key, "");
            return nRetVal;
        }
        /// <summary>
        /// Returns a random number in the range [0, 1) from a cryptographic generator.
        /// </summary>
        private static double NextSecureDouble(RandomNumberGenerator rng)
        {
            byte[] bytes = new byte[4];
            rng.GetBytes(bytes);
            // The four bytes form a uint from 0 to 4294967295, and dividing by 4294967296.0 in
            // double arithmetic keeps the result below 1; the largest value gives about
            // 0.99999999977.
            return BitConverter.ToUInt32(bytes, 0) / (uint.MaxValue + 1.0);
        }
        /// <summary>
        /// Draws each character independently from a pool that lacks 'l' and 'I', with no guarantee
        /// of any character class; the cast truncates just as Floor would for these non-negative
        /// values, and a length of 0 returns an empty string.
        /// </summary>
        private static string CreateRandomPassword(int passwordLength)
        {
            string allowedChars = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNOPQRSTUVWXYZ0123456789!@$?_-";
            char[] chars = new char[passwordLength];
            RandomNumberGenerator rd = RandomNumberGenerator.Create();
            for (int i = 0; i < passwordLength; i++)
            {
                chars[i] = allowedChars[(int)(NextSecureDouble(rd) * allowedChars.Length)];
            }

            return new string(chars);
        }
        /// <summary>
        /// Change password method
        /// </summary>
        public static void ChangePass()
        {
            // ChangePass and SendEmail both append to this log, which StreamWriter creates on
            // first use.
            string path = @"C:\temp\PasswordChangelogfile.txt";
            try
            {
                Program pass = new Program();
                var password = pass.GenerateRandomStrongPassword(10);
                // Besides returning the entry, the lookup sets Email and DisplayName as side
                // effects.
                DirectoryEntry uEntry = GetDirectoryEntryByUserName(userName);
                if (uEntry == null)
                    throw new Exception("User " + userName + " not found.");
                uEntry.Invoke("SetPassword", new object[] { password.Trim() });
                // A LockOutTime of 0 unlocks the account; the change is staged until CommitChanges
                // below.
                uEntry.Properties["LockOutTime"].Value = 0;
                // When the account has no mail value, Email keeps the fallback address from the
                // command line.
                if (uEntry.Properties["mail"].Value != null)
                {
                    Email = uEntry.Properties["mail"].Value.ToString();

                }
                Console.WriteLine(Email);
                uEntry.CommitChanges();
                Console.WriteLine("Password Changed");
                uEntry.Close();
                // Set only after the commit, so a failure earlier jumps to the catch and no email
                // is sent.
                userPass = password.Trim();

                using (StreamWriter outputFile = new StreamWriter(path, true))
                {
                    outputFile.WriteLine("Message : Password changed successfully Date :" + DateTime.Now.ToString());
                    outputFile.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------");
                }


                Console.WriteLine("Password Changed");

                // SendEmail handles its own errors, so a mail failure never reaches this catch and
                // the success entry already written stays in the log.
                SendEmail(Email);
            }
            catch (Exception ex)
            {
                // Failures from the lookup, decryption, SetPassword or commit are recorded by
                // message only and are not rethrown.
                using (StreamWriter outputFile = new StreamWriter(path, true))
                {
                    outputFile.WriteLine("Message :" + ex.Message + "Date :" + DateTime.Now.ToString());
                    outputFile.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------");
                }
            }
        }
        /// <summary>
        /// Message method
        /// </summary>
        /// <param name="Email"></param>
        private static void SendEmail(string Email)
        {
            string path = @"C:\temp\PasswordChangelogfile.txt";
            try
            {
                // Disposing the message and the client releases their resources, and closes the
                // connection, once sending finishes or throws.
                using (MailMessage mm = new MailMessage(SenderEmail, Email))
                {
                    // A missing display name concatenates as an empty string, producing "Dear ,".
                    string body = "<font>Dear " + DisplayName + ",<br><br></font>";
                    // Passwords from GenerateRandomStrongPassword contain only letters, digits and
                    // '@', so inserting them unencoded does not disturb the HTML.
                    body = body + "<font> Your password for user <b>" + userName + "</b> has been reset successfully!.Your Password is <b>" + userPass + "</b><br><br></font>";
                    body += "<font><b>Thanks <br> IT Support.</font></b><br><br>";
                    body += "<font><b>This is auto generated mail, please don't respond back to this Email.</font></b><br>";
                    mm.Subject = "AD Password has been Reset";
                    mm.Body = body;
                    mm.IsBodyHtml = true;
                    using SmtpClient smtp = new SmtpClient();
                    // The SMTP_HOST environment variable overrides the default host; port 587 with
                    // EnableSsl makes SmtpClient upgrade the connection with STARTTLS.
                    smtp.Host = Environment.GetEnvironmentVariable("SMTP_HOST") ?? "smtp.gmail.com";
                    smtp.EnableSsl = true;
                    NetworkCredential NetworkCred = new NetworkCredential(SenderEmail, Decrypt(SenderPassword));
                    smtp.UseDefaultCredentials = false;
                    smtp.Credentials = NetworkCred;
                    smtp.Port = 587;
                    smtp.Send(mm);
                }
                // Reached only when Send returned without throwing.
                Console.WriteLine("Successfully sent message to " + Email);
                using (StreamWriter outputFile = new StreamWriter(path, true))
                {
                    outputFile.WriteLine("Message : Password changed Email successfully sent to "+Email+" Date :" + DateTime.Now.ToString());
                    outputFile.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------");
                }
            }
            catch (Exception ex)
            {
                using (StreamWriter outputFile = new StreamWriter(path, true))
                {
                    outputFile.WriteLine("Message :" + ex.Message + "Date :" + DateTime.Now.ToString());
                    outputFile.WriteLine(Environment.NewLine + "-----------------------------------------------------------------------------");
                }
            }
        }

        /// <summary>
        /// Reverses Encrypt by deriving the same key and IV from the same passphrase and salt with
        /// PBKDF2, then decoding the plaintext as UTF-16. A wrong passphrase or altered text
        /// usually fails padding and throws, which the callers' catch blocks log.
        /// </summary>
        private static string Decrypt(string cipherText)
        {
            string passPhrase = "PASSPHRASE_PLACEHOLDER";
            // Turns spaces back into '+' before Base64 decoding, since any space at this point can
            // only stand for a '+'.
            byte[] cipherBytes = Convert.FromBase64String(cipherText.Replace(' ', '+'));
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(passPhrase, new byte[] {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            });
                // GetBytes continues the same derived stream, so taking 32 key bytes and then 16
                // IV bytes must happen in the same order as in Encrypt.
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(cipherBytes, 0, cipherBytes.Length);
                        // Closing flushes the final padded block into ms before ms is read.
                        cs.Close();
                    }
                    cipherText = Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            return cipherText;
        }
        /// <summary>
        /// Encrypt App.config app setting
        /// </summary>
        /// <param name="key"></param>
        private static void EncryptAppSetting(string key)
        {
            string exeConfigPath = Path.GetFullPath("~/App.config");

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load(exeConfigPath);

            // The value is replaced only when exactly one matching add element exists; no match or
            // duplicate keys leave the file unchanged.
            XmlNodeList nodeList = xmlDoc.DocumentElement.SelectNodes(String.Format("appSettings/add[@key='{0}']", key));

            if (nodeList.Count == 1)
            {
                XmlNode node = nodeList[0];

                string value = node.Attributes["value"].Value;

                // Running this again for the same key encrypts the ciphertext a second time, so
                // each value must be encrypted only once.
                node.Attributes["value"].Value = Encrypt(value);

                xmlDoc.Save(exeConfigPath);
            }
        }

        //AES algorithm with salt.
        private static string Encrypt(string clearText)
        {
            #region Variable Declaration

            // Must match the passphrase in Decrypt, or stored values cannot be read back.
            string passPhrase = "PASSPHRASE_PLACEHOLDER";
            // UTF-16 turns "abc" into 6 bytes, which the default CBC mode with PKCS7 padding pads
            // to one 16-byte block, giving 24 Base64 characters.
            byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

            #endregion

            using (Aes encryptor = Aes.Create())
            {
                #region Create salt

                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(passPhrase, new byte[] {
                0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00
            });

                //Configure encryption and initialization vectors
                encryptor.Key = pdb.GetBytes(32);
                encryptor.IV = pdb.GetBytes(16);

                #endregion

                #region Encrypt

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(clearBytes, 0, clearBytes.Length);
                        cs.Close();
                    }

                    clearText = Convert.ToBase64String(ms.ToArray());
                }

                #endregion
            }

            return clearText;
        }
        /// <summary>
        /// Get directory entry by user name
        /// </summary>
        /// <returns></returns>
        static DirectoryEntry GetDirectoryEntryByUserName(string userName)
        {
            using DirectoryEntry dEntry = GetDirectoryObject(GetDomain());
            using DirectorySearcher dSearcher = new DirectorySearcher(dEntry)
            {
                SearchRoot = dEntry,
                Filter = "(&(objectCategory=user)(sAMAccountName=" + EscapeLdapFilterValue(userName) + "))"
            };
            // FindOne returns the first match or null, and a null leads ChangePass to throw its
            // "not found" error.
            SearchResult results = dSearcher.FindOne();
            if (results == null)
                return null;
            // The search root is disposed when this method returns, but the returned user entry is
            // separate and the caller must close it.
            DirectoryEntry uEntry = results.GetDirectoryEntry();
            if (uEntry.Properties["mail"].Value != null)
            {
                Email = uEntry.Properties["mail"].Value.ToString();

            }
            Console.WriteLine(Email);
            if (uEntry.Properties["DisplayName"].Value != null)
            {
                DisplayName = uEntry.Properties["DisplayName"].Value.ToString();
            }
            return uEntry;
        }
        /// <summary>
        /// Escapes the special characters of an LDAP search filter value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (value == null)
                return null;
            StringBuilder escaped = new StringBuilder();
            foreach (char c in value)
            {
                // Escapes filter metacharacters so the name matches only literally; "a*b" becomes
                // "a\2ab", so it cannot act as a wildcard.
                switch (c)
                {
                    case '\\': escaped.Append(@"\5c"); break;
                    case '*': escaped.Append(@"\2a"); break;
                    case '(': escaped.Append(@"\28"); break;
                    case ')': escaped.Append(@"\29"); break;
                    case '\0': escaped.Append(@"\00"); break;
                    default: escaped.Append(c); break;
                }
            }
            return escaped.ToString();
        }
        /// <summary>
        /// Get domain
        /// </summary>
        /// <returns></returns>
        static string GetDomain()
        {
            // Converts a domain such as example.org into DC=example,DC=org
            StringBuilder domain = new StringBuilder();
            // GetUpperBound(0) is the last index, so a comma follows every block except the last;
            // an empty adDomain yields just "DC=".
            string[] domainBlocks = adDomain.Split('.');
            for (int i = 0; i < domainBlocks.GetUpperBound(0) + 1; i++)
            {
                domain.Append("DC=" + domainBlocks[i]);
                if (i < domainBlocks.GetUpperBound(0))
                {
                    domain.Append(",");
                }
            }
            return domain.ToString();
        }
        /// <summary>
        /// Get directory object
        /// </summary>
        /// <param name="domainReference"></param>
        /// <returns></returns>
        public static DirectoryEntry GetDirectoryObject(string domainReference)
        {
            string strLDAPPath = "LDAP://" + domainReference;
            // Binds with the admin account using secure authentication, decrypting the admin
            // password for each new connection.
            DirectoryEntry de = new DirectoryEntry("LDAP://" + adDomain, adminUser, Decrypt(adminPassword), AuthenticationTypes.Secure);
            return de;
        }





    }
}

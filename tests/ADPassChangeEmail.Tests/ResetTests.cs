/*
 * Drives the whole reset through child processes. Reset copies the sample LDIF and an App.config
 * into the test's folder, encrypts two settings, starts SmtpStandIn and calls the program with the
 * encrypted values. The tests then read back the LDIF entry, the saved mail and the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ADPassChangeEmail.Tests
{
    /// <summary>
    /// The reset job against the directory stand-in and SmtpStandIn. The tests of one class run one at a
    /// time, so only one SmtpStandIn holds port 587.
    /// </summary>
    public class ResetTests
    {
        /// <summary>
        /// Child processes inherit these variables. The relative cert.pem resolves in the test
        /// folder, where SmtpStandIn writes its certificate.
        /// </summary>
        static ResetTests()
        {
            Environment.SetEnvironmentVariable("SMTP_HOST", "localhost");
            Environment.SetEnvironmentVariable("SSL_CERT_FILE", "cert.pem");
        }

        /// <summary>
        /// The second case expects the mail at the fallback address, which Reset passes as the
        /// program's last argument.
        /// </summary>
        [Theory]
        [InlineData("jdoe", "jdoe@example.org", "John Doe")]
        [InlineData("bsmith", "fallback@example.org", "Bob Smith")]
        public void ResetSetsAStrongPasswordUnlocksAndMailsIt(string user, string recipient, string displayName)
        {
            string folder = Run.NewFolder();
            Reset(folder, user, "adminPassword");

            Dictionary<string, string> entry = Entry(folder, user);
            string password = entry["userPassword"];
            // The password has exactly ten characters, with at least one capital, one small
            // letter, one digit and one @; for example, Abcdefgh1@ passes.
            Assert.Matches("^(?=.*[A-Z])(?=.*[a-z])(?=.*[0-9])(?=.*@).{10}$", password);
            Assert.Equal("0", entry["lockoutTime"]);
            // Removing quoted-printable soft line breaks rejoins lines that the encoding wrapped,
            // so that whole strings can be found. Assert.Single requires exactly one saved
            // message.
            string mail = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(folder, "mail")))).Replace("=\r\n", "");
            Assert.Contains("To: " + recipient + "\r\n", mail);
            Assert.Contains("Dear " + displayName + ",", mail);
            Assert.Contains("Your Password is <b>" + password + "</b>", mail);
            // Run.Log is rooted, so Path.Combine returns it unchanged and the log is read from
            // that fixed path.
            string log = File.ReadAllText(Path.Combine(folder, Run.Log));
            Assert.Contains("Password changed successfully", log);
            Assert.Contains("Email successfully sent to " + recipient, log);
        }

        [Fact]
        public void WrongAdminPasswordOrUnknownUserChangesNothing()
        {
            string folder = Run.NewFolder();
            string directory = Path.Combine(folder, "example.org.ldif");
            string log = Path.Combine(folder, Run.Log);

            Reset(folder, "jdoe", "wrongPassword");
            // Reset overwrote the working LDIF from this untouched copy, so the copy is the
            // baseline.
            byte[] before = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "example.org.ldif"));
            Assert.Equal(before, File.ReadAllBytes(directory));
            Assert.Contains("user name or password is incorrect", File.ReadAllText(log));

            // The escaped * must match nobody, not every user.
            Reset(folder, "*", "adminPassword");
            Assert.Equal(before, File.ReadAllBytes(directory));
            // Split gives one more part than there are matches, so three parts mean exactly two
            // "Message :" entries.
            Assert.Equal(2, File.ReadAllText(log).Split("Message :").Length - 1);

            // MailFolder creates this folder only when it saves a message, so its absence shows
            // that neither run sent mail.
            Assert.False(Directory.Exists(Path.Combine(folder, "mail")));
        }

        /// <summary>
        /// Encrypts the passwords with the program's one-argument run, then runs the reset with them
        /// while SmtpStandIn listens in the same folder.
        /// </summary>
        static void Reset(string folder, string user, string adminPasswordKey)
        {
            File.Copy(Path.Combine(AppContext.BaseDirectory, "example.org.ldif"), Path.Combine(folder, "example.org.ldif"), true);
            string config = Run.WriteConfig(folder, "<add key=\"adminPassword\" value=\"AdminPass1\" /><add key=\"wrongPassword\" value=\"AdminPass2\" /><add key=\"SenderPassword\" value=\"MailPass1\" />");
            Run.Program(folder, adminPasswordKey);
            Run.Program(folder, "SenderPassword");
            Func<string, string> encrypted = key => XDocument.Load(config).Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value").Value;

            using (Process mailServer = Run.Start(folder, "SmtpStandIn.dll", "helpdesk@example.org", "MailPass1"))
            {
                try
                {
                    // By the time this line appears, cert.pem has been written and the server has
                    // been started, before the program connects.
                    Assert.StartsWith("Listening", mailServer.StandardOutput.ReadLine());
                    Run.Program(folder, user, "example.org", "administrator", encrypted(adminPasswordKey), "helpdesk@example.org", encrypted("SenderPassword"), "fallback@example.org");
                }
                finally
                {
                    // Killing the server in finally frees port 587 for the next test even when an
                    // assertion fails.
                    mailServer.Kill();
                    mailServer.WaitForExit();
                }
            }
        }

        static Dictionary<string, string> Entry(string folder, string user)
        {
            // Returns the one blank-line block whose sAMAccountName equals user exactly. Single
            // throws if no block or several blocks match.
            return File.ReadAllText(Path.Combine(folder, "example.org.ldif")).Split("\n\n")
                .Select(block => block.Split('\n').Where(line => line.Contains(": ") && !line.StartsWith("#"))
                    .ToDictionary(line => line.Split(": ")[0], line => line.Split(": ", 2)[1], StringComparer.OrdinalIgnoreCase))
                .Single(e => e.GetValueOrDefault("sAMAccountName") == user);
        }
    }
}

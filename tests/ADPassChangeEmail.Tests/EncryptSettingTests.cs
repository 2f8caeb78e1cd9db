/*
 * Runs the program with one key name and checks App.config afterwards: a duplicated or missing key
 * leaves the file byte for byte unchanged, while a key that stands once gets a different Base64
 * value.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ADPassChangeEmail.Tests
{
    public class EncryptSettingTests
    {
        [Fact]
        public void OnlyAKeyThatStandsOnceIsEncrypted()
        {
            string folder = Run.NewFolder();
            string config = Run.WriteConfig(folder, "<add key=\"a\" value=\"plain\" /><add key=\"b\" value=\"x\" /><add key=\"b\" value=\"y\" />");
            byte[] before = File.ReadAllBytes(config);

            Run.Program(folder, "b");
            Assert.Equal(before, File.ReadAllBytes(config));
            Run.Program(folder, "absent");
            Assert.Equal(before, File.ReadAllBytes(config));

            Run.Program(folder, "a");
            XDocument after = XDocument.Load(config);
            XAttribute a = after.Descendants("add").Single(e => (string)e.Attribute("key") == "a").Attribute("value");
            Assert.NotEqual("plain", a.Value);
            // FromBase64String throws on text that is not Base64, which fails the test.
            System.Convert.FromBase64String(a.Value);
            // Putting the plain value back and then comparing the trees shows that no other part
            // of the document changed.
            a.Value = "plain";
            Assert.True(XNode.DeepEquals(XDocument.Load(new MemoryStream(before)), after));
        }
    }
}

/*
 * Checks Licensing.Parse error texts for foreign, short and forged keys, and the save, load and
 * remove cycle of a key file. Keys come from a fixed-seed Random, so each run builds the same key
 * strings.
 */
using System;
using PelvoTor;
using Xunit;

namespace MelvoRia.Tests
{
    public class LicensingTests
    {
        public LicensingTests()
        {
            TestHome.Use();
        }

        // Base64url fără completare, ca în Licensing.Create.
        static string Key(string prefix, int bytes)
        {
            var b = new byte[bytes];
            new Random(7).NextBytes(b);
            return prefix + Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        [Fact]
        public void ActivationRefusesForeignShortAndForgedKeys()
        {
            // Both plain text and a well-formed key with the prefix SPC1. must fail the format
            // check. Only the WFS1. prefix gets further.
            foreach (string text in new[] { "cheie oarecare", Key("SPC1.", 120) })
            {
                License l = Licensing.Parse(text);
                Assert.Equal("Cheia nu are formatul corect.", l.Error);
                Assert.False(l.Valid);
            }
            Assert.Equal("Cheia e incompletă.", Licensing.Parse(Key("WFS1.", 71)).Error);

            string forged = Key("WFS1.", 120);
            // Spaces and a line break are inserted mid-key. Raw must equal the key without them,
            // which shows Parse strips whitespace before checking the signature.
            License f = Licensing.Parse(forged.Substring(0, 30) + " \r\n " + forged.Substring(30));
            Assert.StartsWith("Cheia nu este validă", f.Error);
            Assert.False(f.Valid);
            Assert.False(f.IsPro);
            Assert.Equal(forged, f.Raw);
        }

        [Fact]
        public void SavedKeyIsFoundAtTheNextStartUntilRemoved()
        {
            // A key that fails the signature check is still saved and found again by Load, along
            // with the path Save returned.
            License v = Licensing.Parse(Key("WFS1.", 120));
            string path = Licensing.Save(v, Licensing.CanWriteExeDir);

            License found = Licensing.Load();
            Assert.Equal(v.Raw, found.Raw);
            Assert.Equal(path, found.SourcePath);

            Licensing.Remove();
            Assert.Null(Licensing.Load());
        }
    }
}

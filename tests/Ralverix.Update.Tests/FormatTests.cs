/*
 * Tests Format's signed manifest envelope, its confinement of relative paths to the install root,
 * and its atomic text write. Envelope builds the signed input by hand so that a test can alter the
 * manifest after signing, which Verify must then refuse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Ralverix.Update;
using Xunit;

namespace Ralverix.Update.Tests
{
    public class FormatTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "ralverix-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A fresh 2048-bit key per test instance signs the envelopes. Its public XML form is what
        /// Verify checks against.
        /// </summary>
        private readonly RSACryptoServiceProvider key = new RSACryptoServiceProvider(2048);

        public FormatTests() { Directory.CreateDirectory(root); }
        public void Dispose() { key.Dispose(); Directory.Delete(root, true); }

        /// <summary>
        /// Signs the exact UTF-8 bytes of a version 3 manifest with one file and one chunk. It then
        /// applies change to the text only, so any edit breaks the signature. Both parts go out
        /// base64 encoded in a JSON object.
        /// </summary>
        private string Envelope(string path, RSA signer, Func<string, string> change = null)
        {
            byte[] data = Encoding.UTF8.GetBytes("{\"version\":3,\"files\":[{\"path\":\"" + path + "\",\"size\":3,\"sha256\":\"" + Format.Hash(new byte[] { 1, 2, 3 }) +
                "\",\"chunks\":[{\"size\":3,\"sha256\":\"" + Format.Hash(new byte[] { 1, 2, 3 }) + "\",\"zip\":\"chunks/a.zip\",\"zipSize\":120,\"zipSha256\":\"" + Format.Hash(new byte[0]) + "\"}]}]}");
            string manifest = Encoding.UTF8.GetString(data);
            byte[] signature = signer.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (change != null) manifest = change(manifest);
            return Format.Json().Serialize(new Dictionary<string, string> { { "manifest", Convert.ToBase64String(Encoding.UTF8.GetBytes(manifest)) }, { "signature", Convert.ToBase64String(signature) } });
        }

        [Fact]
        public void VerifyAcceptsOnlyTheSignedListOfTheKey()
        {
            string publicKey = key.ToXmlString(false);
            Release release = Format.Verify(Envelope("GameData/a.mul", key), publicKey, root);
            Assert.Equal(3, release.version);
            Assert.Equal(120, release.files[0].chunks[0].zipSize);

            // Three inputs must each fail as InvalidDataException: a manifest edited after
            // signing, one signed by a different key, and a manifest field that is a number
            // instead of a base64 string.
            Assert.Throws<InvalidDataException>(() => Format.Verify(Envelope("GameData/a.mul", key, m => m.Replace("\"version\":3", "\"version\":4")), publicKey, root));
            using (var other = new RSACryptoServiceProvider(2048))
                Assert.Throws<InvalidDataException>(() => Format.Verify(Envelope("GameData/a.mul", other), publicKey, root));
            Assert.Throws<InvalidDataException>(() => Format.Verify("{\"manifest\":1}", publicKey, root));
        }

        [Fact]
        public void VerifyRefusesAPathOutsideTheGameFiles()
        {
            // The signature is valid here, so the refusal comes from the path climbing out of the
            // root.
            Assert.Throws<InvalidDataException>(() => Format.Verify(Envelope("GameData/../../a.mul", key), key.ToXmlString(false), root));
        }

        [Fact]
        public void PathInKeepsPathsInsideTheirRoot()
        {
            Assert.Equal(Path.Combine(root, "GameData", "a.mul"), Format.PathIn(root, "GameData/a.mul", true));
            Assert.Equal(Path.Combine(root, ".update", "stage"), Format.PathIn(root, ".update/stage"));
            Assert.Throws<InvalidDataException>(() => Format.PathIn(root, "../a.mul"));
            Assert.Throws<InvalidDataException>(() => Format.PathIn(root, Path.GetFullPath("/a.mul")));
            // With the third argument true, a path under .update is refused; without it,
            // .update/stage resolves normally.
            Assert.Throws<InvalidDataException>(() => Format.PathIn(root, ".update/installed.json", true));
        }

        [Fact]
        public void AtomicTextReplacesAnExistingFile()
        {
            string file = Path.Combine(root, "installed.json");
            File.WriteAllText(file, "eski içerik, daha uzun");
            Format.AtomicText(file, "yeni");
            Assert.Equal("yeni", File.ReadAllText(file));
            // A single file remains: the shorter new text fully replaced the old content, and no
            // side file was left behind.
            Assert.Single(Directory.GetFiles(root));
        }
    }
}

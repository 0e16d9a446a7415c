using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ZaldeFen.Core;
namespace WelmerenDriverSetup
{
    // The wdi-simple.exe that the program carries, written out and kept only when it is the signed release.
    internal sealed class WdiPayload : IDisposable
    {
        public const string RefusedText = "The driver installer inside this program is not the signed release, so nothing was changed: download WelmeRen USB Driver Setup again and run the new copy.";
        readonly string folder;
        readonly bool ownFolder;
        WdiPayload(string folder, bool ownFolder, string path, string sha256) { this.folder = folder; this.ownFolder = ownFolder; Path = path; Sha256 = sha256; }
        public string Path { get; }
        public string Sha256 { get; }
        /// <summary>
        /// Elevated, the helper goes where ReceiverDriverRepair.Run runs it from; otherwise into a new temp folder.
        /// A failed hash or signer check removes what was written and throws InvalidDataException with RefusedText.
        /// </summary>
        public static WdiPayload Extract(bool elevated)
        {
            var folder = elevated ? AppPaths.DriverDirectory : System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelmeRenDriverSetup-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, "wdi-simple.exe");
            using (var resource = typeof(WdiPayload).Assembly.GetManifestResourceStream("wdi-simple.exe")!)
            using (var file = File.Create(path)) resource.CopyTo(file);
            string sha256;
            using (var file = File.OpenRead(path))
            using (var hash = SHA256.Create()) sha256 = string.Concat(hash.ComputeHash(file).Select(b => b.ToString("x2")));
            var payload = new WdiPayload(folder, !elevated, path, sha256);
            if (DriverSetupLogic.HashMatches(sha256) && SignedByPublisher(path)) return payload;
            payload.Dispose();
            throw new InvalidDataException(RefusedText);
        }
        // The Authenticode signer's certificate must chain to a trusted root and name the publisher.
        static bool SignedByPublisher(string path)
        {
            try
            {
                using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                return signer.Verify() && signer.GetNameInfo(X509NameType.SimpleName, false) == DriverSetupLogic.Publisher;
            }
            catch (CryptographicException) { return false; }
        }
        // Deletes only below the folder Extract wrote into, and the temp folder that Extract made for itself.
        public void Dispose()
        {
            if (DriverSetupLogic.IsInside(Path, folder) && File.Exists(Path)) File.Delete(Path);
            if (ownFolder && Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.UI.Xaml.Controls;

namespace OsmanlicaKlavye.Core
{
    /// <summary>Checks the Sparkle appcast and installs the signed setup it points to.</summary>
    public sealed class Updater
    {
        /// <summary>
        /// The appcast address: the updateFeedUrl setting when it is set, otherwise the address
        /// given here.
        /// </summary>
        public static string FeedUrl =>
            Settings.GetString(Keys.UpdateFeedUrl) ?? "https://updates.example/windows/appcast.xml";

        /// <summary>Ed25519 public key matching the Sparkle key the appcast is signed with.</summary>
        public const string PublicKey = "b4ChZe28vw4KF40JNoPY0II991NbUIXElBXfSwUQhG8=";

        public const string TestChannel = "test";
        /// <summary>
        /// This must equal the feed's sparkle namespace URI exactly, or no sparkle element or
        /// attribute lookup matches.
        /// </summary>
        static readonly XNamespace Sparkle = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        /// <summary>
        /// One client serves both the feed fetch and every installer download, so connections are
        /// reused.
        /// </summary>
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

        /// <summary>Single shared instance.</summary>
        public static Updater Shared { get; } = new Updater();

        public void Start()
        {
            if (!IsConfigured) return;
            _ = Task.Run(async () =>
            {
                // The wait runs off the UI thread. The offer goes back through the window's
                // dispatcher because dialogs need the UI thread.
                await Task.Delay(TimeSpan.FromSeconds(8));

                // Offer an update that was downloaded earlier but not installed yet.
                if (PendingUpdate() is { } pending)
                    App.Window?.DispatcherQueue.TryEnqueue(() => _ = OfferInstall(pending.Release, pending.File));
            });
        }

        /// <summary>Yeni sürüm varsa indir ve kurmayı öner.</summary>
        public async void CheckForUpdates()
        {
            // Dialogs need a XamlRoot, so without an open window the check does nothing.
            if (!IsConfigured || App.Window?.Content.XamlRoot is not { } root) return;
            try
            {
                var release = await FindNewer();
                if (release is null)
                {
                    await Ui.Dialogs.Show(root, "Güncelsiniz",
                        Ui.B.Wrap(Ui.B.Text("Osmanlıca Klavye " + Version + " en yeni sürüm.", 14), 0), "Kapat");
                    return;
                }
                var file = await Download(release);
                await OfferInstall(release, file);
            }
            catch (Exception ex)
            {
                Log.Write("Güncelleme: " + ex);
                await Ui.Dialogs.Show(root, "Güncelleme denetlenemedi",
                    Ui.B.Wrap(Ui.B.Text(ex.Message, 14), 0), "Kapat");
            }
        }

        async Task OfferInstall(Release release, string file)
        {
            if (App.Window?.Content.XamlRoot is not { } root) return;
            if (await Ui.Dialogs.Confirm(root, "Yeni sürüm hazır",
                    "Osmanlıca Klavye " + release.Version.ToString(3) +
                    " indirildi. Şimdi kurulsun mu? Uygulama kapanıp yeniden açılır.",
                    "Kur", destructive: false))
                Install(file);
        }

        public static string Version
        {
            get
            {
                // A missing assembly version becomes 0.0.0, so any higher feed version counts as
                // newer.
                var v = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
                return $"{v.Major}.{v.Minor}.{v.Build}";
            }
        }

        public sealed record Release(Version Version, string Url, long Length, string? Sha256, string EdSignature, string? Notes);

        /// <summary>The newest release in the appcast whose channel matches the user's choice and which
        /// is newer than the running version.</summary>
        public async Task<Release?> FindNewer()
        {
            var feed = await Http.GetStringAsync(FeedUrl);
            var wantsBeta = Settings.GetBool(Keys.TestUpdates, false);
            var os = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture ==
                     System.Runtime.InteropServices.Architecture.Arm64
                ? "windows-arm64"
                : "windows-x64";

            var installed = System.Version.Parse(Updater.Version);
            Release? best = null;

            foreach (var item in XDocument.Parse(feed).Descendants("item"))
            {
                var channel = item.Element(Sparkle + "channel")?.Value;
                // Items without a channel are for everyone; test items only when test updates are on.
                if (channel is not null && (!wantsBeta || channel != TestChannel)) continue;

                // Only the enclosure for this machine's architecture counts. An item without one
                // is skipped, so an x64 machine never picks up an arm64 build.
                var enc = item.Elements("enclosure")
                    .FirstOrDefault(e => (string?)e.Attribute(Sparkle + "os") == os);
                if (enc is null) continue;

                // The version comes from shortVersionString, then version, then the enclosure's
                // version attribute. An item whose version is unparsable or not above the
                // installed one is skipped.
                var versionText = item.Element(Sparkle + "shortVersionString")?.Value
                                  ?? item.Element(Sparkle + "version")?.Value
                                  ?? (string?)enc.Attribute(Sparkle + "version");
                if (!System.Version.TryParse(versionText, out var v) || v <= installed) continue;

                // This keeps the highest version across all items, whatever the feed order.
                if (best is null || v > best.Version)
                    best = new Release(
                        v,
                        (string?)enc.Attribute("url")!,
                        (long?)enc.Attribute("length") ?? 0,
                        (string?)enc.Attribute(Sparkle + "sha256"),
                        (string?)enc.Attribute(Sparkle + "edSignature")!,
                        item.Element("description")?.Value);
            }
            return best;
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder exists, so every access makes sure it is
        /// there.
        /// </summary>
        static string UpdatesDir =>
            Directory.CreateDirectory(Path.Combine(Settings.SupportDir, "Updates")).FullName;

        /// <summary>
        /// Version 1.4.2 maps to Updates\OsmanlicaKlavye-1.4.2.exe. PendingUpdate relies on the
        /// same name to find the file again.
        /// </summary>
        static string FileFor(Version version) =>
            Path.Combine(UpdatesDir, "OsmanlicaKlavye-" + version.ToString(3) + ".exe");

        /// <summary>Downloads the release installer and leaves it in place for the next launch to install.</summary>
        public async Task<string> Download(Release release)
        {
            var file = FileFor(release.Version);

            // A previous run (or a parallel copy) may already have written this exact file; reuse it.
            if (!File.Exists(file) || !Verify(release.EdSignature, file))
            {
                // Process id plus a GUID gives every writer its own temp file, so concurrent
                // downloads never share one.
                var temp = $"{file}.{Environment.ProcessId}-{Guid.NewGuid():N}.part";
                try
                {
                    await using (var stream = await Http.GetStreamAsync(release.Url))
                    await using (var output = File.Create(temp))
                        await stream.CopyToAsync(output);

                    // The installer appears under its final name only after the copy completes.
                    File.Move(temp, file, overwrite: true);
                }
                catch (IOException) when (Verify(release.EdSignature, file))
                {
                    // Lost the race to a parallel copy that finished first.
                }
                finally
                {
                    // After a successful move the temp file is already gone, and any error here is
                    // ignored.
                    try { File.Delete(temp); } catch { }
                }
            }
            // This is checked again after the download. A file that fails is deleted and never
            // recorded as pending.
            if (!Verify(release.EdSignature, file))
            {
                File.Delete(file);
                throw new InvalidDataException("İndirilen güncellemenin imzası doğrulanamadı.");
            }

            // This is recorded only after verification. PendingUpdate reads these two keys on a
            // later start.
            Settings.Set("pendingUpdate", release.Version.ToString(3));
            Settings.Set("pendingUpdateSignature", release.EdSignature);
            return file;
        }

        /// <summary>Verifies the download against the Sparkle Ed25519 signature in the appcast.</summary>
        public static bool Verify(string edSignature, string file)
        {
            if (string.IsNullOrEmpty(edSignature) || !File.Exists(file)) return false;
            try
            {
                // The key and the signature are base64. A malformed value throws, and the catch
                // reports that as false.
                var key = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(
                    Convert.FromBase64String(PublicKey), 0);
                var verifier = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
                verifier.Init(false, key);
                // The signature covers the whole file, so all of it is read into memory.
                var data = File.ReadAllBytes(file);
                verifier.BlockUpdate(data, 0, data.Length);
                return verifier.VerifySignature(Convert.FromBase64String(edSignature));
            }
            catch
            {
                return false;
            }
        }

        // A downloaded update waiting to be installed.
        (Release Release, string File)? PendingUpdate()
        {
            var text = Settings.GetString("pendingUpdate");
            if (text is null || !System.Version.TryParse(text, out var version)) return null;

            var file = FileFor(version);
            var signature = Settings.GetString("pendingUpdateSignature");
            // The record is cleared when the version is not newer, the file is gone or the
            // signature fails, so a stale entry is not offered again.
            if (version <= System.Version.Parse(Updater.Version) || !File.Exists(file) || !Verify(signature!, file))
            {
                Settings.Remove("pendingUpdate");
                Settings.Remove("pendingUpdateSignature");
                return null;
            }

            // Only Version and EdSignature carry data here. OfferInstall uses just the version.
            var release = new Release(version, "", 0, null, signature!, null);
            return (release, file);
        }

        static void Install(string file)
        {
            // /passive shows progress instead of forcing the user through every page of the
            // installer; cmd then relaunches whatever copy the installer left in place.
            var current = Environment.ProcessPath;
            // cmd /s /c strips the outer quote pair, which leaves the installer path and the
            // relaunched path quoted. "&" chains the relaunch after the installer command.
            var args = $"/s /c \"\"{file}\" /passive /norestart & start \"\" \"{current}\"\"";
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("cmd.exe", args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                });

            // The pending record is cleared first, so the next launch does not offer the same
            // installer again.
            Settings.Remove("pendingUpdate");
            Settings.Remove("pendingUpdateSignature");
            Microsoft.UI.Xaml.Application.Current.Exit();
        }

        /// <summary>Background-agent path: fetch and verify quietly, without UI.</summary>
        public async Task CheckInBackground()
        {
            if (!IsConfigured) return;
            try
            {
                var release = await FindNewer();
                if (release is not null) await Download(release);
            }
            catch (Exception ex)
            {
                // Failures are only logged, because the agent has no UI to report them.
                Log.Write("Arka plan güncellemesi: " + ex.Message);
            }
        }

        /// <summary>Authenticode signer (subject only); null if unsigned/invalid.</summary>
        public static string? Signer(string file)
        {
            try
            {
                // WinVerifyTrust first: the certificate dump below doesn't verify the chain,
                // so a self-signed file would look signed without this call.
                if (!File.Exists(file) || !WinTrust.Verify(file)) return null;
                using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(file));
                // Only the subject is returned. Issuer and chain details are dropped.
                return cert.Subject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Both must hold: a non-empty feed URL and a copy running from Program Files.
        /// </summary>
        public bool IsConfigured => !string.IsNullOrEmpty(FeedUrl) && IsInstalledCopy;

        /// <summary>Only a copy running from Program Files may update itself.</summary>
        static bool IsInstalledCopy =>
            (Environment.ProcessPath ?? "").StartsWith(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase);
    }
}

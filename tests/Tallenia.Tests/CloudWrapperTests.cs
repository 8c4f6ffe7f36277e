using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using ProtocolType = Tallenia.DAO.Model.ProtocolType;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Tallenia.DAO;
using Tallenia.DAO.Model;
using Tallenia.Utils;
using Tallenia.Wrappers;
using Xunit;
using static Tallenia.Tests.WrapperTestUtil;

namespace Tallenia.Tests
{
    /// <summary>
    /// Dropbox, Box and OneDrive through their wrappers, each on its SDK stand-in rooted at a fresh
    /// temp folder (DROPBOX_STUB_ROOT, BOX_STUB_ROOT, ONEDRIVE_STUB_ROOT), with the tokens stored as
    /// each sign-in saves them.
    /// </summary>
    public class CloudWrapperTests
    {
        /// <summary>
        /// A saved connection of the cloud whose access token expires at expires, its stand-in on a new folder.
        /// </summary>
        private static ServerInfo SignedIn(string cloud, DateTime expires)
        {
            ServerInfo si = new ServerInfo { DisplayName = cloud };
            // A new folder on each call gives every test an empty cloud, which the first listing
            // in BrowseManageAndTransfer asserts.
            string root = TestEnvironment.NewTempDir(cloud);
            switch (cloud)
            {
                case "Dropbox":
                    Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", root);
                    si.ProtocolType = ProtocolType.Dropbox;
                    si.IconType = IconType.Dropbox;
                    si.SetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN, "access");
                    si.SetPropValue(GlobalConst.DROPBOX_REFRESH_TOKEN, "refresh");
                    // The expiry is stored as DateTime ticks in a string, which the renewal test
                    // reads back with GetLongPropValue and new DateTime.
                    si.SetPropValue(GlobalConst.DROPBOX_EXPIRE_TIME, expires.Ticks.ToString());
                    break;
                case "Box":
                    Environment.SetEnvironmentVariable("BOX_STUB_ROOT", root);
                    si.ProtocolType = ProtocolType.Box;
                    si.IconType = IconType.Box;
                    si.SetPropValue(GlobalConst.BOX_ACCESS_TOKEN, "access");
                    si.SetPropValue(GlobalConst.BOX_REFRESH_TOKEN, "refresh");
                    si.SetPropValue(GlobalConst.BOX_EXPIRED_TIME, expires.Ticks.ToString());
                    break;
                default:
                    Environment.SetEnvironmentVariable("ONEDRIVE_STUB_ROOT", root);
                    si.ProtocolType = ProtocolType.OneDrive;
                    si.IconType = IconType.OneDrive;
                    si.SetPropValue(GlobalConst.ONEDRIVE_ACCESS_TOKEN, "access");
                    si.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN, "refresh");
                    si.SetPropValue(GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME, expires.Ticks.ToString());
                    // OneDrive alone also stores a creation time for its refresh token, set to
                    // now.
                    si.SetPropValue(GlobalConst.ONEDRIVE_REFRESH_TOKEN_CREATION_TIME, DateTime.Now.Ticks.ToString());
                    break;
            }
            // The connection is saved as a sign-in saves it, so a test can reload it by ServerID
            // afterwards and see what the wrapper stored.
            new ServerInfoDAO().SaveOrUpdateServerInfo(si, true);
            return si;
        }

        /// <summary>
        /// OneDriveWrapper refreshes at Microsoft's token endpoint. While this runs, HttpClient's default
        /// proxy is a listener here that takes the CONNECT, ends TLS with a certificate for that host
        /// that the test user (HOME is a temp folder) trusts, and answers the refresh with new tokens.
        /// </summary>
        private sealed class MicrosoftTokenEndpoint : IDisposable
        {
            /// <summary>
            /// The certificate's subject and DNS name are both this host, so the client's host-name
            /// check passes inside the tunnel.
            /// </summary>
            private const string Host = "login.microsoftonline.com";
            /// <summary>
            /// Port 0 lets the system choose a free port; the chosen one is read back from
            /// LocalEndpoint when the proxy is set.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Field initializers run before the constructor body, so this captures the proxy in
            /// force before the constructor replaces it, and Dispose restores it.
            /// </summary>
            private readonly IWebProxy previousProxy = HttpClient.DefaultProxy;
            private readonly X509Certificate2 certificate;

            public MicrosoftTokenEndpoint()
            {
                CertificateRequest request = new CertificateRequest("CN=" + Host, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
                names.AddDnsName(Host);
                request.CertificateExtensions.Add(names.Build());
                // The validity starts a day back and ends a day ahead, so it covers the whole run
                // whatever the exact clock time.
                certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    // The store gets a copy built from RawData, which holds only the public
                    // certificate; the listener keeps the original with its private key for the
                    // handshake.
                    store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
                }
                listener.Start();
                // The second argument bypasses the proxy for local addresses, so only traffic to
                // outside hosts such as the token endpoint reaches this listener.
                HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port, true);
                // Serve runs on a discarded task; once Dispose stops the listener, the pending
                // accept throws and the loop ends with that task.
                _ = Serve();
            }

            private async Task Serve()
            {
                while (true)
                {
                    // Connections are served one at a time, each closed after a single exchange.
                    using (TcpClient client = await listener.AcceptTcpClientAsync())
                    using (NetworkStream raw = client.GetStream())
                    {
                        // The first head is the plain CONNECT request, read and ignored; the 200
                        // reply tells the client that the tunnel is open and that it may start
                        // TLS.
                        await ReadHead(raw);
                        await raw.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"));
                        using (SslStream tls = new SslStream(raw))
                        {
                            await tls.AuthenticateAsServerAsync(certificate);
                            // Inside TLS the head of the real request is read, then exactly
                            // Content-Length bytes of body are read and discarded; a head without
                            // that header makes int.Parse throw.
                            string head = await ReadHead(tls);
                            await tls.ReadExactlyAsync(new byte[int.Parse(Regex.Match(head, @"Content-Length: (\d+)", RegexOptions.IgnoreCase).Groups[1].Value)]);
                            // Every request gets the same new tokens; expires_in of 3600 puts the
                            // saved expiry an hour ahead, which the renewal test asserts, and
                            // Connection: close stops the client reusing this connection.
                            string body = "{\"access_token\":\"od-access-2\",\"expires_in\":3600,\"refresh_token\":\"od-refresh-2\"}";
                            await tls.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
                        }
                    }
                }
            }

            private static async Task<string> ReadHead(Stream stream)
            {
                StringBuilder head = new StringBuilder();
                byte[] one = new byte[1];
                // One byte at a time, so nothing after the blank line is consumed before TLS or
                // the body read starts; a read that returns 0 at end of stream also ends the loop.
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                {
                    head.Append((char)one[0]);
                }
                return head.ToString();
            }

            public void Dispose()
            {
                // The proxy is restored before the listener stops, so no later request is sent to
                // a closed port.
                HttpClient.DefaultProxy = previousProxy;
                listener.Stop();
            }
        }

        private static async Task<Metadata> Upload(IWrapper wp, string name, int size, Metadata folder)
        {
            // Upload checks that the call succeeded, shows any exception in the failure message
            // and returns the Metadata the wrapper reports.
            ResultType rt = await wp.UploadLocalFileToServerFolderAsync(LocalFile(name, size), folder, null);
            Assert.True(rt.Success, rt.Exception?.ToString());
            Metadata uploaded = Assert.IsType<Metadata>(rt.Data);
            Assert.Equal(name, uploaded.Name);
            return uploaded;
        }

        /// <summary>
        /// partsSize is just over what each wrapper sends in one piece, so the upload goes in parts:
        /// three 128 KiB chunks for Dropbox, an upload session above 20 MiB for Box, three 320 KiB
        /// slices of a large-file session for OneDrive. An empty file of the same name then replaces it.
        /// </summary>
        [Theory]
        [InlineData("Dropbox", 2 * 128 * 1024 + 1000)]
        [InlineData("Box", 20 * 1048576 + 1000)]
        [InlineData("OneDrive", 2 * 320 * 1024 + 1000)]
        public async Task BrowseManageAndTransfer(string cloud, int partsSize)
        {
            // A token valid for an hour means no refresh happens during this test.
            IWrapper wp = WrapperHelper.GetWrapper(SignedIn(cloud, DateTime.Now.AddHours(1)));
            Metadata root = wp.GetRootFolderMetadata();
            Assert.Empty(await List(wp, root));
            Metadata docs = await NewFolder(wp, root, "docs");
            Metadata sub = await NewFolder(wp, root, "sub");
            Assert.True((await wp.CreateBlankFileAsync(docs, "blank.txt")).Success);

            Metadata up = await Upload(wp, "data.bin", partsSize, docs);
            Metadata listed = (await List(wp, docs)).Single(m => m.Name == "data.bin");
            // Paths are compared ignoring case, since the listed path need not match the case of
            // the uploaded one.
            Assert.Equal(up.Path, listed.Path, ignoreCase: true);
            Assert.Equal(partsSize, listed.FileSize);
            string down = Path.Combine(TestEnvironment.NewTempDir("down"), "data.bin");
            Assert.True((await wp.DownloadServerFileToLocalFileAsync(listed, Metadata.GenerateLocalMetadata(down, false), null)).Success);
            Assert.Equal(RandomBytes(partsSize), File.ReadAllBytes(down));

            // Uploading an empty file under the same name must give back the same path, that is,
            // replace the file rather than add a second one.
            Assert.Equal(up.Path, (await Upload(wp, "data.bin", 0, docs)).Path, ignoreCase: true);
            List<Metadata> files = await List(wp, docs);
            Assert.Equal(new[] { "blank.txt", "data.bin" }, files.Select(m => m.Name).OrderBy(n => n));
            // After the replacement both files in docs report zero bytes.
            Assert.All(files, m => Assert.Equal(0, m.FileSize));
            // blank.txt gets content after it was listed empty: the download takes all of it.
            await Upload(wp, "blank.txt", 1000, docs);
            string downBlank = Path.Combine(Path.GetDirectoryName(down), "blank.txt");
            Assert.True((await wp.DownloadServerFileToLocalFileAsync(files.Single(m => m.Name == "blank.txt"), Metadata.GenerateLocalMetadata(downBlank, false), null)).Success);
            Assert.Equal(RandomBytes(1000), File.ReadAllBytes(downBlank));

            // The rename target is a Metadata carrying only the new name.
            Assert.True((await wp.RenameFileOrFolderAsync(files.Single(m => m.Name == "data.bin"), new Metadata { Name = "renamed.bin" })).Success);
            Metadata renamed = (await List(wp, docs)).Single(m => m.Name == "renamed.bin");
            // After the move, docs holds only blank.txt and sub holds only the renamed file.
            Assert.True((await wp.MoveFileOrFolderAsync(renamed, sub)).Success);
            Assert.Equal(new[] { "blank.txt" }, (await List(wp, docs)).Select(m => m.Name));
            Metadata moved = (await List(wp, sub)).Single();
            Assert.Equal("renamed.bin", moved.Name);

            NameSearch search = new NameSearch();
            Assert.True((await wp.SearchContentsRecursiveAsync(root, "renamed", new HashSet<string>(), search)).Success);
            // The search from the root must find the moved file in sub and no other match.
            Assert.Equal(moved.Path, search.Found.Single().Path, ignoreCase: true);

            // Both folders are deleted in one call, which leaves the root empty again.
            Assert.True((await wp.DeleteFileOrFoldersAsync(new List<Metadata> { docs, sub })).Success);
            Assert.Empty(await List(wp, root));
            // A blank file in the deleted folder fails; only Dropbox makes the missing folder, as its server does.
            Assert.Equal(cloud == "Dropbox", (await wp.CreateBlankFileAsync(docs, "late.txt")).Success);
        }

        /// <summary>
        /// The wrapper renews an expired access token from the refresh token and saves the new one.
        /// </summary>
        [Theory]
        [InlineData("Dropbox", GlobalConst.DROPBOX_ACCESS_TOKEN, GlobalConst.DROPBOX_EXPIRE_TIME)]
        [InlineData("Box", GlobalConst.BOX_ACCESS_TOKEN, GlobalConst.BOX_EXPIRED_TIME)]
        [InlineData("OneDrive", GlobalConst.ONEDRIVE_ACCESS_TOKEN, GlobalConst.ONEDRIVE_TOKEN_EXPIRE_TIME)]
        public async Task ExpiredTokenIsRenewedAndSaved(string cloud, string tokenKey, string expiryKey)
        {
            // An expiry five minutes in the past makes the first call renew the token.
            ServerInfo si = SignedIn(cloud, DateTime.Now.AddMinutes(-5));
            IWrapper wp = WrapperHelper.GetWrapper(si);
            // Only OneDrive needs the local token endpoint; a using on null disposes nothing, so
            // the other clouds go through with no proxy change.
            using (cloud == "OneDrive" ? new MicrosoftTokenEndpoint() : null)
            {
                // Listing the root is the first call, and it triggers the renewal.
                Assert.True((await wp.ContentsOfDirectoryAsync(wp.GetRootFolderMetadata())).Success);
            }
            // The connection is reloaded from the store, so the asserts show the new token and
            // expiry were saved, not only held by the wrapper.
            ServerInfo saved = ServerInfoDAO.GetServerInfoFromServerID(si.ServerID);
            Assert.NotEqual("access", saved.GetPropValue(tokenKey));
            Assert.True(new DateTime(saved.GetLongPropValue(expiryKey)) > DateTime.Now);
        }

        /// <summary>
        /// Dropbox sign-in: the authorize URL goes to the browser (here an xdg-open on PATH that hands it
        /// to the test), whose request to the loopback listener completes the sign-in.
        /// </summary>
        [Fact]
        public async Task DropboxSignInThroughLoopbackListener()
        {
            Environment.SetEnvironmentVariable("DROPBOX_STUB_ROOT", TestEnvironment.NewTempDir("Dropbox"));
            string bin = TestEnvironment.NewTempDir("browser");
            string urlFile = Path.Combine(bin, "url");
            string browser = Path.Combine(bin, "xdg-open");
            // The script writes to a temporary name and then renames it, so the polling loop never
            // reads a half-written URL.
            File.WriteAllText(browser, $"#!/bin/sh\nprintf '%s' \"$1\" > {urlFile}.tmp && mv {urlFile}.tmp {urlFile}\n");
            // The file needs its execute bit for a PATH lookup to run it.
            File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder first makes this xdg-open win over any other on PATH; ':' is the
            // Unix PATH separator.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                ServerInfo si = new ServerInfo { IconType = IconType.Dropbox, ProtocolType = ProtocolType.Dropbox };
                // Login is started but not awaited; it finishes only after the browser request has
                // reached its listener.
                Task<bool> login = new DropboxWrapper(si).Login();
                // Polls for at most 100 times 100 ms, ten seconds; if the file never appears, the
                // ReadAllText below throws and the test fails.
                for (int i = 0; i < 100 && !File.Exists(urlFile); i++)
                {
                    await Task.Delay(100);
                }
                string url = File.ReadAllText(urlFile);
                Assert.StartsWith("http://127.0.0.1:52475/authorize?", url);
                using (HttpClient http = new HttpClient())
                {
                    // Fetching the URL as the browser would ends on the page that tells the user
                    // to close it; only then can the pending Login finish.
                    Assert.Contains("You can close this page", await http.GetStringAsync(url));
                }
                Assert.True(await login);

                // Login has given the connection a ServerID, which is used here to reload what it
                // saved.
                ServerInfo saved = ServerInfoDAO.GetServerInfoFromServerID(si.ServerID);
                Assert.False(string.IsNullOrEmpty(saved.GetPropValue(GlobalConst.DROPBOX_ACCESS_TOKEN)));
                Assert.False(string.IsNullOrEmpty(saved.GetPropValue(GlobalConst.DROPBOX_REFRESH_TOKEN)));
                Assert.True(new DateTime(saved.GetLongPropValue(GlobalConst.DROPBOX_EXPIRE_TIME)) > DateTime.Now);
                IWrapper wp = WrapperHelper.GetWrapper(saved);
                // The saved tokens must also work for a later call, here creating a folder at the
                // root.
                Assert.True((await wp.CreateFolderAsync(wp.GetRootFolderMetadata(), "signed-in")).Success);
            }
            finally
            {
                // PATH is process-wide, so it is restored even when an assert fails.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}

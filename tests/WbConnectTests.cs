/*
 * Runs an API client against an in-process server seeded from a JSON file and checks what the
 * server ends up storing. xUnit builds a new instance of the class for every test, so each test
 * gets its own server, client and port. The constructor starts the server, points the client's
 * base URL at it through an environment variable and writes the upload file. Dispose stops the
 * server. Calls that fail by showing a dialog are wrapped in UserCloses.Dialogs, which returns the
 * call's result and lists the dialogs that were closed.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using PrivoMex;
using PrivoMexApi;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test signs in to its own stand-in server, started on a free port.
    /// </summary>
    public class WbConnectTests : IDisposable
    {
        /// <summary>
        /// Built fresh for each test, so documents and files stored in one test never leak into
        /// another.
        /// </summary>
        private readonly Server server = new Server("seed.json");
        private readonly WbConnect connect = new WbConnect();
        private readonly string file = Path.Combine(Path.GetTempPath(), "invoice.PDF");
        private readonly byte[] bytes = { 0x25, 0x50, 0x44, 0x46, 0x00, 0xff, 0x0d, 0x0a, 0x2d, 0x2d };

        public WbConnectTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the server can bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server.Start(port);
            // The variable is process-wide and is set again by each test, so client calls reach
            // this test's server.
            Environment.SetEnvironmentVariable("PRIVOMEX_URL", "http://127.0.0.1:" + port + "/api/v1");
            File.WriteAllBytes(file, bytes);
        }

        public void Dispose()
        {
            // In the unreachable-server test the server was already stopped, so Stop runs a second
            // time there.
            server.Stop();
        }

        private int Upload(int idDoc, string folder, string notes)
        {
            return connect.UploadDocuments(file, idDoc, folder, "Supplier", "2026-12-01", "2026-12-31", 120, notes, "invoice,december");
        }

        [Fact]
        public void SignInSelectsTheCompany()
        {
            Assert.True(connect.Authentification(true, "demo@example.com", "demo", "GLOBEX"));
            Assert.True(connect.IsCompanySelected());
            Assert.Equal(12, connect.GetCompanyId());
        }

        [Fact]
        public void SignInFailsOnAWrongPasswordOrAnUnknownCompany()
        {
            // A wrong password produces exactly one dialog and a false result.
            Assert.False(UserCloses.Dialogs(() => connect.Authentification(true, "demo@example.com", "wrong", "ACME"), out var closed));
            Assert.Single(closed);
            // Correct credentials still fail when the company identifier is unknown.
            Assert.False(UserCloses.Dialogs(() => connect.Authentification(true, "demo@example.com", "demo", "NOPE"), out closed));
            Assert.Single(closed);
            Assert.False(connect.IsCompanySelected());
        }

        [Fact]
        public void CompaniesAreListedAndLookedUp()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            Assert.Equal(new[] { "ACME", "GLOBEX", "INITECH" }, connect.GetCompanies().data.Select(c => c.identifier));
            Assert.Equal(13, connect.GetCompany("INITECH").id);
            // An unknown identifier yields 0 rather than an exception.
            Assert.Equal(0, connect.GetCompanyId("NOPE"));
        }

        [Fact]
        public void UploadWithoutFolderCarriesTheInvoice()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            int id = Upload(0, "", "first");
            CompanyDocument document = Assert.Single(server.Documents);
            Assert.Equal(id, document.id);
            Assert.Equal(0, document.status);
            Assert.Equal(new[] { "invoice", "december" }, document.keywords);
            Assert.Equal("Supplier", document.invoice.third_name);
            Assert.Equal("2026-12-31", document.invoice.due_date);
            Assert.Equal(120, document.invoice.amount);
            StoredFile stored = server.Files[document.file_uuid];
            Assert.Equal("invoice.PDF", stored.name);
            Assert.Equal(bytes, stored.bytes);
        }

        [Fact]
        public void UploadIntoAFolderCreatesItOnceAndFindsItAgain()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            int first = Upload(0, "Accountant", "first");
            int second = Upload(0, "Accountant", "second");
            OneFolder folder = Assert.Single(connect.GetFolderFromAccountant("Accountant").data);
            Assert.NotEqual(first, second);
            Assert.All(server.Documents, d => Assert.Equal(3, d.status));
            Assert.All(server.Documents, d => Assert.Equal(folder.id, d.folder_id));
            Assert.Empty(connect.GetFolderFromAccountant("Other").data);
        }

        [Fact]
        public void UploadWithAnExistingIdUpdatesItInPlace()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            int id = Upload(0, "", "first");
            Assert.Equal(id, Upload(id, "", "changed"));
            Assert.Equal("changed", Assert.Single(server.Documents).notes);
        }

        [Fact]
        public void UploadBeforeSignInSendsNothing()
        {
            // Not wrapped in Dialogs, so this path raises no dialog: it returns 0 and sends no
            // file.
            Assert.Equal(0, Upload(0, "", "first"));
            Assert.Empty(server.Files);
        }

        [Fact]
        public void AnUnreachableServerGivesAMessageAndNoResult()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            server.Stop();
            // With the server down, the upload returns 0 after a single dialog.
            Assert.Equal(0, UserCloses.Dialogs(() => Upload(0, "", "first"), out var closed));
            Assert.Single(closed);
            Assert.False(UserCloses.Dialogs(() => connect.Authentification(true, "demo@example.com", "demo", "ACME"), out closed));
            Assert.Single(closed);
        }

        [Fact]
        public void DocumentsOfStatusZeroAreThoseOfStatusThree()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            Upload(0, "", "status 0");
            int filed = Upload(0, "Accountant", "status 3");
            // Status 0 lists only the filed document, the same one that status 3 lists; the
            // unfiled upload appears in neither list.
            Assert.Equal(filed, Assert.Single(connect.GetDocuments(0).data).id);
            Assert.Equal(filed, Assert.Single(connect.GetDocuments(3).data).id);
        }

        [Fact]
        public void FoldersAreListedUnderAParent()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            // Parent 0 with an empty name gives the top level, and a name filters it; a child
            // parent with a null name lists its subfolders.
            Assert.Equal(new[] { 101, 102 }, connect.GetFolders(0, "").data.Select(f => f.id));
            Assert.Equal(103, Assert.Single(connect.GetFolders(102, null).data).id);
            Assert.Equal(102, Assert.Single(connect.GetFolders(0, "Purchases").data).id);
        }

        [Fact]
        public void SignOutEndsTheToken()
        {
            connect.Authentification(true, "demo@example.com", "demo", "ACME");
            Assert.True(connect.CloseSession());
            // After sign-out the old token is refused: the call returns null and shows one dialog.
            Assert.Null(UserCloses.Dialogs(() => connect.GetCompanies(), out var closed));
            Assert.Single(closed);
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PProConnect.Tests
{
    public class LibraryTests
    {
        /// <summary>
        /// Builds documents with sequence numbers 1 to iCount, barcode BARCODE plus the number, and
        /// content "page" plus the number in base64. The iBadDocument-th document gets content that
        /// isn't base64, and the default 0 marks none, since numbering starts at 1.
        /// </summary>
        private static DocumentData Documents(int iCount, int iBadDocument = 0)
        {
            DocumentData documents = new DocumentData();
            for (int i = 1; i <= iCount; i++)
            {
                string sContent = i == iBadDocument ? "not base64!" : Convert.ToBase64String(Encoding.UTF8.GetBytes("page " + i));
                documents.AddDocument("BARCODE" + i, i, "", "False", sContent);
            }
            return documents;
        }

        /// <summary>
        /// Sign-in and settings are both needed before an upload goes through, as the refusal test
        /// below shows.
        /// </summary>
        private static PProConnect SignedInWithSettings(string sUrl)
        {
            PProConnect connect = new PProConnect(sUrl, "1.0");
            Assert.True(connect.UserAuthenticate("OPERATOR1"));
            Assert.True(connect.GetSettings());
            return connect;
        }

        [Fact]
        public void SendRequestThroughTheComInterfaceAnswersThePing()
        {
            string sUrl = StandIn.Start(out _);
            _PProConnect com = new PProConnect();

            string sAnswer = com.SendRequest(sUrl, "1.0", "{'command':'ping'}");

            Assert.Equal("PASS", (string)JObject.Parse(sAnswer)["response"]);
        }

        [Fact]
        public void TestPingIsTrueWhenTheServiceAnswersAndFalseWhenItCannotBeReached()
        {
            Assert.True(new PProConnect(StandIn.Start(out _), "1.0").TestPing());
            // FreePort's port was just released, so nothing listens there and the ping fails.
            Assert.False(new PProConnect("http://127.0.0.1:" + StandIn.FreePort() + "/", "1.0").TestPing());
        }

        [Fact]
        public void RequestsAnswerFalseOrEmptyWhenTheServiceCannotBeReached()
        {
            PProConnect connect = SignedInWithSettings(StandIn.Start(out _));
            // The URL changes only after sign-in and settings have succeeded, so each failure
            // below comes from the unreachable service.
            connect.sLiveconnectURL = "http://127.0.0.1:" + StandIn.FreePort() + "/";

            // No scan batch can be reserved and no saveBatch can be sent.
            Assert.False(connect.SendDocumentData(Documents(1)));
            Assert.Equal("", connect.GetNextBatch());
            Assert.False(connect.GetSettings());
            Assert.False(connect.UserAuthenticate("OPERATOR1"));
        }

        [Fact]
        public void UserAuthenticateSignsInKnownUsersAndSignsTheirRequests()
        {
            string sUrl = StandIn.Start(out _);
            PProConnect first = new PProConnect(sUrl, "1.0");
            Assert.False(first.UserAuthenticate("NOBODY"));
            Assert.True(first.UserAuthenticate("OPERATOR1"));
            Assert.Equal("OPERATOR1", first.sUserId);
            Assert.True(first.GetSettings());

            // A second sign-in of the same user gets a new mcsp, so the first instance's tokens
            // are refused while the second's are accepted.
            PProConnect second = new PProConnect(sUrl, "1.0");
            Assert.True(second.UserAuthenticate("OPERATOR1"));
            Assert.False(first.GetSettings());
            Assert.True(second.GetSettings());
        }

        [Fact]
        public void GetSettingsFillsTheScanningSettings()
        {
            PProConnect connect = new PProConnect(StandIn.Start(out _), "1.0");

            Assert.True(connect.GetSettings());

            Assert.Equal(new[] { "INVOICE", "RECEIPT" }, connect.saMissingBarcodeSupport);
            Assert.Equal("C:\\Scans\\Import", connect.sBatchImportDirectory);
            Assert.Equal(new[] { "ACME", "GLOBEX" }, connect.saCompanyIdentifiers);
        }

        [Fact]
        public void GetNextBatchReservesANewNumberEachCall()
        {
            PProConnect connect = new PProConnect(StandIn.Start(out _), "1.0");

            Assert.NotEqual(connect.GetNextBatch(), connect.GetNextBatch());
        }

        [Fact]
        public void SendDocumentDataSendsBatchesOfBatchSizeUnderOneScanBatch()
        {
            string sUrl = StandIn.Start(out string sStore);
            PProConnect connect = SignedInWithSettings(sUrl);
            List<int> listProgress = new List<int>();

            Assert.True(connect.SendDocumentData(Documents(5), listProgress.Add));

            // The values fit sends of two documents each: 2 of 5 is 40, 4 of 5 is 80, and the last
            // document makes 100.
            Assert.Equal(new[] { 40, 80, 100 }, listProgress);
            // A single folder means every send went under the same scan batch number.
            string sBatchFolder = Assert.Single(Directory.GetDirectories(sStore));
            for (int i = 1; i <= 5; i++)
            {
                Assert.Equal("page " + i, File.ReadAllText(Path.Combine(sBatchFolder, i.ToString())));
                Assert.Equal("BARCODE" + i, (string)JObject.Parse(File.ReadAllText(Path.Combine(sBatchFolder, i + ".json")))["barcodeText"]);
            }
        }

        [Fact]
        public void SendDocumentDataRefusesBeforeSignInAndBeforeSettings()
        {
            string sUrl = StandIn.Start(out string sStore);
            PProConnect connect = new PProConnect(sUrl, "1.0");

            Assert.False(connect.SendDocumentData(Documents(1)));
            Assert.True(connect.UserAuthenticate("OPERATOR1"));
            Assert.False(connect.SendDocumentData(Documents(1)));
            // No batch folder means neither refused call saved anything.
            Assert.Empty(Directory.GetDirectories(sStore));
        }

        [Fact]
        public void SendDocumentDataKeepsTheScanBatchWhenABatchIsRefused()
        {
            string sUrl = StandIn.Start(out string sStore);
            PProConnect connect = SignedInWithSettings(sUrl);

            Assert.False(connect.SendDocumentData(Documents(3, iBadDocument: 3)));
            Assert.True(connect.SendDocumentData(Documents(3)));

            // The retry writes into the same single folder, so the scan batch reserved by the
            // failed call was kept, and document 3 now holds the good content.
            string sBatchFolder = Assert.Single(Directory.GetDirectories(sStore));
            Assert.Equal("page 3", File.ReadAllText(Path.Combine(sBatchFolder, "3")));
        }
    }
}

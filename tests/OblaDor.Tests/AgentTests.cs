/*
 * Exercises the agent end to end over HTTP. xUnit shares one Agent across the class through
 * IClassFixture and builds a new AgentTests for each test, so the constructor reconfigures that
 * shared agent before every test. Because the shared agent keeps its transaction history between
 * tests, each test uses its own request_id and transaction_no values. Tests that need a token, a
 * prepared data folder or a forced error code start a separate Agent and dispose it with using.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Xunit;

namespace OblaDor.Tests
{
    public sealed class AgentTests : IClassFixture<Agent>
    {
        /// <summary>
        /// A valid configuration with a hyphenated business number and a lowercase port. The agent
        /// reports them normalized, so 123-45-67890 comes back as 1234567890 and com7 as COM7.
        /// </summary>
        const string Configuration = """{"provider":"kovan","terminal_id":"1234567890","vpos_profile":{"business_number":"123-45-67890"},"port":"com3"}""";
        readonly Agent agent;

        public AgentTests(Agent agent)
        {
            this.agent = agent;
            // Configure must return 200 here, before any test body runs, so a failing
            // configuration fails every test in the class.
            Assert.Equal(200, agent.Send("/v1/device/configure", Configuration).Code);
        }

        [Fact]
        public void HealthIsReady()
        {
            JsonNode health = agent.Send("/health").Json;
            Assert.Equal("ready", (string)health["status"]);
            Assert.True((bool)health["device_info"]["vpos_running"]);
            Assert.Equal("success", (string)health["device_info"]["integrity_status"]);
        }

        [Fact]
        public void ConfigureIsSavedAndSetsTheToken()
        {
            // This test uses a separate agent because configuring with a token makes later
            // requests need it, which would lock out the shared fixture.
            Agent first = new Agent();
            JsonNode device;
            // Disposing kills this process before the restart, so the second agent can only know
            // the configuration it saved under DataDirectory.
            using (first)
            {
                var configured = first.Send("/v1/device/configure", Configuration.Replace("com3", "com7"), "secret");
                Assert.Equal(200, configured.Code);
                device = configured.Json["device_info"];
            }
            using Agent again = new Agent(first.DataDirectory, null);
            JsonNode saved = again.Send("/health", token: "secret").Json["device_info"];
            foreach (JsonNode info in new[] { device, saved })
            {
                Assert.Equal("1234567890", (string)info["terminal_id"]);
                Assert.Equal("1234567890", (string)info["business_number"]);
                Assert.Equal("COM7", (string)info["reader_port"]);
            }
            // Once a token is set, a request without it, or with a different one, gets 401.
            Assert.Equal(401, again.Send("/health").Code);
            Assert.Equal(401, again.Send("/health", token: "other").Code);
            string path = Path.Combine(first.DataDirectory, "agent-config.json");
            // Overwrites agent-config.json with as many zero bytes as it held. The test then
            // expects the constructor to throw HttpRequestException, which happens only when
            // /health never succeeds before the agent exits or the retries run out, so Dispose is
            // never reached.
            File.WriteAllBytes(path, new byte[File.ReadAllBytes(path).Length]);
            Assert.Throws<HttpRequestException>(() => new Agent(first.DataDirectory, null).Dispose());
        }

        [Fact]
        public void CardApprovalAnswersOncePerRequest()
        {
            const string payment = """{"request_id":"approve-1","transaction_no":"T-APPROVE-1","amount":1000}""";
            JsonNode approved = agent.Send("/v1/payments/approve", payment).Json;
            Assert.Equal("approved", (string)approved["status"]);
            Assert.NotEmpty((string)approved["approval_number"]);
            Assert.NotEmpty((string)approved["card_last4"]);
            Assert.StartsWith("data:image/bmp;base64,", (string)approved["signature_data_url"]);
            // Sending the same request_id again must return the first approval_number, not a
            // second approval.
            Assert.Equal((string)approved["approval_number"], (string)agent.Send("/v1/payments/approve", payment).Json["approval_number"]);
        }

        [Fact]
        public void CardCancelMarksTheOriginal()
        {
            string approval = (string)agent.Send("/v1/payments/approve",
                """{"request_id":"cancel-1","transaction_no":"T-CANCEL-1","amount":1000}""").Json["approval_number"];
            // The cancel has its own request_id and finds the original through the shared
            // transaction_no.
            JsonNode cancelled = agent.Send("/v1/payments/cancel",
                """{"request_id":"cancel-2","transaction_no":"T-CANCEL-1","amount":1000}""").Json;
            Assert.Equal("cancelled", (string)cancelled["status"]);
            // The original, looked up by approval number, must now report cancelled too.
            Assert.Equal("cancelled", (string)agent.Send("/v1/payments/lookup", $$"""{"approval_number":"{{approval}}"}""").Json["status"]);
            // A transaction_no with no approval is answered with the error code
            // ORIGINAL_NOT_FOUND.
            Assert.Equal("ORIGINAL_NOT_FOUND", (string)agent.Send("/v1/payments/cancel",
                """{"request_id":"cancel-3","transaction_no":"T-NONE","amount":1000}""").Json["code"]);
        }

        [Fact]
        public void CardCancelFindsRecentApprovalsAfterTheHistoryIsTrimmedTwice()
        {
            // Seeds a data folder with a terminal id and 2000 old transactions keyed old-0 to
            // old-1999, using PascalCase keys, before the agent starts on it.
            string data = Directory.CreateTempSubdirectory("kovan-agent-").FullName;
            File.WriteAllText(Path.Combine(data, "agent-config.json"), "{\"TerminalId\":\"1234567890\",\"Transactions\":{"
                + string.Join(",", Enumerable.Range(0, 2000).Select(i => $"\"old-{i}\":{{\"RequestId\":\"old-{i}\"}}")) + "}}");
            // The first approval trims the 2001 entries to 1500; 501 more trim them again.
            using Agent full = new Agent(data, null);
            // i runs from 0 to 501, giving 502 approvals: trim-0 is the first, and trim-1 to
            // trim-501 are the 501 more. The cancel then targets T-TRIM-501, approved after the
            // second trim.
            for (int i = 0; i <= 501; i++)
                full.Send("/v1/payments/approve", $$"""{"request_id":"trim-{{i}}","transaction_no":"T-TRIM-{{i}}","amount":1000}""");
            Assert.Equal("cancelled", (string)full.Send("/v1/payments/cancel",
                """{"request_id":"trim-cancel","transaction_no":"T-TRIM-501","amount":1000}""").Json["status"]);
        }

        [Theory]
        [InlineData("/v1/payments/lookup")]
        [InlineData("/v1/payments/reconcile")]
        public void LookupFindsByTransactionNo(string path)
        {
            // The route doubles as request_id and transaction_no, so the two theory rows never
            // collide in the shared agent.
            string approval = (string)agent.Send("/v1/payments/approve",
                $$"""{"request_id":"{{path}}","transaction_no":"{{path}}","amount":1000}""").Json["approval_number"];
            JsonNode found = agent.Send(path, $$"""{"transaction_no":"{{path}}"}""").Json;
            Assert.Equal("approved", (string)found["status"]);
            Assert.Equal(approval, (string)found["approval_number"]);
            // An unknown transaction_no is answered with a not_found status rather than an error
            // code.
            Assert.Equal("not_found", (string)agent.Send(path, """{"transaction_no":"T-UNKNOWN"}""").Json["status"]);
        }

        [Fact]
        public void CashReceiptIsIssuedOncePerRequest()
        {
            const string receipt = """{"request_id":"cash-receipt-0001","purpose":"consumer","identifier":"010-1234-5678","amount":5000}""";
            Assert.Equal("approved", (string)agent.Send("/v1/cash-receipts/approve", receipt).Json["status"]);
            // Reusing the request_id with the amount changed from 5000 to 6000 is answered with
            // REQUEST_CONFLICT instead of a second receipt.
            Assert.Equal("REQUEST_CONFLICT", (string)agent.Send("/v1/cash-receipts/approve", receipt.Replace("5000", "6000")).Json["code"]);
        }

        [Fact]
        public void CashReceiptCancelNeedsTheOriginal()
        {
            JsonNode issued = agent.Send("/v1/cash-receipts/approve",
                """{"request_id":"cash-receipt-0002","purpose":"consumer","identifier":"01012345678","amount":5000}""").Json;
            // This cancel names the original by approval number only, and the agent answers it
            // with 400.
            string cancel = $$"""{"request_id":"cash-receipt-0003","purpose":"consumer","identifier":"01012345678","amount":5000,"original_approval_number":"{{issued["approval_number"]}}"}""";
            Assert.Equal(400, agent.Send("/v1/cash-receipts/cancel", cancel).Code);
            // The only closing brace is replaced, appending original_approved_at, copied from the
            // issue answer, as the last field; with it the cancel succeeds.
            JsonNode cancelled = agent.Send("/v1/cash-receipts/cancel",
                cancel.Replace("}", $$""","original_approved_at":"{{issued["approved_at"]}}"}""")).Json;
            Assert.Equal("cancelled", (string)cancelled["status"]);
        }

        [Fact]
        public void RequestsNeedTheProtocolAndAKnownRoute()
        {
            // Without the X-TS-Payment-Protocol header even /health is refused with 401; an
            // unknown route gets 400.
            Assert.Equal(401, agent.Send("/health", protocol: false).Code);
            Assert.Equal(400, agent.Send("/v1/payments/refund", "{}").Code);
        }

        /// <summary>
        /// Each row differs from requests accepted elsewhere in this class: a 5-digit terminal id,
        /// a USB3 port, a business number of 123-45, amount parts of 500, 300 and 300 (1100) on an
        /// amount of 1000 with no transaction_no, purpose business or gift, and request_id
        /// cash-short instead of the cash-receipt-NNNN form.
        /// </summary>
        [Theory]
        [InlineData("/v1/device/configure", """{"provider":"kovan","terminal_id":"12345","vpos_profile":{"business_number":"1234567890"},"port":"COM3"}""")]
        [InlineData("/v1/device/configure", """{"provider":"kovan","terminal_id":"1234567890","vpos_profile":{"business_number":"1234567890"},"port":"USB3"}""")]
        [InlineData("/v1/device/configure", """{"provider":"kovan","terminal_id":"1234567890","vpos_profile":{"business_number":"123-45"},"port":"COM3"}""")]
        [InlineData("/v1/payments/approve", """{"request_id":"over-1","amount":1000,"vat_amount":500,"service_fee_amount":300,"tax_free_amount":300}""")]
        [InlineData("/v1/cash-receipts/approve", """{"request_id":"cash-receipt-0100","purpose":"business","identifier":"01012345678","amount":5000}""")]
        [InlineData("/v1/cash-receipts/approve", """{"request_id":"cash-receipt-0101","purpose":"gift","identifier":"01012345678","amount":5000}""")]
        [InlineData("/v1/cash-receipts/approve", """{"request_id":"cash-short","purpose":"consumer","identifier":"01012345678","amount":5000}""")]
        public void InvalidRequestsAnswer400(string path, string json)
        {
            Assert.Equal(400, agent.Send(path, json).Code);
        }

        [Theory]
        [InlineData("8324", "declined")]
        [InlineData("8003", "unknown")]
        public void VposErrorsAreNotApprovals(string error, string status)
        {
            using Agent failing = new Agent(null, error);
            failing.Send("/v1/device/configure", Configuration);
            Assert.Equal(status, (string)failing.Send("/v1/payments/approve",
                """{"request_id":"fail-1","transaction_no":"T-FAIL-1","amount":1000}""").Json["status"]);
            // Lookup must not find the transaction_no of the failed approval.
            Assert.Equal("not_found", (string)failing.Send("/v1/payments/lookup", """{"transaction_no":"T-FAIL-1"}""").Json["status"]);
            // A cash receipt under the same error must report the same status as the card payment.
            Assert.Equal(status, (string)failing.Send("/v1/cash-receipts/approve",
                """{"request_id":"cash-receipt-0200","purpose":"consumer","identifier":"01012345678","amount":5000}""").Json["status"]);
        }

        [Fact]
        public void UnreadableIcChipFallsBackOnlyWithoutTheCancelWindow()
        {
            using Agent failing = new Agent(null, "5003");
            // The replace targets the end of the business number and the closing brace of
            // vpos_profile, turning "123-45-67890"} into "123-45-67890","cancel_window":true}
            // inside vpos_profile.
            failing.Send("/v1/device/configure", Configuration.Replace("67890\"}", "67890\",\"cancel_window\":true}"));
            JsonNode declined = failing.Send("/v1/payments/approve",
                """{"request_id":"ic-1","transaction_no":"T-IC-1","amount":1000}""").Json;
            Assert.Equal("declined", (string)declined["status"]);
            // With cancel_window true, the error code is passed back as response_code and the
            // payment is declined.
            Assert.Equal("5003", (string)declined["response_code"]);
            // Reconfiguring the same agent with cancel_window false makes the same error end in an
            // approval with a number.
            failing.Send("/v1/device/configure", Configuration.Replace("67890\"}", "67890\",\"cancel_window\":false}"));
            JsonNode approved = failing.Send("/v1/payments/approve",
                """{"request_id":"ic-2","transaction_no":"T-IC-2","amount":1000}""").Json;
            Assert.Equal("approved", (string)approved["status"]);
            Assert.NotEmpty((string)approved["approval_number"]);
        }
    }
}

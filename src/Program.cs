/*
 * Runs a loopback-only HTTP/JSON agent that turns ERP requests into card-payment and cash-receipt
 * calls on a native terminal library, and keeps a local record of the results. Main builds the
 * serializer and loads the JSON config, then Run accepts connections and hands each one to
 * HandleClient on a thread-pool task. HandleClient parses one request, routes it by path, writes
 * one JSON response and closes the connection. Every route needs the protocol header and, once a
 * token hash is stored, a matching bearer token. PaymentLock serializes device calls and
 * ConfigLock guards the shared Config and its file; where both are held, PaymentLock is taken
 * first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace OblaDor
{
    /// <summary>
    /// Holds all agent state in static fields, so every request task shares one Config object and
    /// one serializer.
    /// </summary>
    internal sealed class Program
    {
        /// <summary>
        /// Reported in every response through Base.
        /// </summary>
        private const string AgentVersion = "1.3.0";
        /// <summary>
        /// Must match the request's X-TS-Payment-Protocol header exactly, and is echoed back in
        /// every response header.
        /// </summary>
        private const string ProtocolVersion = "1.0";
        /// <summary>
        /// Guards changes to Config and the writing of its file. NextSerial and ExecutePayment take
        /// it while already holding PaymentLock.
        /// </summary>
        private static readonly object ConfigLock = new object();
        /// <summary>
        /// Held for the whole of a payment or cash-receipt call, so only one device transaction
        /// runs at a time.
        /// </summary>
        private static readonly object PaymentLock = new object();
        /// <summary>
        /// Resolved once, when the type is initialized, so changing the environment variable later
        /// has no effect.
        /// </summary>
        private static readonly string DataDirectory = ResolveDataDirectory();
        private static readonly string ConfigPath = Path.Combine(DataDirectory, "agent-config.json");
        /// <summary>
        /// Assigned in Main before LoadConfig runs, because LoadConfig deserializes with it.
        /// </summary>
        private static JavaScriptSerializer Json;
        private static AgentConfig Config;
        /// <summary>
        /// Volatile because the Ctrl+C handler clears it on another thread while the accept loop
        /// reads it.
        /// </summary>
        private static volatile bool Running = true;

        private static string ResolveDataDirectory()
        {
            // The override is accepted only as an absolute path. A relative or blank value falls
            // back to the per-user local application data folder.
            string overridePath = Environment.GetEnvironmentVariable("TS_KOVAN_AGENT_DATA_DIR");
            if (!string.IsNullOrWhiteSpace(overridePath) && Path.IsPathRooted(overridePath)) return overridePath;
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TS Network ERP",
                "KovanAgent");
        }

        /// <summary>
        /// Exit codes: 99 for any startup or unhandled failure, and otherwise whatever Run returns
        /// (2 when the port cannot be bound, 0 after Ctrl+C).
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                Json = new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 };
                Config = LoadConfig();
                return Run(args);
            }
            catch (Exception error)
            {
                Console.Error.WriteLine(error.GetType().FullName);
                Console.Error.WriteLine(error.Message);
                return 99;
            }
        }

        private static int Run(string[] args)
        {
            int port = 17891;
            // The loop stops one short of the end, so a trailing "--port" with no value is
            // ignored. If the flag repeats, the last value wins.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "--port") int.TryParse(args[i + 1], out port);
            // A failed TryParse leaves port at 0, which this range check turns back into 17891.
            // Ports below 1024 are also replaced with the default.
            if (port < 1024 || port > 65535) port = 17891;

            Directory.CreateDirectory(DataDirectory);
            // Binds to loopback only, so the agent is reachable only from the same machine.
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                // Allows a backlog of 32 pending connections.
                listener.Start(32);
            }
            catch (SocketException)
            {
                return 2;
            }

            Console.CancelKeyPress += delegate(object sender, ConsoleCancelEventArgs eventArgs)
            {
                // Cancelling the event keeps the process alive so the loop can end normally.
                // Stopping the listener makes the blocked AcceptTcpClient throw.
                eventArgs.Cancel = true;
                Running = false;
                listener.Stop();
            };

            while (Running)
            {
                try
                {
                    TcpClient client = listener.AcceptTcpClient();
                    // Each client is served on its own task. The loop goes back to accepting at
                    // once, so requests can overlap; PaymentLock is what serializes device work.
                    Task.Run(delegate() { HandleClient(client); });
                }
                catch (SocketException)
                {
                    // A socket error while still running is ignored and the loop keeps accepting.
                    // Once Running is false, the error comes from Stop and ends the loop.
                    if (!Running) break;
                }
                catch
                {
                }
            }
            // Exit code 0 is reached only after the Ctrl+C handler has stopped the loop.
            return 0;
        }

        /// <summary>
        /// A missing file or a JSON null yields a fresh AgentConfig. Read and parse errors are
        /// rethrown as InvalidDataException, which Main reports with exit code 99.
        /// </summary>
        private static AgentConfig LoadConfig()
        {
            try
            {
                if (!File.Exists(ConfigPath)) return new AgentConfig();
                string raw = File.ReadAllText(ConfigPath, Encoding.UTF8);
                AgentConfig loaded = Json.Deserialize<AgentConfig>(raw);
                if (loaded == null) return new AgentConfig();
                // Older or hand-edited files may lack the map. It is rebuilt with a
                // case-insensitive comparer, so request ids that differ only in case share one
                // entry.
                if (loaded.Transactions == null)
                    loaded.Transactions = new Dictionary<string, TransactionRecord>(StringComparer.OrdinalIgnoreCase);
                return loaded;
            }
            catch (Exception error)
            {
                throw new InvalidDataException("KOVAN Agent 설정 파일을 읽지 못했습니다: " + ConfigPath, error);
            }
        }

        /// <summary>
        /// Writes the whole Config to a temporary file first, then replaces or moves it over the
        /// real file, so an interrupted write leaves the earlier file in place. The lock is
        /// reentrant, so callers already holding ConfigLock can call this.
        /// </summary>
        private static void SaveConfig()
        {
            lock (ConfigLock)
            {
                Directory.CreateDirectory(DataDirectory);
                string tempPath = ConfigPath + ".tmp";
                File.WriteAllText(tempPath, Json.Serialize(Config), new UTF8Encoding(false));
                // File.Replace needs the destination to exist, so the first save uses Move
                // instead.
                if (File.Exists(ConfigPath)) File.Replace(tempPath, ConfigPath, null);
                else File.Move(tempPath, ConfigPath);
            }
        }

        /// <summary>
        /// Serves exactly one request per connection. Exception types map to statuses:
        /// UnauthorizedAccessException to 401, InvalidDataException to 400, anything else to 500
        /// with a sanitized message.
        /// </summary>
        private static void HandleClient(TcpClient client)
        {
            using (client)
            {
                // A timeout of 150 seconds in each direction leaves room for a card transaction,
                // which blocks this task while the customer acts.
                client.ReceiveTimeout = 150000;
                client.SendTimeout = 150000;
                NetworkStream stream = client.GetStream();
                try
                {
                    HttpRequestData request = ReadRequest(stream);
                    Dictionary<string, object> response = Route(request);
                    WriteResponse(stream, 200, response);
                }
                catch (UnauthorizedAccessException error)
                {
                    WriteResponse(stream, 401, Error("UNAUTHORIZED", error.Message));
                }
                catch (InvalidDataException error)
                {
                    WriteResponse(stream, 400, Error("INVALID_REQUEST", error.Message));
                }
                catch (Exception error)
                {
                    WriteResponse(stream, 500, Error("AGENT_ERROR", SafeMessage(error)));
                }
            }
        }

        /// <summary>
        /// Reads up to 64 KiB until the blank line that ends the headers, then reads exactly
        /// Content-Length body bytes. Some of those bytes may already be in the header buffer. For
        /// example, with headerEnd 196 and 250 bytes read, the body starts at 200. With a
        /// Content-Length of 100, 50 bytes are copied and 50 more are read from the stream.
        /// </summary>
        private static HttpRequestData ReadRequest(NetworkStream stream)
        {
            byte[] initial = new byte[65536];
            int read = 0;
            int headerEnd = -1;
            while (read < initial.Length)
            {
                int count = stream.Read(initial, read, initial.Length - read);
                if (count <= 0) break;
                read += count;
                headerEnd = FindHeaderEnd(initial, read);
                if (headerEnd >= 0) break;
            }
            // Raised when the stream closes or 64 KiB fill up before a CRLFCRLF appears.
            if (headerEnd < 0) throw new InvalidDataException("HTTP 요청 헤더를 읽지 못했습니다.");

            string headerText = Encoding.ASCII.GetString(initial, 0, headerEnd);
            string[] lines = headerText.Split(new [] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) throw new InvalidDataException("HTTP 요청 형식이 올바르지 않습니다.");

            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                // Lines without a colon, or with a colon at position 0, are skipped. A repeated
                // header keeps its last value.
                if (colon <= 0) continue;
                headers[lines[i].Substring(0, colon).Trim()] = lines[i].Substring(colon + 1).Trim();
            }

            int contentLength = 0;
            // A missing or unparseable Content-Length is treated as 0, so no body is read.
            if (headers.ContainsKey("Content-Length")) int.TryParse(headers["Content-Length"], out contentLength);
            // Caps the body at 1 MiB, the same as the serializer's MaxJsonLength.
            if (contentLength < 0 || contentLength > 1024 * 1024) throw new InvalidDataException("요청 크기가 제한을 초과했습니다.");

            int bodyStart = headerEnd + 4;
            byte[] body = new byte[contentLength];
            int alreadyRead = Math.Min(contentLength, read - bodyStart);
            if (alreadyRead > 0) Buffer.BlockCopy(initial, bodyStart, body, 0, alreadyRead);
            int total = alreadyRead;
            while (total < contentLength)
            {
                int count = stream.Read(body, total, contentLength - total);
                if (count <= 0) break;
                total += count;
            }
            // A peer that closes early leaves total short, and the request is rejected instead of
            // being processed with a partial body.
            if (total != contentLength) throw new InvalidDataException("요청 본문을 모두 읽지 못했습니다.");
            return new HttpRequestData
            {
                Method = requestLine[0].ToUpperInvariant(),
                Path = requestLine[1].Split('?')[0],
                Headers = headers,
                Body = Encoding.UTF8.GetString(body)
            };
        }

        /// <summary>
        /// Returns the index of the first CR of the CRLFCRLF sequence, or -1. The caller adds 4 to
        /// reach the body.
        /// </summary>
        private static int FindHeaderEnd(byte[] buffer, int length)
        {
            for (int i = 0; i <= length - 4; i++)
                if (buffer[i] == 13 && buffer[i + 1] == 10 && buffer[i + 2] == 13 && buffer[i + 3] == 10) return i;
            return -1;
        }

        private static void WriteResponse(NetworkStream stream, int statusCode, Dictionary<string, object> payload)
        {
            byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(payload));
            // Only 200, 400 and 401 get their own reason text; any other code is labelled Internal
            // Server Error.
            string statusText = statusCode == 200 ? "OK" : statusCode == 400 ? "Bad Request" : statusCode == 401 ? "Unauthorized" : "Internal Server Error";
            string header = "HTTP/1.1 " + statusCode + " " + statusText + "\r\n"
                + "Content-Type: application/json; charset=utf-8\r\n"
                + "Content-Length: " + body.Length.ToString(CultureInfo.InvariantCulture) + "\r\n"
                + "X-TS-Payment-Protocol: " + ProtocolVersion + "\r\n"
                + "Cache-Control: no-store\r\n"
                + "Connection: close\r\n\r\n";
            byte[] headerBytes = Encoding.ASCII.GetBytes(header);
            stream.Write(headerBytes, 0, headerBytes.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Checks the protocol header and token before any route, so even /health needs both. Only
        /// GET /health is served without a body. Every other route needs POST and a JSON object
        /// body, and an empty body counts as an empty object.
        /// </summary>
        private static Dictionary<string, object> Route(HttpRequestData request)
        {
            string protocol;
            if (!request.Headers.TryGetValue("X-TS-Payment-Protocol", out protocol) || protocol != ProtocolVersion)
                throw new UnauthorizedAccessException("TS ERP 결제 프로토콜 헤더가 없습니다.");
            ValidateToken(request.Headers);

            if (request.Method == "GET" && request.Path == "/health") return Health();
            if (request.Method != "POST") throw new InvalidDataException("지원하지 않는 HTTP 메서드입니다.");
            Dictionary<string, object> input = string.IsNullOrWhiteSpace(request.Body)
                ? new Dictionary<string, object>()
                : Json.Deserialize<Dictionary<string, object>>(request.Body) ?? new Dictionary<string, object>();

            if (request.Path == "/v1/device/configure") return Configure(input, request.Headers);
            if (request.Path == "/v1/cash-receipts/approve") return ExecuteCashReceipt(input, false);
            if (request.Path == "/v1/cash-receipts/cancel") return ExecuteCashReceipt(input, true);
            if (request.Path == "/v1/payments/approve") return Approve(input);
            if (request.Path == "/v1/payments/cancel") return Cancel(input);
            // The lookup and reconcile paths do the same local search and make no device call.
            if (request.Path == "/v1/payments/lookup" || request.Path == "/v1/payments/reconcile") return Lookup(input);
            throw new InvalidDataException("지원하지 않는 Agent 경로입니다.");
        }

        /// <summary>
        /// Compares a SHA-256 hash of the bearer token with the stored hash. A missing or
        /// non-Bearer header is hashed as an empty token.
        /// </summary>
        private static void ValidateToken(Dictionary<string, string> headers)
        {
            // No stored hash means no token check, which lets the first Configure call through.
            if (string.IsNullOrEmpty(Config.AgentTokenHash)) return;
            string authorization;
            string token = headers.TryGetValue("Authorization", out authorization) && authorization.StartsWith("Bearer ", StringComparison.Ordinal)
                ? authorization.Substring(7) : string.Empty;
            string actual = TokenHash(token);
            if (!ConstantTimeEquals(Config.AgentTokenHash, actual))
                throw new UnauthorizedAccessException("KOVAN Agent 인증키가 일치하지 않습니다.");
        }

        /// <summary>
        /// Status is "ready" only when both the DLL and the terminal process are found.
        /// PaymentVerified changes only the message text.
        /// </summary>
        private static Dictionary<string, object> Health()
        {
            bool dllInstalled = KovanNative.IsDllInstalled();
            bool vposRunning = IsVposRunning();
            string status = dllInstalled && vposRunning ? "ready" : "error";
            string message;
            if (!dllInstalled) message = "C:\\KOVAN\\VPOS_Client.dll을 찾지 못했습니다. VPos PlusLite를 설치·업데이트해주세요.";
            else if (!vposRunning) message = "VPos PlusLite가 실행 중이 아닙니다. VPOS를 실행해주세요.";
            else if (!Config.PaymentVerified) message = "KOVAN DLL과 VPOS 실행 상태를 확인했습니다. 첫 실물카드 승인 후 거래 연동이 최종 확인됩니다.";
            else message = "KOVAN VPOS 승인 연동이 확인되었습니다.";

            Dictionary<string, object> response = Base(status, message);
            response["device_info"] = DeviceInfo(dllInstalled, vposRunning);
            return response;
        }

        /// <summary>
        /// Validates every field before anything is changed, so a rejected request leaves Config as
        /// it was. Saving then resets payment verification, which only the next successful card
        /// payment sets again.
        /// </summary>
        private static Dictionary<string, object> Configure(
            Dictionary<string, object> input,
            Dictionary<string, string> headers)
        {
            string provider = Text(input, "provider", 32).ToUpperInvariant();
            if (provider != "KOVAN") throw new InvalidDataException("KOVAN 설정만 이 Agent에 적용할 수 있습니다.");

            // Digits drops separators and cuts to 10 before the length check. For example,
            // "123-45-67890" becomes "1234567890", and an input with more than 10 digits is cut to
            // 10 and accepted.
            string terminal = Digits(Text(input, "terminal_id", 40), 10);
            if (terminal.Length != 10) throw new InvalidDataException("KOVAN 단말기 번호는 숫자 10자리여야 합니다.");
            Dictionary<string, object> profile = Object(input, "vpos_profile");
            string businessNumber = Digits(Text(profile, "business_number", 20), 10);
            if (businessNumber.Length != 10) throw new InvalidDataException("사업자번호는 숫자 10자리여야 합니다.");
            string port = Text(input, "port", 8).ToUpperInvariant();
            // For example, "com3" is uppercased to "COM3" and matches. "COM" or "COM1234" is
            // rejected.
            if (!Regex.IsMatch(port, "^COM[0-9]{1,3}$")) throw new InvalidDataException("리더기 통신포트는 COM3 형식으로 입력해주세요.");

            lock (ConfigLock)
            {
                Config.TerminalId = terminal;
                Config.MerchantId = Text(input, "merchant_id", 80).ToUpperInvariant();
                Config.BusinessNumber = businessNumber;
                Config.ReaderPort = port;
                Config.BaudRate = Integer(input, "baud_rate", 38400);
                Config.CancelWindow = Boolean(profile, "cancel_window", true);
                string authorization;
                // Stores the hash of the token that came with this request, so the same token
                // authorizes later calls. Without a Bearer header, the stored hash is left
                // unchanged.
                if (headers.TryGetValue("Authorization", out authorization)
                    && authorization.StartsWith("Bearer ", StringComparison.Ordinal))
                    Config.AgentTokenHash = TokenHash(authorization.Substring(7));
                Config.PaymentVerified = false;
                Config.LastVerifiedAt = string.Empty;
                SaveConfig();
            }
            // Reuses Health for the reply. When the status is ready, the message is replaced with
            // a saved-settings notice.
            Dictionary<string, object> response = Health();
            response["message"] = (string)response["status"] == "ready"
                ? "TS ERP KOVAN Agent 설정을 저장했습니다. VPOS 자체 가맹점·포트 설정은 KOVAN 화면에서 유지되며, 실제 승인으로 일치 여부를 확인합니다."
                : response["message"];
            return response;
        }

        /// <summary>
        /// Turns a cash-receipt request into the native call's fields. tcode is "41" or "42"
        /// depending on whether it is a cancellation. halbu is "00" for consumer or self, "01" for
        /// business, and "10"/"11" for the cancelling forms.
        /// </summary>
        internal static Dictionary<string, string> CashReceiptPlan(
            Dictionary<string, object> input,
            bool cancellation)
        {
            string purpose = Text(input, "purpose", 16);
            if (purpose != "consumer" && purpose != "business" && purpose != "self")
                throw new InvalidDataException("현금영수증 용도를 확인해주세요.");
            // The "self" purpose always uses the fixed identifier. Other purposes use up to 33
            // digits taken from the input.
            string identifier = purpose == "self" ? "0100001234" : Digits(Text(input, "identifier", 40), 33);
            // A cancellation with no identifier skips the check. Any identifier that is given is
            // always checked.
            if (!cancellation || identifier.Length > 0)
            {
                // Business identifiers must have exactly 10 digits. Others may have 10 or 11
                // digits, or 18 digits when they start with the fixed prefix.
                bool validIdentifier = purpose == "business"
                    ? identifier.Length == 10
                    : identifier.Length == 10 || identifier.Length == 11
                      || (identifier.Length == 18 && identifier.StartsWith("15442020"));
                if (!validIdentifier) throw new InvalidDataException("현금영수증 고객 식별번호를 확인해주세요.");
            }
            string originalDate = string.Empty;
            string originalApproval = Text(input, "original_approval_number", 12);
            if (cancellation)
            {
                DateTimeOffset originalAt;
                if (!DateTimeOffset.TryParse(Text(input, "original_approved_at", 50),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out originalAt)
                    || string.IsNullOrEmpty(originalApproval))
                    throw new InvalidDataException("원 현금영수증 승인일자와 승인번호가 필요합니다.");
                // The original approval time is converted to UTC+9 before being formatted as
                // yyMMdd, so an input with another offset can map to a different calendar day.
                originalDate = originalAt.ToOffset(TimeSpan.FromHours(9)).ToString("yyMMdd");
            }
            return new Dictionary<string, string>
            {
                { "tcode", cancellation ? "42" : "41" },
                { "halbu", cancellation ? (purpose == "business" ? "11" : "10") : (purpose == "business" ? "01" : "00") },
                { "idno", identifier },
                { "original_date", originalDate },
                { "original_approval", originalApproval }
            };
        }

        /// <summary>
        /// Hashes the request id with SHA-256 into a 64-character uppercase hex file name, so any
        /// id gives a fixed-length name with no path characters.
        /// </summary>
        private static string CashJournalPath(string requestId)
        {
            using (SHA256 sha = SHA256.Create())
            {
                string name = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(requestId))).Replace("-", "");
                return Path.Combine(DataDirectory, "cash-receipts", name + ".json");
            }
        }

        /// <summary>
        /// Uses the same temp-file-then-replace sequence as SaveConfig. The caller holds
        /// PaymentLock, which keeps writes to one journal from overlapping.
        /// </summary>
        private static void SaveCashReceipt(TransactionRecord record)
        {
            string path = CashJournalPath(record.RequestId);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".tmp";
            File.WriteAllText(temp, Json.Serialize(record), new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }

        /// <summary>
        /// Idempotent per request id. A journal file marked "unknown" is written before the device
        /// call, and is overwritten with the outcome afterwards. If the process dies mid-call, the
        /// pending record remains and a repeat of the request returns it rather than charging
        /// again.
        /// </summary>
        private static Dictionary<string, object> ExecuteCashReceipt(
            Dictionary<string, object> input,
            bool cancellation)
        {
            lock (PaymentLock)
            {
                string requestId = Text(input, "request_id", 80);
                // Request ids shorter than 16 characters are rejected.
                if (requestId.Length < 16) throw new InvalidDataException("현금영수증 요청번호가 없습니다.");
                string journalPath = CashJournalPath(requestId);
                TransactionRecord existing = File.Exists(journalPath)
                    ? Json.Deserialize<TransactionRecord>(File.ReadAllText(journalPath, Encoding.UTF8))
                    : null;
                if (existing != null)
                {
                    if (existing.TransactionKind != "cash_receipt")
                        return Error("REQUEST_CONFLICT", "다른 결제에서 사용된 요청번호입니다.");
                    // Replays are returned as stored only when amount and purpose match the first
                    // request. A mismatch returns a conflict error and makes no new device call.
                    if (existing.Amount != Money(input, "amount") || existing.ReceiptPurpose != Text(input, "purpose", 16))
                        return Error("REQUEST_CONFLICT", "기존 요청의 금액과 발급 용도가 다릅니다.");
                    return TransactionResponse(existing);
                }

                Dictionary<string, string> plan = CashReceiptPlan(input, cancellation);
                int amount = Money(input, "amount");
                int vat = Money(input, "vat_amount");
                // Money has already clamped both values to 0..999,999,999, so this rejects a zero
                // amount or VAT above the amount.
                if (amount < 1 || vat > amount) throw new InvalidDataException("현금영수증 금액을 확인해주세요.");
                // The readiness check comes after input validation, so bad input is reported even
                // when the device is not ready.
                EnsureReady();
                TransactionRecord journal = new TransactionRecord
                {
                    RequestId = requestId,
                    ErpTransactionNo = Text(input, "transaction_no", 80),
                    Amount = amount,
                    VatAmount = vat,
                    TransactionKind = "cash_receipt",
                    ReceiptPurpose = Text(input, "purpose", 16),
                    Status = "unknown",
                    ResponseMessage = "승인 여부 확인 필요",
                    ResponseCode = "PENDING",
                    ApprovedAt = KstNow(),
                    SignaturePath = string.Empty,
                    CardLast4 = string.Empty,
                    CardIssuer = string.Empty
                };
                SaveCashReceipt(journal);

                NativeResponse response;
                try
                {
                    response = KovanNative.Execute(
                        plan["tcode"], Config.TerminalId, amount, vat, 0, 0, 0,
                        plan["original_date"], plan["original_approval"], NextSerial(),
                        plan["idno"], plan["halbu"]);
                }
                catch (Exception)
                {
                    // Any exception from the native call returns the pending "unknown" journal as
                    // it was saved, leaving the outcome to be checked on the terminal.
                    return TransactionResponse(journal);
                }

                string code = CleanCode(response.ErrorCode);
                int approvedAmount;
                bool amountMatches = int.TryParse(response.Amount, out approvedAmount) && approvedAmount == amount;
                bool approved = response.ReturnCode == 0 && code == "0000" && amountMatches
                    && !string.IsNullOrWhiteSpace(response.ApprovalNumber);
                // Approved needs return code 0, code "0000", a matching amount and an approval
                // number. With return 0, "0000" and a matching amount but no approval number, the
                // result is "declined". "0000" with a different amount, codes 8002/8003, or any
                // nonzero return code give "unknown".
                journal.Status = approved
                    ? cancellation ? "cancelled" : "approved"
                    : response.ReturnCode == 0 && code != "8002" && code != "8003" && (code != "0000" || amountMatches)
                        ? "declined" : "unknown";
                journal.ResponseCode = code;
                journal.ResponseMessage = approved ? (cancellation ? "현금영수증 정상취소" : "현금영수증 정상발급")
                    : journal.Status == "unknown" ? "승인 여부를 VPOS 거래내역에서 확인해주세요." : "현금영수증이 거절되었습니다.";
                journal.ApprovalNumber = approved ? response.ApprovalNumber.Trim() : string.Empty;
                journal.TransactionDate = response.TransactionDate.Trim();
                journal.TransactionTime = response.TransactionTime.Trim();
                journal.VanReference = response.TransactionSerial.Trim();
                // The device's date and time replace the local timestamp only on approval. If they
                // do not parse, ApprovedAt becomes empty.
                if (approved) journal.ApprovedAt = KovanTimestamp(response.TransactionDate, response.TransactionTime);
                if (cancellation && approved) journal.CancelledAt = journal.ApprovedAt;
                SaveCashReceipt(journal);
                return TransactionResponse(journal);
            }
        }

        /// <summary>
        /// Card approval; shares every step with Cancel through ExecutePayment.
        /// </summary>
        private static Dictionary<string, object> Approve(Dictionary<string, object> input)
        {
            return ExecutePayment(input, false);
        }

        private static Dictionary<string, object> Cancel(Dictionary<string, object> input)
        {
            return ExecutePayment(input, true);
        }

        /// <summary>
        /// Only successful results are stored in Config.Transactions. A declined or failed attempt
        /// is returned without being recorded, so resending the same request id runs the device
        /// again, while a stored success is replayed unchanged.
        /// </summary>
        private static Dictionary<string, object> ExecutePayment(Dictionary<string, object> input, bool cancellation)
        {
            lock (PaymentLock)
            {
                EnsureReady();
                string requestId = Text(input, "request_id", 80);
                if (string.IsNullOrEmpty(requestId)) throw new InvalidDataException("요청번호가 없습니다.");
                TransactionRecord existing = FindByRequestId(requestId);
                if (existing != null) return TransactionResponse(existing);

                int amount = Money(input, "amount");
                int vat = Money(input, "vat_amount");
                int serviceFee = Money(input, "service_fee_amount");
                int taxFree = Money(input, "tax_free_amount");
                // Money clamps to this same ceiling, so in practice this mainly rejects a zero
                // amount.
                if (amount < 1 || amount > 999999999) throw new InvalidDataException("승인금액은 1원부터 999,999,999원까지 입력할 수 있습니다.");
                // For example, amount 10000 with VAT 909, service fee 0 and tax-free 0 passes,
                // while VAT 9000 with a service fee of 2000 fails.
                if (vat + serviceFee + taxFree > amount) throw new InvalidDataException("세금·봉사료·비과세 금액의 합계가 승인금액보다 큽니다.");
                // Months are clamped to 0..36, and a missing or non-numeric value means 0.
                int installmentMonths = Math.Max(0, Math.Min(36, Integer(input, "installment_months", 0)));
                string transactionNo = Text(input, "transaction_no", 80);
                string originalDate = string.Empty;
                string originalApproval = string.Empty;
                TransactionRecord original = null;
                if (cancellation)
                {
                    // The original is found by ERP number, VAN reference or approval number, and
                    // its stored date and approval number are sent with the cancellation.
                    original = FindTransaction(input);
                    if (original == null) return Error("ORIGINAL_NOT_FOUND", "원 승인거래를 로컬 KOVAN 기록에서 찾지 못했습니다.");
                    originalDate = original.TransactionDate;
                    originalApproval = original.ApprovalNumber;
                    if (string.IsNullOrEmpty(originalDate) || string.IsNullOrEmpty(originalApproval))
                        return Error("ORIGINAL_DATA_MISSING", "취소에 필요한 원거래일자 또는 승인번호가 없습니다.");
                }

                // One serial is taken for the request and reused by the fallback call below.
                string serial = NextSerial();
                NativeResponse response;
                try
                {
                    response = KovanNative.Execute(
                        cancellation ? "S1" : "S0",
                        Config.TerminalId,
                        amount, vat, serviceFee, taxFree, installmentMonths,
                        originalDate, originalApproval, serial, "", "");
                    // When an approval returns error "5003" and cancel_window is off, the same
                    // amounts and serial are resent once with code "S3". This compares the raw
                    // error code, not the cleaned one.
                    if (!cancellation && response.ReturnCode == 0 && response.ErrorCode == "5003" && !Config.CancelWindow)
                        response = KovanNative.Execute("S3", Config.TerminalId, amount, vat, serviceFee, taxFree,
                            installmentMonths, string.Empty, string.Empty, serial, "", "");
                }
                catch (DllNotFoundException)
                {
                    return Error("DLL_NOT_FOUND", "C:\\KOVAN\\VPOS_Client.dll을 찾지 못했습니다.");
                }
                catch (BadImageFormatException)
                {
                    return Error("DLL_BITNESS_MISMATCH", "VPOS_Client.dll 비트수가 KOVAN Agent와 맞지 않습니다. 32비트 DLL을 확인해주세요.");
                }
                catch (EntryPointNotFoundException)
                {
                    return Error("DLL_ENTRY_NOT_FOUND", "KovanAuthPlusTotal 함수를 찾지 못했습니다. VPOS를 최신 버전으로 업데이트해주세요.");
                }

                string code = CleanCode(response.ErrorCode);
                if (response.ReturnCode != 0)
                {
                    // A nonzero return code is an error from the library itself and produces an
                    // error response with "DLL_" plus the number.
                    return Error("DLL_" + response.ReturnCode.ToString(CultureInfo.InvariantCulture),
                        DllReturnMessage(response.ReturnCode));
                }
                if (code != "0000")
                {
                    // Codes 8002 and 8003 give "unknown" because the outcome has to be checked.
                    // Every other non-"0000" code is "declined". Neither is stored.
                    string status = code == "8002" || code == "8003" ? "unknown" : "declined";
                    Dictionary<string, object> failure = Base(status,
                        string.IsNullOrWhiteSpace(response.Message) ? ErrorCodeMessage(code) : response.Message);
                    failure["request_id"] = requestId;
                    failure["transaction_no"] = transactionNo;
                    failure["amount"] = amount;
                    failure["vat_amount"] = vat;
                    failure["response_code"] = code;
                    return failure;
                }

                // Keeps only digits, so a masked card number such as "1234-56**-****-7890" still
                // yields "7890" as the last four.
                string cardNumber = Digits(response.CardNumber, 19);
                string last4 = cardNumber.Length >= 4 ? cardNumber.Substring(cardNumber.Length - 4) : string.Empty;
                TransactionRecord record = new TransactionRecord
                {
                    RequestId = requestId,
                    ErpTransactionNo = transactionNo,
                    VanReference = string.IsNullOrWhiteSpace(response.TransactionSerial) ? serial.Trim() : response.TransactionSerial.Trim(),
                    ApprovalNumber = response.ApprovalNumber.Trim(),
                    TransactionDate = response.TransactionDate.Trim(),
                    TransactionTime = response.TransactionTime.Trim(),
                    Amount = amount,
                    VatAmount = vat,
                    TaxFreeAmount = taxFree,
                    ServiceFeeAmount = serviceFee,
                    InstallmentMonths = installmentMonths,
                    CardLast4 = last4,
                    CardIssuer = response.IssueCard.Trim(),
                    Status = cancellation ? "cancelled" : "approved",
                    ResponseCode = code,
                    ResponseMessage = string.IsNullOrWhiteSpace(response.Message)
                        ? (cancellation ? "정상취소" : "정상승인") : response.Message,
                    ApprovedAt = KovanTimestamp(response.TransactionDate, response.TransactionTime),
                    CancelledAt = cancellation ? KovanTimestamp(response.TransactionDate, response.TransactionTime) : string.Empty,
                    SignaturePath = cancellation ? string.Empty : response.SignPath.Trim()
                };
                // If the device date and time do not parse, the local time is used so the
                // timestamps are never empty.
                if (string.IsNullOrEmpty(record.ApprovedAt)) record.ApprovedAt = KstNow();
                if (cancellation && string.IsNullOrEmpty(record.CancelledAt)) record.CancelledAt = KstNow();

                lock (ConfigLock)
                {
                    // A cancellation is stored under its own request id. The original record keeps
                    // its entry, and the line below flips its status.
                    Config.Transactions[requestId] = record;
                    Config.PaymentVerified = true;
                    Config.LastVerifiedAt = KstNow();
                    // original is the same object held in the map, so this change is written by
                    // the SaveConfig call below.
                    if (original != null) original.Status = "cancelled";
                    TrimTransactions();
                    SaveConfig();
                }
                return TransactionResponse(record);
            }
        }

        /// <summary>
        /// Searches only the local card records, using FindTransaction's keys. Cash-receipt
        /// journals are not searched here.
        /// </summary>
        private static Dictionary<string, object> Lookup(Dictionary<string, object> input)
        {
            TransactionRecord record = FindTransaction(input);
            if (record == null)
            {
                Dictionary<string, object> missing = Base("not_found", "로컬 KOVAN 거래 기록에서 찾지 못했습니다.");
                missing["request_id"] = Text(input, "request_id", 80);
                return missing;
            }
            return TransactionResponse(record);
        }

        /// <summary>
        /// Maps a stored record to the response shape shared by approvals, cancellations, replays
        /// and lookups, and turns null fields into empty strings.
        /// </summary>
        private static Dictionary<string, object> TransactionResponse(TransactionRecord record)
        {
            Dictionary<string, object> response = Base(record.Status, record.ResponseMessage);
            response["request_id"] = record.RequestId ?? string.Empty;
            response["transaction_no"] = record.ErpTransactionNo ?? string.Empty;
            response["approval_number"] = record.ApprovalNumber ?? string.Empty;
            response["van_reference"] = record.VanReference ?? string.Empty;
            response["amount"] = record.Amount;
            response["vat_amount"] = record.VatAmount;
            // For example, last four "7890" becomes "**** **** **** 7890". No last four gives an
            // empty string.
            response["card_masked"] = string.IsNullOrEmpty(record.CardLast4) ? string.Empty : "**** **** **** " + record.CardLast4;
            response["card_last4"] = record.CardLast4 ?? string.Empty;
            response["card_issuer"] = record.CardIssuer ?? string.Empty;
            response["installment_months"] = record.InstallmentMonths;
            response["approved_at"] = record.ApprovedAt ?? string.Empty;
            response["cancelled_at"] = record.CancelledAt ?? string.Empty;
            response["response_code"] = record.ResponseCode ?? string.Empty;
            string signatureDataUrl = ReadSignatureDataUrl(record.SignaturePath);
            if (!string.IsNullOrEmpty(signatureDataUrl)) response["signature_data_url"] = signatureDataUrl;
            return response;
        }

        /// <summary>
        /// Returns a base64 data URL for an image file, or an empty string on any problem. Relative
        /// paths are taken under C:\KOVAN, paths starting with \\ are rejected, files must be 8
        /// bytes to 2 MiB, and the type is chosen from leading bytes.
        /// </summary>
        private static string ReadSignatureDataUrl(string rawPath)
        {
            if (string.IsNullOrWhiteSpace(rawPath)) return string.Empty;
            try
            {
                string candidate = Environment.ExpandEnvironmentVariables(rawPath.Trim().Trim('"'));
                string fullPath = Path.IsPathRooted(candidate)
                    ? Path.GetFullPath(candidate) : Path.GetFullPath(Path.Combine(@"C:\KOVAN", candidate));
                if (fullPath.StartsWith(@"\\", StringComparison.Ordinal) || !File.Exists(fullPath)) return string.Empty;
                FileInfo info = new FileInfo(fullPath);
                if (info.Length < 8 || info.Length > 2 * 1024 * 1024) return string.Empty;
                byte[] bytes = File.ReadAllBytes(fullPath);
                string mime = string.Empty;
                // Checks the standard file signatures of PNG, JPEG, BMP and GIF. Files with other
                // signatures are dropped.
                if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4e && bytes[3] == 0x47) mime = "image/png";
                else if (bytes.Length >= 3 && bytes[0] == 0xff && bytes[1] == 0xd8 && bytes[2] == 0xff) mime = "image/jpeg";
                else if (bytes.Length >= 2 && bytes[0] == 0x42 && bytes[1] == 0x4d) mime = "image/bmp";
                else if (bytes.Length >= 4 && bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x38) mime = "image/gif";
                if (string.IsNullOrEmpty(mime)) return string.Empty;
                return "data:" + mime + ";base64," + Convert.ToBase64String(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Every response starts here. The message is cleaned and cut to 240 characters, and is
        /// sent as both message and response_message.
        /// </summary>
        private static Dictionary<string, object> Base(string status, string message)
        {
            return new Dictionary<string, object>
            {
                { "status", status },
                { "provider", "KOVAN" },
                { "agent_version", AgentVersion },
                { "message", SafeText(message, 240) },
                { "response_message", SafeText(message, 240) }
            };
        }

        /// <summary>
        /// code and response_code carry the same value, so clients can read either field.
        /// </summary>
        private static Dictionary<string, object> Error(string code, string message)
        {
            Dictionary<string, object> response = Base("error", message);
            response["code"] = code;
            response["response_code"] = code;
            return response;
        }

        /// <summary>
        /// The three download and auth statuses all come from PaymentVerified. Only
        /// integrity_status depends on the DLL check.
        /// </summary>
        private static Dictionary<string, object> DeviceInfo(bool dllInstalled, bool vposRunning)
        {
            Dictionary<string, object> versions = new Dictionary<string, object>();
            // The DLL version is asked for only when the DLL is present.
            if (dllInstalled) versions["VPOS_Client.dll"] = KovanNative.DllVersion();
            string vposVersion = VposProcessVersion();
            return new Dictionary<string, object>
            {
                { "software_identifier", "#VPOSPLUSR0110" },
                { "software_version", vposVersion },
                { "terminal_id", Config.TerminalId ?? string.Empty },
                { "business_number", Config.BusinessNumber ?? string.Empty },
                { "reader_port", Config.ReaderPort ?? string.Empty },
                { "reader_type", "normal" },
                { "user_auth_status", Config.PaymentVerified ? "success" : "unverified" },
                { "integrity_status", dllInstalled ? "success" : "failed" },
                { "key_download_status", Config.PaymentVerified ? "success" : "unverified" },
                { "merchant_download_status", Config.PaymentVerified ? "success" : "unverified" },
                { "payment_verified", Config.PaymentVerified },
                { "last_verified_at", Config.LastVerifiedAt ?? string.Empty },
                { "vpos_running", vposRunning },
                { "dll_versions", versions },
                { "options", new Dictionary<string, object> { { "cancel_window", Config.CancelWindow } } }
            };
        }

        /// <summary>
        /// Throws InvalidDataException, so an agent that is not ready answers 400. It needs the
        /// DLL, a running terminal process and a saved 10-character terminal id.
        /// </summary>
        private static void EnsureReady()
        {
            if (!KovanNative.IsDllInstalled()) throw new InvalidDataException("C:\\KOVAN\\VPOS_Client.dll을 찾지 못했습니다.");
            if (!IsVposRunning()) throw new InvalidDataException("VPos PlusLite가 실행 중이 아닙니다.");
            if (string.IsNullOrEmpty(Config.TerminalId) || Config.TerminalId.Length != 10)
                throw new InvalidDataException("KOVAN 단말기 번호를 먼저 저장해주세요.");
        }

        /// <summary>
        /// Matches any process whose name contains "vpos" or starts with "kpos", ignoring case.
        /// Failure to list processes counts as not running.
        /// </summary>
        private static bool IsVposRunning()
        {
            try
            {
                return Process.GetProcesses().Any(delegate(Process process)
                {
                    string name = process.ProcessName ?? string.Empty;
                    return name.IndexOf("vpos", StringComparison.OrdinalIgnoreCase) >= 0
                        || name.StartsWith("kpos", StringComparison.OrdinalIgnoreCase);
                });
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the file version of the first "vpos" process whose main module can be read.
        /// Processes that deny access are skipped, and an empty string means none was found.
        /// </summary>
        private static string VposProcessVersion()
        {
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    string name = process.ProcessName ?? string.Empty;
                    if (name.IndexOf("vpos", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try { return process.MainModule.FileVersionInfo.FileVersion ?? string.Empty; }
                    catch { }
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Increments and saves the counter before returning, so each call uses a new value even if
        /// the process crashes afterwards. For example, counter 41 gives "000042" plus six spaces,
        /// a 12-character field, and 999999 wraps to 1.
        /// </summary>
        private static string NextSerial()
        {
            string serial;
            lock (ConfigLock)
            {
                Config.SerialCounter = Config.SerialCounter >= 999999 ? 1 : Config.SerialCounter + 1;
                SaveConfig();
                serial = Config.SerialCounter.ToString("000000", CultureInfo.InvariantCulture) + "      ";
            }
            return serial;
        }

        /// <summary>
        /// Exact key lookup, using whatever comparer the Transactions map was built with.
        /// </summary>
        private static TransactionRecord FindByRequestId(string requestId)
        {
            if (string.IsNullOrEmpty(requestId)) return null;
            TransactionRecord record;
            return Config.Transactions.TryGetValue(requestId, out record) ? record : null;
        }

        /// <summary>
        /// Matches on the ERP transaction number, the original number or the approval number,
        /// whichever are given. LastOrDefault picks the match that comes last in the map's order.
        /// If all three keys are empty, nothing matches.
        /// </summary>
        private static TransactionRecord FindTransaction(Dictionary<string, object> input)
        {
            string transactionNo = Text(input, "transaction_no", 80);
            string originalNo = Text(input, "original_transaction_no", 80);
            string approval = Text(input, "approval_number", 80);
            return Config.Transactions.Values.LastOrDefault(delegate(TransactionRecord item)
            {
                return (!string.IsNullOrEmpty(transactionNo) && (item.ErpTransactionNo == transactionNo || item.VanReference == transactionNo))
                    || (!string.IsNullOrEmpty(originalNo) && (item.ErpTransactionNo == originalNo || item.VanReference == originalNo))
                    || (!string.IsNullOrEmpty(approval) && item.ApprovalNumber == approval);
            });
        }

        /// <summary>
        /// Once the map holds more than 2000 entries, the oldest are removed so that 1500 remain.
        /// For example, 2001 entries means the first 501 keys are removed.
        /// </summary>
        private static void TrimTransactions()
        {
            if (Config.Transactions.Count <= 2000) return;
            List<string> keys = Config.Transactions.Keys.Take(Config.Transactions.Count - 1500).ToList();
            foreach (string key in keys) Config.Transactions.Remove(key);
            // Removal leaves free slots that the next entries would fill ahead of older ones: copy to keep the order.
            Config.Transactions = new Dictionary<string, TransactionRecord>(Config.Transactions, Config.Transactions.Comparer);
        }

        /// <summary>
        /// Joins a yyMMdd date and an HHmmss time into ISO 8601 with a fixed +09:00 offset. Input
        /// that does not parse gives an empty string, which callers replace or leave empty.
        /// </summary>
        private static string KovanTimestamp(string date, string time)
        {
            DateTime parsed;
            string raw = (date ?? string.Empty).Trim() + (time ?? string.Empty).Trim();
            if (DateTime.TryParseExact(raw, "yyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out parsed)) return parsed.ToString("yyyy-MM-dd'T'HH:mm:ss+09:00", CultureInfo.InvariantCulture);
            return string.Empty;
        }

        /// <summary>
        /// Uses the Windows "Korea Standard Time" zone and falls back to the machine's local zone
        /// when that id is missing. The offset is written as +hh:mm.
        /// </summary>
        private static string KstNow()
        {
            TimeZoneInfo timezone;
            try { timezone = TimeZoneInfo.FindSystemTimeZoneById("Korea Standard Time"); }
            catch { timezone = TimeZoneInfo.Local; }
            return TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, timezone).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a nested JSON object, or a new empty one when the key is missing or holds
        /// something else, so callers never get null.
        /// </summary>
        private static Dictionary<string, object> Object(Dictionary<string, object> input, string key)
        {
            object value;
            if (input == null || !input.TryGetValue(key, out value) || !(value is Dictionary<string, object>))
                return new Dictionary<string, object>();
            return (Dictionary<string, object>)value;
        }

        /// <summary>
        /// Converts any JSON value to text without control characters, cut to the maximum and
        /// trimmed. Missing and null both give an empty string.
        /// </summary>
        private static string Text(Dictionary<string, object> input, string key, int maximum)
        {
            object value;
            if (input == null || !input.TryGetValue(key, out value) || value == null) return string.Empty;
            return SafeText(Convert.ToString(value, CultureInfo.InvariantCulture), maximum);
        }

        private static int Integer(Dictionary<string, object> input, string key, int fallback)
        {
            int value;
            // Numbers are parsed with the invariant culture. Text such as "1.5" or "abc" falls
            // back.
            return int.TryParse(Text(input, key, 20), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : fallback;
        }

        private static int Money(Dictionary<string, object> input, string key)
        {
            // For example, "-5" gives 0, "2000000000" gives 999,999,999, and a missing key gives
            // 0.
            return Math.Max(0, Math.Min(999999999, Integer(input, key, 0)));
        }

        /// <summary>
        /// Accepts a JSON boolean or the text "true"/"false" in any case. Anything else gives the
        /// fallback.
        /// </summary>
        private static bool Boolean(Dictionary<string, object> input, string key, bool fallback)
        {
            object value;
            if (input == null || !input.TryGetValue(key, out value) || value == null) return fallback;
            if (value is bool) return (bool)value;
            bool parsed;
            return bool.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), out parsed) ? parsed : fallback;
        }

        private static string Digits(string value, int maximum)
        {
            // char.IsDigit also accepts non-ASCII Unicode decimal digits, not only 0-9.
            string digits = new string((value ?? string.Empty).Where(char.IsDigit).ToArray());
            return digits.Length > maximum ? digits.Substring(0, maximum) : digits;
        }

        /// <summary>
        /// Yields at most four characters, using SafeText with a limit of 4 before trimming.
        /// </summary>
        private static string CleanCode(string value)
        {
            value = SafeText(value, 4).Trim();
            return value.Length >= 4 ? value.Substring(0, 4) : value;
        }

        private static string SafeText(string value, int maximum)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder builder = new StringBuilder();
            foreach (char character in value)
            {
                // Tabs are kept and other control characters are dropped. The length check counts
                // only kept characters, and the final Trim can make the result shorter than the
                // maximum.
                if (!char.IsControl(character) || character == '\t') builder.Append(character);
                if (builder.Length >= maximum) break;
            }
            return builder.ToString().Trim();
        }

        /// <summary>
        /// Gives fixed messages for the two DLL load failures and otherwise passes on the exception
        /// message, cleaned and cut to 240 characters.
        /// </summary>
        private static string SafeMessage(Exception error)
        {
            if (error == null) return "KOVAN Agent 오류가 발생했습니다.";
            if (error is DllNotFoundException) return "C:\\KOVAN\\VPOS_Client.dll을 찾지 못했습니다.";
            if (error is BadImageFormatException) return "VPOS_Client.dll 비트수가 맞지 않습니다.";
            return SafeText(error.Message, 240);
        }

        /// <summary>
        /// Base64 of the SHA-256 of the UTF-8 token, always 44 characters. A null token is hashed
        /// as empty.
        /// </summary>
        private static string TokenHash(string token)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(token ?? string.Empty)));
            }
        }

        /// <summary>
        /// Walks the full length of the longer input and ORs every byte difference into result,
        /// with the length difference included. Unequal lengths therefore always fail, and the loop
        /// count depends only on the lengths.
        /// </summary>
        private static bool ConstantTimeEquals(string left, string right)
        {
            byte[] a = Encoding.UTF8.GetBytes(left ?? string.Empty);
            byte[] b = Encoding.UTF8.GetBytes(right ?? string.Empty);
            int result = a.Length ^ b.Length;
            for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
            {
                byte x = i < a.Length ? a[i] : (byte)0;
                byte y = i < b.Length ? b[i] : (byte)0;
                result |= x ^ y;
            }
            return result == 0;
        }

        /// <summary>
        /// Unknown return codes fall back to a generic message that contains the numeric code.
        /// </summary>
        private static string DllReturnMessage(int code)
        {
            Dictionary<int, string> messages = new Dictionary<int, string>
            {
                { -2, "VPOS 프로그램 통신 접속 실패" }, { -3, "VPOS 프로그램 통신 전송 실패" },
                { -4, "VPOS 프로그램 수신 준비 실패" }, { -5, "VPOS 프로그램 통신 수신 실패" },
                { -6, "거래구분 오류" }, { -7, "할부개월 오류" }, { -8, "취소 원거래일 오류" },
                { -9, "취소 원승인번호 오류" }, { -10, "거래일련번호 오류" }, { -12, "이미 다른 거래가 진행 중입니다." }
            };
            string message;
            return messages.TryGetValue(code, out message) ? message : "KOVAN DLL 처리 실패(" + code + ")";
        }

        /// <summary>
        /// The fallback message contains the raw code, so unlisted device codes still reach the
        /// client.
        /// </summary>
        private static string ErrorCodeMessage(string code)
        {
            Dictionary<string, string> messages = new Dictionary<string, string>
            {
                { "4001", "리더기 포트가 설정되지 않았습니다." }, { "4002", "무결성 점검에 실패했습니다." },
                { "4003", "요청 단말기번호와 VPOS 설정값이 다릅니다." }, { "4004", "리더기 포트를 열지 못했습니다." },
                { "4005", "VPOS 시리얼번호와 리더기 시리얼번호가 다르거나 리더기가 응답하지 않습니다." },
                { "4009", "사용자 인증에 실패했습니다." }, { "4010", "가맹점 다운로드에 실패했습니다." },
                { "4011", "키 다운로드에 실패했습니다." }, { "4012", "POS 요청 전문 오류입니다." },
                { "5001", "IC 카드 읽기에 실패했습니다." }, { "5002", "거래금액이 없습니다." },
                { "5003", "IC 카드 인식 불가로 폴백이 필요합니다." }, { "5004", "카드가 리더기에 삽입되어 있습니다." },
                { "5013", "리더기 연결이 끊어졌습니다." }, { "5019", "키 다운로드가 필요합니다." },
                { "7001", "KOVAN DLL 파일을 찾지 못했습니다." }, { "8001", "사용자가 거래를 중단했습니다." },
                { "8002", "리더기 판단 망취소가 발생했습니다. 거래 조회가 필요합니다." },
                { "8003", "승인 응답 미수신으로 망취소가 발생했습니다. 거래 조회가 필요합니다." },
                { "8324", "승인 서버에서 거래를 거절했습니다." }, { "8325", "이미 취소된 거래입니다." },
                { "8999", "간편결제 추가 정보가 필요합니다." }
            };
            string message;
            return messages.TryGetValue(code ?? string.Empty, out message)
                ? message : "KOVAN 거래가 승인되지 않았습니다. 응답코드 " + code;
        }

        /// <summary>
        /// Holds one parsed request: the uppercased method, the path without its query string,
        /// case-insensitive headers and the UTF-8 decoded body.
        /// </summary>
        private sealed class HttpRequestData
        {
            public string Method;
            public string Path;
            public Dictionary<string, string> Headers;
            public string Body;
        }
    }
}

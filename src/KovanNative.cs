/*
 * Wraps one payment function exported by a native DLL at a fixed path. Execute turns .NET strings
 * and integers into fixed-width code page 949 byte fields, calls the function while holding a
 * static lock, and decodes the returned buffers into a NativeResponse. Field builds each input,
 * OutputBuffer sizes each writable result buffer, and Decode trims each result back to text.
 * AgentConfig and TransactionRecord are plain property holders, and this file only gives them
 * defaults. IsDllInstalled and DllVersion look at the DLL file on disk without calling into it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace OblaDor
{
    internal sealed class AgentConfig
    {
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string BusinessNumber { get; set; }
        public string ReaderPort { get; set; }
        public int BaudRate { get; set; }
        public bool CancelWindow { get; set; }
        public string AgentTokenHash { get; set; }
        public bool PaymentVerified { get; set; }
        public string LastVerifiedAt { get; set; }
        public int SerialCounter { get; set; }
        public Dictionary<string, TransactionRecord> Transactions { get; set; }

        /// <summary>
        /// Every string property starts as empty rather than null, BaudRate starts at 38400 and
        /// CancelWindow starts true; PaymentVerified and SerialCounter keep their default false and
        /// zero.
        /// </summary>
        public AgentConfig()
        {
            TerminalId = string.Empty;
            MerchantId = string.Empty;
            BusinessNumber = string.Empty;
            ReaderPort = string.Empty;
            BaudRate = 38400;
            CancelWindow = true;
            AgentTokenHash = string.Empty;
            LastVerifiedAt = string.Empty;
            // Keys are compared with OrdinalIgnoreCase, so "ABC" and "abc" address the same
            // TransactionRecord.
            Transactions = new Dictionary<string, TransactionRecord>(StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class TransactionRecord
    {
        public string RequestId { get; set; }
        public string ErpTransactionNo { get; set; }
        public string VanReference { get; set; }
        public string ApprovalNumber { get; set; }
        public string TransactionDate { get; set; }
        public string TransactionTime { get; set; }
        public int Amount { get; set; }
        public int VatAmount { get; set; }
        public int TaxFreeAmount { get; set; }
        public int ServiceFeeAmount { get; set; }
        public int InstallmentMonths { get; set; }
        public string CardLast4 { get; set; }
        public string CardIssuer { get; set; }
        public string Status { get; set; }
        public string ResponseCode { get; set; }
        public string ResponseMessage { get; set; }
        public string ApprovedAt { get; set; }
        public string CancelledAt { get; set; }
        public string SignaturePath { get; set; }
        public string TransactionKind { get; set; }
        public string ReceiptPurpose { get; set; }
    }

    /// <summary>
    /// Every value except ReturnCode is text taken from an output buffer. Each one is cut at its
    /// first NUL, trimmed at the end and capped at a fixed width, so a field the native call never
    /// wrote comes back as an empty string.
    /// </summary>
    internal sealed class NativeResponse
    {
        public int ReturnCode;
        public string ErrorCode;
        public string CardNumber;
        public string Installment;
        public string Amount;
        public string TransactionDate;
        public string TransactionTime;
        public string ApprovalNumber;
        public string MerchantNumber;
        public string TransactionSerial;
        public string IssueCard;
        public string PurchaseCard;
        public string SignPath;
        public string Message;
    }

    internal static class KovanNative
    {
        /// <summary>
        /// DllImport resolves this absolute path on the first call to KovanAuthPlusTotal, so a
        /// missing or unloadable DLL surfaces as an exception from Execute rather than at startup.
        /// </summary>
        const string DllPath = @"C:\KOVAN\VPOS_Client.dll";
        /// <summary>
        /// Shared by every caller of Execute, so only one native call is in progress at a time
        /// across threads.
        /// </summary>
        static readonly object TransactionLock = new object();
        /// <summary>
        /// Used to encode the inputs and to decode the outputs, so both directions use the same
        /// byte layout for Korean text.
        /// </summary>
        static readonly Encoding KoreanEncoding = Encoding.GetEncoding(949);

        /// <summary>
        /// Each byte[] is passed as a pointer to its first element, and the native side writes
        /// results straight into the response arrays. No lengths are passed, so the input widths
        /// and output sizes set in Execute are all the callee has to go on.
        /// </summary>
        [DllImport(DllPath, CallingConvention = CallingConvention.StdCall, EntryPoint = "KovanAuthPlusTotal")]
        static extern int KovanAuthPlusTotal(
            byte[] tcode,
            byte[] tid,
            byte[] halbu,
            byte[] tamt,
            byte[] oriDate,
            byte[] oriAuthNo,
            byte[] transactionSerial,
            byte[] idno,
            byte[] amountFlag,
            byte[] taxAmount,
            byte[] serviceFeeAmount,
            byte[] taxFreeAmount,
            byte[] filler,
            byte[] pgDataFlag,
            byte[] pgDataLength,
            byte[] pgData,
            byte[] set1,
            byte[] set2,
            byte[] set3,
            byte[] responseTransactionType,
            byte[] responseErrorCode,
            byte[] responseCardNumber,
            byte[] responseInstallment,
            byte[] responseAmount,
            byte[] responseTransactionDate,
            byte[] responseTransactionTime,
            byte[] responseApprovalNumber,
            byte[] responseMerchantNumber,
            byte[] responseTransactionSerial,
            byte[] responseIssueCard,
            byte[] responsePurchaseCard,
            byte[] responseSignPath,
            byte[] responseMessage1,
            byte[] responseMessage2,
            byte[] responseMessage3,
            byte[] responseMessage4,
            byte[] responseFiller,
            byte[] responsePgDataLength,
            byte[] responsePgData,
            byte[] get1,
            byte[] get2,
            byte[] get3);

        /// <summary>
        /// Only checks that the file exists; it does not prove the DLL loads or exports the entry
        /// point.
        /// </summary>
        public static bool IsDllInstalled()
        {
            return File.Exists(DllPath);
        }

        public static string DllVersion()
        {
            if (!IsDllInstalled())
            {
                return string.Empty;
            }

            try
            {
                // Yields empty text when the version resource has no FileVersion, and the catch
                // does the same for any read error.
                return FileVersionInfo.GetVersionInfo(DllPath).FileVersion ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Widths count characters before encoding. Examples: Field("1500", 9, true) gives
        /// "000001500", Field("AB", 4, false) gives "AB  ", Field("12345", 3, true) gives "123",
        /// and null gives a field made only of padding. ASCII input yields exactly length bytes,
        /// but double-byte characters yield more.
        /// </summary>
        static byte[] Field(string value, int length, bool leftZero)
        {
            value = value ?? string.Empty;
            value = leftZero ? value.PadLeft(length, '0') : value.PadRight(length, ' ');
            if (value.Length > length)
            {
                value = value.Substring(0, length);
            }

            return KoreanEncoding.GetBytes(value);
        }

        /// <summary>
        /// The size is never below 1024 and always at least one more than the field width, so a
        /// value that fills its full width still ends in a zero byte. For example, 4 gives 1024 and
        /// 2048 gives 2049.
        /// </summary>
        static byte[] OutputBuffer(int minimumLength)
        {
            return new byte[Math.Max(1024, minimumLength + 1)];
        }

        /// <summary>
        /// Takes the text up to the first NUL, removes trailing spaces, CR, LF and tabs (leading
        /// spaces stay), then caps the result at maximumLength characters. A null array or an
        /// untouched zero-filled buffer decodes to an empty string.
        /// </summary>
        static string Decode(byte[] value, int maximumLength)
        {
            string text = KoreanEncoding.GetString(value ?? new byte[0]);
            int nul = text.IndexOf('\0');
            if (nul >= 0)
            {
                text = text.Substring(0, nul);
            }

            text = text.TrimEnd(' ', '\r', '\n', '\t');
            return text.Length <= maximumLength ? text : text.Substring(0, maximumLength);
        }

        /// <summary>
        /// All of the marshalling and the native call happen inside the lock, so concurrent callers
        /// queue here. The response is built whatever the return code is, and callers must check
        /// ReturnCode and ErrorCode themselves.
        /// </summary>
        public static NativeResponse Execute(string transactionCode, string terminalId, int amount, int vatAmount, int serviceFeeAmount, int taxFreeAmount, int installmentMonths, string originalDate, string originalApprovalNumber, string transactionSerial, string cashIdentifier = "", string cashHalbu = "")
        {
            lock (TransactionLock)
            {
                byte[] tcode = Field(transactionCode, 2, false);
                byte[] tid = Field(terminalId, 10, false);
                // A non-empty cashHalbu is used as it stands. Otherwise installmentMonths of zero
                // or less gives "00", 3 gives "03" and 12 gives "12".
                byte[] halbu = Field(string.IsNullOrEmpty(cashHalbu) ? (installmentMonths <= 0 ? "00" : installmentMonths.ToString("00")) : cashHalbu, 2, false);
                // Amounts are written as invariant-culture digits padded with leading zeros to
                // nine characters, so 15000 becomes "000015000".
                byte[] tamt = Field(amount.ToString(CultureInfo.InvariantCulture), 9, true);
                byte[] oriDate = Field(originalDate, 6, false);
                byte[] oriAuth = Field(originalApprovalNumber, 12, false);
                byte[] serial = Field(transactionSerial, 12, false);
                byte[] idno = Field(cashIdentifier, 33, false);
                // These fields carry no caller data: they are spaces of fixed width, except
                // pgDataLength, which is "000".
                byte[] flag = Field(string.Empty, 3, false);
                byte[] tax = Field(vatAmount.ToString(CultureInfo.InvariantCulture), 9, true);
                byte[] service = Field(serviceFeeAmount.ToString(CultureInfo.InvariantCulture), 9, true);
                byte[] freeTax = Field(taxFreeAmount.ToString(CultureInfo.InvariantCulture), 9, true);
                byte[] filler = Field(string.Empty, 100, false);
                byte[] pgDataFlag = Field(string.Empty, 2, false);
                byte[] pgDataLength = Field("0", 3, true);
                byte[] pgData = Field(string.Empty, 500, false);
                byte[] set1 = Field(string.Empty, 512, false);
                byte[] set2 = Field(string.Empty, 256, false);
                byte[] set3 = Field(string.Empty, 2048, false);

                // New arrays are zero-filled, so any output the native function leaves alone
                // decodes to an empty string.
                byte[] rTran = OutputBuffer(4);
                byte[] rError = OutputBuffer(4);
                byte[] rCard = OutputBuffer(18);
                byte[] rInstallment = OutputBuffer(2);
                byte[] rAmount = OutputBuffer(9);
                byte[] rDate = OutputBuffer(6);
                byte[] rTime = OutputBuffer(6);
                byte[] rApproval = OutputBuffer(12);
                byte[] rMerchant = OutputBuffer(15);
                byte[] rSerial = OutputBuffer(12);
                byte[] rIssue = OutputBuffer(30);
                byte[] rPurchase = OutputBuffer(30);
                byte[] rSign = OutputBuffer(50);
                byte[] rMessage1 = OutputBuffer(100);
                byte[] rMessage2 = OutputBuffer(100);
                byte[] rMessage3 = OutputBuffer(100);
                byte[] rMessage4 = OutputBuffer(100);
                byte[] rFiller = OutputBuffer(102);
                byte[] rPgDataLength = OutputBuffer(3);
                byte[] rPgData = OutputBuffer(500);
                byte[] get1 = OutputBuffer(512);
                byte[] get2 = OutputBuffer(256);
                byte[] get3 = OutputBuffer(2048);

                // The raw integer result is passed through uninterpreted; only the buffers listed
                // in the response below are decoded.
                int returnCode = KovanAuthPlusTotal(
                    tcode,
                    tid,
                    halbu,
                    tamt,
                    oriDate,
                    oriAuth,
                    serial,
                    idno,
                    flag,
                    tax,
                    service,
                    freeTax,
                    filler,
                    pgDataFlag,
                    pgDataLength,
                    pgData,
                    set1,
                    set2,
                    set3,
                    rTran,
                    rError,
                    rCard,
                    rInstallment,
                    rAmount,
                    rDate,
                    rTime,
                    rApproval,
                    rMerchant,
                    rSerial,
                    rIssue,
                    rPurchase,
                    rSign,
                    rMessage1,
                    rMessage2,
                    rMessage3,
                    rMessage4,
                    rFiller,
                    rPgDataLength,
                    rPgData,
                    get1,
                    get2,
                    get3);

                // Empty and whitespace-only message lines are dropped before joining. For example,
                // "A", "", "B", "" becomes "A / B", and four blank lines give an empty Message.
                string message = string.Join(" / ", new[]
                {
                    Decode(rMessage1, 100),
                    Decode(rMessage2, 100),
                    Decode(rMessage3, 100),
                    Decode(rMessage4, 100)
                }.Where(item => !string.IsNullOrWhiteSpace(item)).ToArray());

                // Each cap matches the width used when that buffer was sized, for example four
                // characters for ErrorCode and twelve for ApprovalNumber.
                return new NativeResponse
                {
                    ReturnCode = returnCode,
                    ErrorCode = Decode(rError, 4),
                    CardNumber = Decode(rCard, 18),
                    Installment = Decode(rInstallment, 2),
                    Amount = Decode(rAmount, 9),
                    TransactionDate = Decode(rDate, 6),
                    TransactionTime = Decode(rTime, 6),
                    ApprovalNumber = Decode(rApproval, 12),
                    MerchantNumber = Decode(rMerchant, 15),
                    TransactionSerial = Decode(rSerial, 12),
                    IssueCard = Decode(rIssue, 30),
                    PurchaseCard = Decode(rPurchase, 30),
                    SignPath = Decode(rSign, 50),
                    Message = message
                };
            }
        }
    }
}

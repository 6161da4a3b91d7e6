/*
 * Puts four card-terminal operations behind the DualConnector library. Each public method builds
 * an SAPacket with the local timestamp and an operation code, and sends it through
 * SendTerminalRequest. It then copies some fields of the reply into a Response.
 */
using System;
using DualConnector;
using Veltelix.DualConnectorDriverAdapter.Models;

namespace Veltelix.DualConnectorDriverAdapter
{
    public class DualConnectorAdapter : IDualConnectorAdapter
    {
        private const int PaymentOperation = 1;
        private const int CheckOperation = 26;
        private const int CancelSaleOperation = 29;
        private const int ZReportOperation = 59;

        /// <summary>
        /// Amount goes out as the integer's decimal digits. Rrn is read from ReferenceNumber, the
        /// same packet field that Refund sends its rrn argument in.
        /// </summary>
        public Response Pay(int amount)
        {
            var packetRequest = new SAPacket
            {
                TerminalDateTime = GetTerminalDateTime(),
                Amount = amount.ToString(),
                CurrencyCode = "643",
                OperationCode = PaymentOperation
            };

            var packetResponse = SendTerminalRequest(packetRequest);

            return new Response
            {
                Status = packetResponse.Status,
                Receipt = packetResponse.ReceiptData,
                Amount = packetResponse.Amount,
                Rrn = packetResponse.ReferenceNumber,
                TextResponse = packetResponse.TextResponse
            };
        }

        /// <summary>
        /// Links the cancellation to an earlier transaction through ReferenceNumber. Unlike Pay,
        /// the result leaves Rrn unset.
        /// </summary>
        public Response Refund(int amount, string rrn)
        {
            var packetRequest = new SAPacket
            {
                TerminalDateTime = GetTerminalDateTime(),
                Amount = amount.ToString(),
                ReferenceNumber = rrn,
                CurrencyCode = "643",
                OperationCode = CancelSaleOperation
            };

            var packetResponse = SendTerminalRequest(packetRequest);

            return new Response
            {
                Status = packetResponse.Status,
                Receipt = packetResponse.ReceiptData,
                Amount = packetResponse.Amount,
                TextResponse = packetResponse.TextResponse
            };
        }

        /// <summary>
        /// Sends only the timestamp and operation code, with no amount, currency or reference
        /// number.
        /// </summary>
        public Response CloseShift()
        {
            var packetRequest = new SAPacket
            {
                TerminalDateTime = GetTerminalDateTime(),
                OperationCode = ZReportOperation
            };

            var packetResponse = SendTerminalRequest(packetRequest);

            return new Response
            {
                Status = packetResponse.Status,
                Receipt = packetResponse.ReceiptData,
                TextResponse = packetResponse.TextResponse
            };
        }

        /// <summary>
        /// Same request shape as CloseShift; only the operation code differs.
        /// </summary>
        public Response CheckConnection()
        {
            var packetRequest = new SAPacket
            {
                TerminalDateTime = GetTerminalDateTime(),
                OperationCode = CheckOperation
            };

            var packetResponse = SendTerminalRequest(packetRequest);

            return new Response
            {
                Status = packetResponse.Status,
                Receipt = packetResponse.ReceiptData,
                TextResponse = packetResponse.TextResponse
            };
        }

        /// <summary>
        /// Opens a new DCLink for every call, which the using block disposes. The default timeout
        /// of 180000 ms is three minutes.
        /// </summary>
        private ISAPacket SendTerminalRequest(ISAPacket request, int maxTimeoutMs = 180000)
        {
            // Passed by ref, so Exchange can fill or replace this packet.
            ISAPacket packetResponse = new SAPacket();
            using (var terminal = new DCLink())
            {
                terminal.InitResources();
                // A nonzero ErrorCode after InitResources stops the call before Exchange and
                // reaches the caller as a plain Exception.
                if (terminal.ErrorCode != 0)
                {
                    throw new Exception("Failed to initialize terminal resources");
                }
                terminal.Exchange(ref request, ref packetResponse, maxTimeoutMs);
                // Skipped if Exchange throws, though the using block still disposes the link.
                terminal.FreeResources();
            }
            return packetResponse;
        }

        /// <summary>
        /// Returns a 14-digit local timestamp, year through seconds on a 24-hour clock, with no
        /// separators.
        /// </summary>
        private string GetTerminalDateTime()
        {
            var date = DateTime.Now;
            date = date.ToLocalTime();
            return date.ToString("yyyyMMddHHmmss");
        }
    }
}

/*
 * Defines the agent's local HTTP API with Nancy. Each route reads a JSON body through JsonHelper
 * where needed, calls a static controller or Application.Instance, and answers with JSON or a bare
 * status code. Most POST routes follow one pattern: deserialize, call, reply 204 No Content on
 * success, or log the exception and reply 500. Ticket printing instead runs in the background, the
 * booking-shift POST always answers with the current flag, and the X report route has no error
 * handling of its own.
 */
using System;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Nancy;
using Nancy.Extensions;
using Newtonsoft.Json;
using Veltelix.Booking.AgentService.Controllers;
using Veltelix.Booking.AgentService.Helpers;
using Veltelix.Booking.AgentService.Models;
using Veltelix.Booking.Core.Extensions;
using Veltelix.Booking.Core.Model.DTO;
using Veltelix.Booking.ReceiptPrintingService.Models;

namespace Veltelix.Booking.AgentService
{
    public class MainWebModule : NancyModule
    {
        public MainWebModule()
        {
            // Both this root route and /getBookingAgentStatus report the executing assembly's
            // version under "Running", so a client learns in one call that the agent answers and
            // which version it runs.
            Get["/"] = _ => Response.AsJson(new {Running = Assembly.GetExecutingAssembly().GetName().Version.ToString()});

            Get["/getBookingAgentStatus"] = _ => Response.AsJson(new { Running = Assembly.GetExecutingAssembly().GetName().Version.ToString() });

            Get["/getPrinters"] = _ =>
            {
                var result = PrintingController.GetPrinters();
                // Wrapping the value in an anonymous object gives a JSON body with a single
                // "result" property; most of the GET routes below use the same shape.
                return Response.AsJson(new {result});
            };

            Get["/getSelectedPrinter"] = _ =>
            {
                var result = PrintingController.GetSelectedPrinter();
                return Response.AsJson(new {result});
            };

            Get["/getUnprintedTicketCount"] = _ =>
            {
                var result = PrintingController.GetUnprintedTicketCount();
                return Response.AsJson(new {result});
            };

            Get["/useBookingShift"] = _ =>
            {
                var result = PrintingController.IsUsingBookingShiftRightNow();
                return Response.AsJson(new {result});
            };

            Post["/cancelPrinting"] = _ =>
            {
                PrintingController.CancelPrinting();
                // No result is reported; the route answers 204 whenever CancelPrinting returns
                // without throwing.
                return HttpStatusCode.NoContent;
            };

            Post["/printTickets"] = _ =>
            {
                GetTicketsForNativePrintingVM ticketsVM;
                try
                {
                    // A body that fails to parse is rethrown with a descriptive message and the
                    // parse error as inner exception, so the route itself returns nothing and
                    // Nancy's error handling builds the response.
                    ticketsVM = JsonHelper.Deserialize<GetTicketsForNativePrintingVM>(Request.Body.AsString());
                }
                catch (Exception ex)
                {
                    throw new Exception("PrintTickets has invalid argument, can't deserialize json", ex);
                }
                // A body that parses to null falls through to the 500 below without starting any
                // printing.
                if (ticketsVM != null)
                {
                    // Printing runs on a thread-pool task so the request returns at once; failures
                    // there appear only in the log and never in the response.
                    Task.Run(() =>
                    {
                        try
                        {
                            PrintingController.StartTicketPrinting(ticketsVM.Tickets);
                        }
                        catch (Exception ex)
                        {
                            Application.Instance.Logger.WriteException("StartTicketPrinting Error:", ex);
                        }
                    });
                    // 204 here means the job was handed off, not that any ticket was printed.
                    return HttpStatusCode.NoContent;
                }

                return HttpStatusCode.InternalServerError;
            };

            Post["/setConfig"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<SetConfigModel>(Request.Body.AsString());
                    PrintingController.SetBsoConfig(model);
                }
                catch (Exception ex)
                {
                    // Errors from both parsing and SetBsoConfig end up here, so a 500 does not say
                    // which step failed.
                    Application.Instance.Logger.WriteException("Can't set BSO config.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };
            
            Post["/useBookingShift"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<UseBookingShiftModel>(Request.Body.AsString());
                    // A body that parses to null makes model null, and the resulting exception is
                    // logged like any other failure.
                    PrintingController.SetBookingShiftSetting(model.UseBookingShift);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't set useBookingShift flag.", ex);
                }
                // Answers with the flag as it stands after the attempt instead of a status code,
                // so after a failed update the client receives the unchanged value and can compare
                // it with what it sent.
                return PrintingController.IsUsingBookingShiftRightNow();
            };

            Post["/setPrinter"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<SetPrinterModel>(Request.Body.AsString());
                    // As with the other setters, a body that parses to null reaches the catch
                    // through the null model and yields 500.
                    PrintingController.SetPrinter(model.PrinterName);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't change printer.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/setToken"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<SetTokenModel>(Request.Body.AsString());
                    PrintingController.SetToken(model.Token);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't set token.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            // TokenIsset is read directly, so this route itself has no error handling.
            Get["/tokenIsset"] = _ => Response.AsJson(new { result = PrintingController.TokenIsset });

            Get["/agent/port"] = _ =>
            {
                // The port is chosen by the scheme this request arrived on: a call over https
                // answers 14973, any other scheme answers 14972. Lowercasing lets "HTTPS" in any
                // case match.
                var port = Request.Url.Scheme.ToLower() == "https" ? 14973 : 14972;
                return Response.AsJson(new {result = port});
            };

            Get["/agent/status"] = _ => Response.AsJson(new { result = Application.Instance.SchemeSharingAgentAgentStatus });

            Get["/heartbeat"] = _ => Response.AsJson(new {result = StateSynchronizationController.Heartbeat()});

            Get["/self-diagnosis"] = _ => Response.AsJson(new {result = SelfDiagnosisController.InitSelfCheck()});

            // ToString sends the status as its text form, not as a number.
            Get["/receiptService/status"] = _ => Response.AsJson(new { result = Application.Instance.ReceiptPrintingServiceStatus.ToString() });

            // Unlike the other GET routes, the session info is serialized as it comes back,
            // without a "result" wrapper.
            Get["/receiptService/operatorSessionInfo"] = _ => Response.AsJson(ReceiptPrintingController.GetOperatorSessionInfo());

            Post["/receiptService/start"] = _ =>
            {
                try
                {
                    ReceiptPrintingController.StartService();
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't start service.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/operatorLogin"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<OperatorLoginModel>(Request.Body.AsString());
                    // The parsed login model goes to the controller as a whole; any parse or login
                    // error gives 500.
                    ReceiptPrintingController.OperatorLogin(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't login operator.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/openShift"] = _ =>
            {
                try
                {
                    ReceiptPrintingController.OpenShift();
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't open shift.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/closeShift"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<CloseShiftModel>(Request.Body.AsString());
                    // Closing the shift takes a body here, while opening it above does not.
                    ReceiptPrintingController.CloseShift(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't close shift.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/printSellReceipt"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<OrderReceiptModel>(Request.Body.AsString());
                    // Sell, return and last-receipt routes all read the same OrderReceiptModel and
                    // differ only in the controller method they call.
                    ReceiptPrintingController.PrintSellReceipt(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't print receipt.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/printReturnReceipt"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<OrderReceiptModel>(Request.Body.AsString());
                    ReceiptPrintingController.PrintReturnReceipt(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't return receipt.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/printXReport"] = _ =>
            {
                // With no try/catch, any exception from PrintXReport reaches Nancy's error
                // handling instead of being logged here and turned into 500.
                ReceiptPrintingController.PrintXReport();
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/setCashIncome"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<CashSumModel>(Request.Body.AsString());
                    // Income and outcome share CashSumModel; only the controller method differs.
                    ReceiptPrintingController.SetCashIncome(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't set cash income.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/setCashOutcome"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<CashSumModel>(Request.Body.AsString());
                    ReceiptPrintingController.SetCashOutcome(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't set cash outcome.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/printLastReceipt"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<OrderReceiptModel>(Request.Body.AsString());
                    ReceiptPrintingController.PrintLastReceipt(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't print last receipt.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };

            Post["/receiptService/printSellCorrectionReceipt"] = _ =>
            {
                try
                {
                    var model = JsonHelper.Deserialize<SellCorrectionReceiptModel>(Request.Body.AsString());
                    // Correction receipts use their own model, SellCorrectionReceiptModel, rather
                    // than OrderReceiptModel.
                    ReceiptPrintingController.PrintSellCorrectionReceipt(model);
                }
                catch (Exception ex)
                {
                    Application.Instance.Logger.WriteException("Can't print correction receipt.", ex);
                    return HttpStatusCode.InternalServerError;
                }
                return HttpStatusCode.NoContent;
            };
        }
    }
}

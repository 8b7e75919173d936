/*
 * Runs one request per process run: Main hands off to RequestProcessor, which reads a
 * CommandRequest through StandardIO, takes a per-device CommandLock, and routes the command to a
 * handler. Each handler parses its own part of request.Data and calls a device, scanner or
 * connector class. It then writes a JSON reply through StandardIO: either a
 * CommandWithDataResponse with Success true, or a CommandResponse from RespondWithError carrying a
 * numeric error code and a message. Exceptions from devices and connectors are mapped to ErrorCode
 * values rather than left to escape, so the caller reads a structured failure instead of a crash.
 */
using System;
using SybeZo.DeskLink.Connecters;
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization;

namespace SybeZo.DeskLink
{
    internal class Program
    {
        public static void Main(string[] args)
        {
            RequestProcessor.ProcessRequest();
        }
    }

    /// <summary>
    /// Turns a single request into a response; every early failure path calls RespondWithError and
    /// returns, so later steps can rely on a non-null request.
    /// </summary>
    static class RequestProcessor
    {
        public static void ProcessRequest()
        {
            CommandRequest request = null;

            try
            {
                // A SerializationException means the input could not be read as a request and is
                // reported as InvalidRequest; any other read failure becomes GeneralError.
                request = FetchRequest();
            }
            catch (SerializationException)
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }
            catch (Exception)
            {
                RespondWithError(ErrorCode.GeneralError);
                return;
            }

            // A read that completes but yields no object is answered the same way as an unreadable
            // one.
            if (request == null)
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            // The lock is tried without waiting, so a second process asking for the same device
            // gets Busy at once instead of queueing. Commands that use no device, such as
            // GetVersion, succeed here with a null lock.
            if (!CommandLock.TryAcquire(request.Command, out var commandLock))
            {
                RespondWithError(ErrorCode.Busy);
                return;
            }

            // Disposing releases the device lock only after the handler has written its response;
            // a null lock from a device-free command is skipped by using.
            using (commandLock)
            {
                Dispatch(request);
            }
        }

        /// <summary>
        /// Routes by command value; any value without a branch here is answered with
        /// UnsupportedCommand.
        /// </summary>
        static void Dispatch(CommandRequest request)
        {
            if (request.Command == Command.GetVersion)
            {
                RespondToGetVersion();
            }
            else if (request.Command == Command.ReadCard)
            {
                RespondToReadCard(request);
            }
            else if (request.Command == Command.AppConnect)
            {
                RespondToAppConnect(request);
            }
            else if (request.Command == Command.ListScanDevices)
            {
                RespondToListScanDevices();
            }
            else if (request.Command == Command.ScanDocument)
            {
                RespondToScanDocument(request);
            }
            else
            {
                RespondWithError(ErrorCode.UnsupportedCommand);
            }
        }

        public static void RespondToGetVersion()
        {
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var response = new CommandWithDataResponse<GetVersionCommandData>()
            {
                Success = true,
                Data = new GetVersionCommandData
                {
                    Version = version.ToString()
                }
            };

            StandardIO.Write(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Reads the include_full_data flag first, then reads the card through IdCardManager, which
        /// is told whether to return the full data set.
        /// </summary>
        public static void RespondToReadCard(CommandRequest request)
        {
            IdCardData data = null;
            bool includeFullData = false;

            try
            {
                // A null request gives false; any exception while reading the flag is reported as
                // InvalidRequest before the card reader is touched.
                includeFullData = request != null && request.Data["include_full_data"].Value<bool>();
            }
            catch
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            try
            {
                // IdCardException maps to IdCardReadError; any other exception from the reader
                // maps to GeneralError.
                var idCardManager = new IdCardManager(includeFullData);
                data = idCardManager.ReadCard();
            }
            catch (IdCardException)
            {
                RespondWithError(ErrorCode.IdCardReadError);
                return;
            }
            catch (Exception)
            {
                RespondWithError(ErrorCode.GeneralError);
                return;
            }

            // A reader that returns no data without throwing is still reported as a card read
            // failure, never as an empty success.
            if (data == null)
            {
                RespondWithError(ErrorCode.IdCardReadError);
                return;
            }

            var response = new CommandWithDataResponse<IdCardData>()
            {
                Success = true,
                Data = data
            };

            StandardIO.Write(JsonConvert.SerializeObject(response));
        }

        public static void RespondToListScanDevices()
        {
            ScanDeviceData[] devices;

            try
            {
                // Listing failures thrown as ScanDeviceException become ScanDeviceListError; on
                // success the returned array is sent as Data unchanged.
                devices = new ScanDeviceManager().ListDevices();
            }
            catch (ScanDeviceException)
            {
                RespondWithError(ErrorCode.ScanDeviceListError);
                return;
            }
            catch (Exception)
            {
                RespondWithError(ErrorCode.GeneralError);
                return;
            }

            var response = new CommandWithDataResponse<ScanDeviceData[]>()
            {
                Success = true,
                Data = devices
            };

            StandardIO.Write(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Parses the whole Data object as scan options, requires an upload target, scans, merges
        /// pages when asked, uploads, and reports page count, size and etag.
        /// </summary>
        public static void RespondToScanDocument(CommandRequest request)
        {
            ScanDocumentRequestData scanRequest = null;

            try
            {
                // A null request or Data leaves scanRequest null, which the next check rejects; a
                // Data object that cannot be converted throws and is rejected here.
                scanRequest = request?.Data?.ToObject<ScanDocumentRequestData>();
            }
            catch
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            // The upload needs both a URL and a MIME type, so a request missing either is rejected
            // before the scanner is opened.
            if (scanRequest == null || scanRequest.Upload?.Url == null || scanRequest.Upload.MimeType == null)
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            List<MemoryStream> pages = null;
            MemoryStream document = null;

            // A null DeviceName is logged as default, giving for example "device default show_ui
            // True multipage False".
            ScanLog.Write("scan_document received, device " + (scanRequest.DeviceName ?? "default") + " show_ui " + scanRequest.ShowUi.ToString() + " multipage " + scanRequest.Multipage.ToString());

            try
            {
                pages = new DocumentScanner().Scan(scanRequest);
                // With Multipage set, all pages are merged into one PDF; otherwise only the first
                // scanned page is uploaded.
                document = scanRequest.Multipage ? DocumentScanner.BuildPdf(pages) : pages[0];

                // The upload happens before any response is written, so a failed upload yields
                // ScanUploadFailed and no success message; the returned etag is passed back in the
                // result.
                var etag = ScanUploader.Upload(scanRequest.Upload, document);

                var response = new CommandWithDataResponse<ScanResultData>()
                {
                    Success = true,
                    Data = new ScanResultData
                    {
                        PageCount = pages.Count,
                        Bytes = document.Length,
                        MimeType = scanRequest.Upload.MimeType,
                        Etag = etag
                    }
                };

                StandardIO.Write(JsonConvert.SerializeObject(response));
            }
            catch (ScanDeviceNotFoundException)
            {
                // Each scan exception type maps to its own error code; the final Exception handler
                // takes any other failure as GeneralError.
                RespondWithError(ErrorCode.ScanDeviceNotFound);
            }
            catch (ScanCanceledException)
            {
                RespondWithError(ErrorCode.ScanCanceled);
            }
            catch (ScanUploadException)
            {
                RespondWithError(ErrorCode.ScanUploadFailed);
            }
            catch (ScanException)
            {
                RespondWithError(ErrorCode.ScanFailed);
            }
            catch (Exception)
            {
                RespondWithError(ErrorCode.GeneralError);
            }
            finally
            {
                // Cleanup runs on success and failure alike; pages is still null when Scan threw,
                // so only streams that were created get disposed.
                if (pages != null)
                {
                    DocumentScanner.DisposeAll(pages);
                }

                document?.Dispose();
            }
        }

        /// <summary>
        /// Reads the app name, builds its connector, and passes the request's data and settings
        /// objects to Connect; the success response carries no data.
        /// </summary>
        public static void RespondToAppConnect(CommandRequest request)
        {
            SupportedConnectors? app;

            try
            {
                var serializer = new JsonSerializer();
                // The converter accepts snake_case member names and, because of its second
                // argument, integer values as well, so "app" may be a name or a number.
                serializer.Converters.Add(new StringEnumConverter(new SnakeCaseNamingStrategy(), true));
                app = request?.Data["app"]?.ToObject<SupportedConnectors?>(serializer);
            }
            catch
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            // A missing or null app value ends up null here and is rejected as InvalidRequest.
            if (app == null)
            {
                RespondWithError(ErrorCode.InvalidRequest);
                return;
            }

            IConnector connector;

            try
            {
                // A parsed app value for which no connector can be built is reported as
                // UnsupportedCommand, not as an invalid request.
                connector = ConnectorFactory.Make((SupportedConnectors)app);
            }
            catch
            {
                RespondWithError(ErrorCode.UnsupportedCommand);
                return;
            }

            try
            {
                // Absent data or settings are replaced by empty objects, so Connect never receives
                // null for either.
                connector.Connect(request?.Data["data"]?.Value<JObject>() ?? new JObject(), request?.Data["settings"]?.Value<JObject>() ?? new JObject());
            }
            catch (ConnectorInvalidClientIdException)
            {
                RespondWithError(ErrorCode.ClientIdNotFound);
                return;
            }
            catch (ConnectorInvalidDataException)
            {
                RespondWithError(ErrorCode.ClientDataInvalid);
                return;
            }
            catch (FileNotFoundException)
            {
                // A missing file and a Win32Exception are both reported to the user as
                // AppNotFound.
                RespondWithError(ErrorCode.AppNotFound);
                return;
            }
            catch (Win32Exception)
            {
                RespondWithError(ErrorCode.AppNotFound);
                return;
            }
            catch (Exception)
            {
                RespondWithError(ErrorCode.GeneralError);
                return;
            }

            // The type argument only fixes the response shape; Data stays unset, so success is
            // signalled by Success alone.
            var response = new CommandWithDataResponse<IdCardData>()
            {
                Success = true
            };

            StandardIO.Write(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Writes a failure response; when no message is given, a default is picked from errorCode,
        /// and a code with no case below is sent with a null message.
        /// </summary>
        public static void RespondWithError(ErrorCode errorCode, string errorMessage = null)
        {
            if (errorMessage == null)
            {
                switch (errorCode)
                {
                    case ErrorCode.Busy:
                        errorMessage = "Invent DeskLink is busy with another request that uses the same device";
                        break;
                    case ErrorCode.InvalidRequest:
                        errorMessage = "The request payload is invalid";
                        break;
                    case ErrorCode.GeneralError:
                        errorMessage = "An error has occurred while processing the request";
                        break;
                    case ErrorCode.UnsupportedCommand:
                        errorMessage = "The requested operation is currently not supported";
                        break;
                    case ErrorCode.IdCardReadError:
                        errorMessage = "Could not read ID Card";
                        break;
                    case ErrorCode.ScanDeviceListError:
                        errorMessage = "Could not list scan devices";
                        break;
                    case ErrorCode.ScanDeviceNotFound:
                        errorMessage = "The requested scan device was not found";
                        break;
                    case ErrorCode.ScanCanceled:
                        errorMessage = "Scanning was canceled before any page was captured";
                        break;
                    case ErrorCode.ScanFailed:
                        errorMessage = "Could not scan the document";
                        break;
                    case ErrorCode.ScanUploadFailed:
                        errorMessage = "The scanned document could not be uploaded";
                        break;
                    case ErrorCode.AppNotFound:
                        errorMessage = "The specified application is not installed on your system.";
                        break;
                    case ErrorCode.ClientDataInvalid:
                        errorMessage = "This patient's details could not be read, so the application was not opened.";
                        break;
                    case ErrorCode.ClientIdNotFound:
                        errorMessage = "This patient has no identifier of the kind this integration is set up to use, so the application was not opened. Add the missing identifier to the patient's record and try again.";
                        break;
                }
            }

            // The error code goes out as its integer value, so renumbering ErrorCode members
            // changes what callers receive.
            var response = new CommandResponse()
            {
                Success = false,
                ErrorCode = (int)errorCode,
                ErrorMessage = errorMessage
            };

            StandardIO.Write(JsonConvert.SerializeObject(response));
        }

        /// <summary>
        /// Exceptions from StandardIO.Read are not caught here; ProcessRequest maps them to error
        /// codes.
        /// </summary>
        static CommandRequest FetchRequest()
        {
            return StandardIO.Read<CommandRequest>();
        }
    }
}

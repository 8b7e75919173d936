/*
 * Error codes grouped by hundreds: 1xx request handling, 2xx card reading, 3xx app connection and
 * client data, 4xx scanning. Without a converter they serialize as numbers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

#pragma warning disable 1591



namespace SybeZo.DeskLink.Data
{
    internal enum ErrorCode
    {
        Busy = 110,
        InvalidRequest = 120,
        GeneralError = 130,
        UnsupportedCommand = 140,
        IdCardReadError = 210,
        AppNotFound = 310,
        ClientDataInvalid = 320,
        ClientIdNotFound = 330,
        ScanDeviceListError = 410,
        ScanDeviceNotFound = 420,
        ScanCanceled = 430,
        ScanFailed = 440,
        ScanUploadFailed = 450
    }
}

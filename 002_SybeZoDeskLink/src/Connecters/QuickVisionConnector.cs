/*
 * Starts an imaging executable and then hands it the patient by setting the text of its window.
 * Connect calls SetupSettings to validate and store settings, parses the data, picks the client id
 * and starts the process. It then waits for a window of class MjLinkWndClass and writes a "/P:"
 * command into that window's text.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class QuickVisionConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;
        /// <summary>
        /// Static, so a handle found by one call is kept for later calls and other instances; while
        /// it still exists, the lookup loop below makes no tries.
        /// </summary>
        private static IntPtr windowHandle = IntPtr.Zero;


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            QuickVisionConnectorData quickVisionConnectorData = null;
            try
            {
                quickVisionConnectorData = data.ToObject<QuickVisionConnectorData>();
            }
            catch { }

            if(quickVisionConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            string clientId = (clientIdAccessor == ClientIdAccessor.NationalIdentityNumber) ? quickVisionConnectorData.NationalIdentityNumber : quickVisionConnectorData.Id.ToString();
            if (string.IsNullOrEmpty(clientId)) {
                throw new ConnectorInvalidClientIdException();
            }

            // The process is started on every call, even when the window is already known.
            Process.Start(executablePath);

            // A program that was not yet running opens its window some time after the start, so
            // the window is looked for again, every half second for up to ten seconds.
            for(int tries = 0; tries < 20 && !Window.WindowExists(windowHandle); tries++) {
                // The first try looks without waiting, so twenty tries include nineteen
                // half-second pauses.
                if(tries > 0) {
                    Thread.Sleep(500);
                }
                windowHandle = Window.GetWindowHandle("MjLinkWndClass", null);
            }

            // If no window appears, Connect returns without error and the patient is not sent.
            if(!Window.WindowExists(windowHandle)) {
                return;
            }

            // Example: id 42 and Anna Berg give "/P:42,Berg,Anna". Names are not filtered, and a
            // null name adds nothing.
            Window.SetWindowText(windowHandle, "/P:" + clientId + "," + quickVisionConnectorData.LastName + "," + quickVisionConnectorData.FirstName);
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            QuickVisionConnectorSettings quickVisionConnectorSettings = null;
            try
            {
                quickVisionConnectorSettings = settings.ToObject<QuickVisionConnectorSettings>();
            }
            catch { }

            if (quickVisionConnectorSettings == null || string.IsNullOrEmpty(quickVisionConnectorSettings.Path)) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(quickVisionConnectorSettings.Path);

            executablePath = quickVisionConnectorSettings.Path;
            clientIdAccessor = quickVisionConnectorSettings.ClientIdAccessor;
        }
    }
}

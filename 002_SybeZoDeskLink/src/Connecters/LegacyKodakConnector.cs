/*
 * Launches an imaging executable with a patient project folder and a name, both built from JSON
 * data. Connect first calls SetupSettings, which validates the executable path, the client id
 * choice and the data folder and stores them in fields. It then parses the patient data, picks the
 * client id, resolves the project folder under the data folder and builds the command line.
 * ResolvePatientFolder and IsRelativeFolder decide whether the fourth external reference may serve
 * as the folder, and FormatInput strips quote characters from text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyKodakConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;
        private string dataPath;


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            LegacyKodakConnectorData legacyKodakConnectorData = null;
            try
            {
                legacyKodakConnectorData = data.ToObject<LegacyKodakConnectorData>();
            }
            catch { }

            if(legacyKodakConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            // With NationalIdentityNumber, a missing number gives an empty string and the
            // exception below. The Id branch always yields digits, such as "0".
            string clientId = (clientIdAccessor == ClientIdAccessor.NationalIdentityNumber) ? FormatInput(legacyKodakConnectorData.NationalIdentityNumber) : legacyKodakConnectorData.Id.ToString();
            if (String.IsNullOrEmpty(clientId)) {
                throw new ConnectorInvalidClientIdException();
            }

            string resolvedPatientFolder = ResolvePatientFolder(legacyKodakConnectorData.ExternalReference4);
            // Example: data folder D:\Data and client id 42 with no usable reference gives
            // D:\Data\42. The reference "Imgs\Berg" gives D:\Data\Imgs\Berg.
            string projectFolder = (resolvedPatientFolder.Length == 0) ? Path.Combine(dataPath, clientId) : Path.Combine(dataPath, resolvedPatientFolder);

            StringBuilder argumentBuilder = new StringBuilder();
            // -P is followed directly by the quoted folder, and -N by the quoted "Last, First"
            // name, such as Berg, Anna.
            argumentBuilder.Append("-P");
            argumentBuilder.Append(Argument.Quote(projectFolder));
            argumentBuilder.Append(" -N");
            argumentBuilder.Append(Argument.Quote(FormatInput(legacyKodakConnectorData.LastName) + ", " + FormatInput(legacyKodakConnectorData.FirstName)));

            Process.Start(executablePath, argumentBuilder.ToString());
        }


        private string ResolvePatientFolder(string externalReference4)
        {
            if (String.IsNullOrEmpty(externalReference4)) {
                return String.Empty;
            }

            // Leading slashes are stripped, so " \Imgs\Berg" becomes the relative "Imgs\Berg"
            // instead of being rejected as rooted.
            string patientFolder = externalReference4.Trim().TrimStart(new char[] { '\\', '/' });

            if (!IsRelativeFolder(patientFolder)) {
                return String.Empty;
            }

            return patientFolder;
        }


        /// <summary>
        /// Rejects empty or rooted paths, paths holding invalid path characters and paths with any
        /// ".." segment; for example "a/../b" and "C:\x" both return false.
        /// </summary>
        private bool IsRelativeFolder(string patientFolder)
        {
            if(patientFolder.Length == 0) {
                return false;
            }
            if(patientFolder.IndexOfAny(Path.GetInvalidPathChars()) >= 0) {
                return false;
            }
            if(Path.IsPathRooted(patientFolder)) {
                return false;
            }

            string[] folderParts = patientFolder.Split(new char[] { '\\', '/' });
            foreach(string folderPart in folderParts) {
                if(folderPart == "..") {
                    return false;
                }
            }

            return true;
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            LegacyKodakConnectorSettings legacyKodakConnectorSettings = null;
            try
            {
                legacyKodakConnectorSettings = settings.ToObject<LegacyKodakConnectorSettings>();
            }
            catch { }

            if (
                legacyKodakConnectorSettings == null
                || String.IsNullOrEmpty(legacyKodakConnectorSettings.Path)
                || String.IsNullOrEmpty(legacyKodakConnectorSettings.DataPath)
            ) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(legacyKodakConnectorSettings.Path);
            // The data folder must already exist; it is not created here.
            if(!Directory.Exists(legacyKodakConnectorSettings.DataPath)) {
                throw new ConnectorInvalidSettingsException();
            }

            executablePath = legacyKodakConnectorSettings.Path;
            clientIdAccessor = legacyKodakConnectorSettings.ClientIdAccessor;
            dataPath = legacyKodakConnectorSettings.DataPath;
        }


        private string FormatInput(string input)
        {
            if(input == null) {
                return String.Empty;
            }
            // Double and single quotes are removed, so "O'Neil" becomes "ONeil"; null becomes
            // empty.
            return input.Replace("\"", "").Replace("'", "");
        }
    }
}

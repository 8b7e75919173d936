/*
 * Launches an executable with one argument made of semicolon-separated patient fields built from
 * JSON data. Connect first calls SetupSettings, which validates and stores the executable path and
 * client id choice. It then parses the data and joins id, first name, last name, first external
 * reference and birth date. Each text field passes through FormatInput, which drops semicolons and
 * caps its length.
 */
using System;
using System.Diagnostics;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class PatientGalleryConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            PatientGalleryConnectorData patientGalleryConnectorData = null;
            try
            {
                patientGalleryConnectorData = data.ToObject<PatientGalleryConnectorData>();
            }
            catch { }

            if(patientGalleryConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            // Both branches are cut to 10 characters, so national number "12345678901" becomes
            // "1234567890"; a null number gives empty and the exception below.
            string clientId = (clientIdAccessor == ClientIdAccessor.NationalIdentityNumber) ? FormatInput(patientGalleryConnectorData.NationalIdentityNumber, 10) : FormatInput(patientGalleryConnectorData.Id.ToString(), 10);
            if (String.IsNullOrEmpty(clientId)) {
                throw new ConnectorInvalidClientIdException();
            }

            StringBuilder argumentBuilder = new StringBuilder();
            // Example: id 42, Anna Berg, no reference and birth date "1980-03-07" give
            // "-42;Anna;Berg;;03/07/1980;". Every separator is written even when its field is
            // empty.
            argumentBuilder.Append("-");
            argumentBuilder.Append(clientId);
            argumentBuilder.Append(";");
            argumentBuilder.Append(FormatInput(patientGalleryConnectorData.FirstName, 25));
            argumentBuilder.Append(";");
            argumentBuilder.Append(FormatInput(patientGalleryConnectorData.LastName, 25));
            argumentBuilder.Append(";");
            argumentBuilder.Append(FormatInput(patientGalleryConnectorData.ExternalReference1, 15));
            argumentBuilder.Append(";");
            // DateTime.Parse reads the text with the current culture; text it cannot parse throws
            // FormatException out of Connect.
            if (patientGalleryConnectorData.BirthDate != null) {
                argumentBuilder.Append(DateTime.Parse(patientGalleryConnectorData.BirthDate).ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture));
            }
            argumentBuilder.Append(";");

            Process.Start(executablePath, argumentBuilder.ToString());
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            PatientGalleryConnectorSettings patientGalleryConnectorSettings = null;
            try
            {
                patientGalleryConnectorSettings = settings.ToObject<PatientGalleryConnectorSettings>();
            }
            catch { }

            if (patientGalleryConnectorSettings == null || String.IsNullOrEmpty(patientGalleryConnectorSettings.Path)) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(patientGalleryConnectorSettings.Path);

            executablePath = patientGalleryConnectorSettings.Path;
            clientIdAccessor = patientGalleryConnectorSettings.ClientIdAccessor;
        }


        /// <summary>
        /// Semicolons are removed before truncating, so "Ann;a" counts as "Anna" and cannot split a
        /// field. Text longer than the limit keeps its first charactersLimit characters.
        /// </summary>
        private string FormatInput(string input, int charactersLimit)
        {
            if(input == null) {
                return String.Empty;
            }
            string formatedInput = input.Replace(";", "");
            if(formatedInput.Length > charactersLimit) {
                return formatedInput.Substring(0, charactersLimit);
            }
            return formatedInput;
        }
    }
}

/*
 * Launches an imaging executable for a patient whose numeric id is encoded as a six-character
 * folder name. Connect first calls SetupSettings, which validates and stores the executable path
 * and data folder. It then parses the data, rejects id 0 and encodes the id. Next it creates the
 * patient folder under the data folder when absent, and passes id, name and folder on the command
 * line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;


namespace SybeZo.DeskLink.Connecters
{
    class LegacyVixWinConnector : IConnector
    {
        private string executablePath;
        private string dataPath;
        /// <summary>
        /// Forty-one symbols, one for each base-41 digit value; index 10 is A.
        /// </summary>
        private const string characterSet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ@#$%^";


        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            LegacyVixWinConnectorData legacyVixWinConnectorData = null;
            try
            {
                legacyVixWinConnectorData = data.ToObject<LegacyVixWinConnectorData>();
            }
            catch { }

            if(legacyVixWinConnectorData == null) {
                throw new ConnectorInvalidDataException();
            }

            // A missing "id" deserializes as 0, so this check also catches absent ids.
            if(legacyVixWinConnectorData.Id == 0) {
                throw new ConnectorInvalidClientIdException();
            }

            string clientId = EncodeIdUsingLegacyCharacterSet(legacyVixWinConnectorData.Id);
            string projectFolder = Path.Combine(dataPath, clientId);
            // An existing folder is reused, so repeat launches for one patient share a folder.
            if(!Directory.Exists(projectFolder)) {
                Directory.CreateDirectory(projectFolder);
            }

            StringBuilder argumentBuilder = new StringBuilder();
            // Example: id 42, Anna Berg, data folder D:\Data gives -I 000011 -N Anna^Berg -P
            // followed by the quoted D:\Data\000011.
            argumentBuilder.Append("-I ");
            argumentBuilder.Append(clientId);
            argumentBuilder.Append(" -N ");
            argumentBuilder.Append(FormatInput(legacyVixWinConnectorData.FirstName));
            argumentBuilder.Append("^");
            argumentBuilder.Append(FormatInput(legacyVixWinConnectorData.LastName));
            argumentBuilder.Append(" -P ");
            argumentBuilder.Append(Argument.Quote(projectFolder));

            Process.Start(executablePath, argumentBuilder.ToString());
        }


        private void SetupSettings(JObject settings)
        {
            if(settings == null) {
                throw new ConnectorInvalidSettingsException();
            }

            LegacyVixWinConnectorSettings legacyVixWinConnectorSettings = null;
            try
            {
                legacyVixWinConnectorSettings = settings.ToObject<LegacyVixWinConnectorSettings>();
            }
            catch { }

            if (
                legacyVixWinConnectorSettings == null
                || String.IsNullOrEmpty(legacyVixWinConnectorSettings.Path)
                || String.IsNullOrEmpty(legacyVixWinConnectorSettings.DataPath)
            ) {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(legacyVixWinConnectorSettings.Path);
            // The data folder must already exist; Connect creates only the patient subfolder.
            if(!Directory.Exists(legacyVixWinConnectorSettings.DataPath)) {
                throw new ConnectorInvalidSettingsException();
            }

            executablePath = legacyVixWinConnectorSettings.Path;
            dataPath = legacyVixWinConnectorSettings.DataPath;
        }


        /// <summary>
        /// Writes the id as six base-41 digits, most significant first. It divides by 41^5 down to
        /// 41^0 and subtracts each digit's share. Example: 100 = 2×41 + 18 gives 0,0,0,0,2,18,
        /// which is "00002I".
        /// </summary>
        private string EncodeIdUsingLegacyCharacterSet(long idValue)
        {
            string encodedValue = "";
            long index = idValue;

            for(int i = 5; i >= 0; i--) {
                long unit = (long)Math.Pow(41, i);
                long digit = 0;
                if(index >= unit) {
                    digit = index / unit;
                }
                index = index - (digit * unit);
                encodedValue += characterSet[(int)digit];
            }

            return encodedValue;
        }


        /// <summary>
        /// Drops every whitespace character and double quote so the name stays one token: "Mary
        /// Ann" becomes "MaryAnn"; null becomes empty.
        /// </summary>
        private string FormatInput(string input)
        {
            if(input == null) {
                return String.Empty;
            }
            StringBuilder formattedInput = new StringBuilder(input.Length);
            foreach(char character in input) {
                if(!Char.IsWhiteSpace(character) && character != '"') {
                    formattedInput.Append(character);
                }
            }
            return formattedInput.ToString();
        }
    }
}

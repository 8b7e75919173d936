/*
 * Hands a client to another program by writing one semicolon-separated record to a file instead of
 * starting a process. Connect loads the settings, converts the JSON data, picks the id with the
 * configured accessor and stores it in idValue. WriteToDataPath then reads idValue while it writes
 * the record. Unlike the other connectors, this one checks no executable path, and the file at
 * data_path is overwritten on each call.
 */
using System;
using System.IO;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SybeZo.DeskLink.Connecters
{
    class DbsWinConnector : IConnector
    {
        private ClientIdAccessor clientIdAccessor;
        private string dataPath;
        /// <summary>
        /// Client id for the current call. Connect sets it before WriteToDataPath uses it, so the
        /// two must run in that order.
        /// </summary>
        private string idValue;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);
            DbsWinConnectorData clientData = null;
            try
            {
                clientData = data.ToObject<DbsWinConnectorData>();
            }
            catch { }

            if (clientData == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // The Id path always yields digits. Only a null, empty or all-semicolon national
            // identity number leads to the client-id exception.
            idValue = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber
                ? FormatInput(clientData.NationalIdentityNumber)
                : clientData.Id.ToString();

            if (string.IsNullOrEmpty(idValue))
            {
                throw new ConnectorInvalidClientIdException();
            }

            WriteToDataPath(clientData);
        }

        /// <summary>
        /// The field order is fixed: last;first;birth;id;city;street;phone;title;gender;zip;. For
        /// example, "Lee;Ann;7.3.1980;42;Town;Main St 1;555;Dr;f;1000;". The record always ends
        /// with ";". The second StreamWriter argument, false, replaces any earlier contents.
        /// </summary>
        private void WriteToDataPath(DbsWinConnectorData data)
        {
            using (StreamWriter stream = new StreamWriter(dataPath, false))
            {
                stream.Write(FormatInput(data.LastName) + ";");
                stream.Write(FormatInput(data.FirstName) + ";");
                // With no birth date only the separator is written, so the later fields keep their
                // positions. For example, "1980-03-07" is written as "7.3.1980".
                if (data.BirthDate != null)
                {
                    stream.Write(DateTime.Parse(data.BirthDate).ToString("d.M.yyyy") + ";");
                }
                else
                {
                    stream.Write(";");
                }
                stream.Write(idValue + ";");
                stream.Write(FormatInput(data.City) + ";");
                stream.Write(FormatInput(data.Street1) + ";");
                stream.Write(FormatInput(data.Phone) + ";");
                stream.Write(FormatInput(data.Title) + ";");
                // Only Female writes "f". A null gender and Male both write "m".
                if (data.Gender == Gender.Female)
                {
                    stream.Write("f;");
                }
                else
                {
                    stream.Write("m;");
                }

                stream.Write(FormatInput(data.Zip) + ";");
            }

        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            DbsWinConnectorSettings dbsSettings = null;

            try
            {
                dbsSettings = settings.ToObject<DbsWinConnectorSettings>();
            }
            catch { }

            if (dbsSettings == null || string.IsNullOrEmpty(dbsSettings.DataPath))
            {
                throw new ConnectorInvalidSettingsException();
            }
            clientIdAccessor = dbsSettings.ClientIdAccessor;
            dataPath = dbsSettings.DataPath;
        }

        /// <summary>
        /// Maps null to an empty string and removes only ";". Unlike the CliniView version, it
        /// keeps spaces.
        /// </summary>
        private string FormatInput(string input)
        {
            if (input == null)
            {
                return string.Empty;
            }

            return input.Replace(";", "");
        }
    }
}

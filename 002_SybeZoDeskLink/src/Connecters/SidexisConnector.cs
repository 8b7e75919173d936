/*
 * Hands a client's data to an external program through a shared communication file and then starts
 * that program. Connect first runs SetupSettings, which fills the executablePath and
 * clientIdAccessor fields, and then parses the JSON data and picks the client identifier. It finds
 * sifiledb.ini beside the executable, writes a flag into it, and reads the communication file path
 * from it. It then appends three length-prefixed records (update, add, select) built by the
 * GetCommandFor methods and encoded by commandToBytes. The executable is started only after all
 * three records are written and the file is closed.
 */
using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

using System;
using System.Diagnostics;
using System.IO;
using System.Text;



namespace SybeZo.DeskLink.Connecters
{
    internal class SidexisConnector : IConnector
    {
        /// <summary>
        /// Written after every field, so each field, empty ones included, ends with this character.
        /// </summary>
        private const char nullCharacter = (char)0;
        /// <summary>
        /// Both fields are set by SetupSettings on every Connect call and read only later in the
        /// same call.
        /// </summary>
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);

            SidexisConnectorData dataObject = null;

            // Any failure here, including a null data object, is swallowed, so bad input always
            // ends in ConnectorInvalidDataException below.
            try
            {
                dataObject = data.ToObject<SidexisConnectorData>();
            }
            catch { }

            if(dataObject == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // With the Id accessor, a missing "id" key gives 0, so clientId is "0" and never
            // empty; only a null or empty national identity number fails the check below.
            string clientId = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber ? dataObject.NationalIdentityNumber : dataObject.Id.ToString();

            if (string.IsNullOrEmpty(clientId))
            {
                throw new ConnectorInvalidClientIdException();
            }

            // The ini file is looked up in the executable's own folder, so a missing file is
            // reported as a settings problem.
            string iniFilepath = Path.GetDirectoryName(executablePath) + "\\sifiledb.ini";

            if (!System.IO.File.Exists(iniFilepath))
            {
                throw new ConnectorInvalidSettingsException();
            }

            string communicationFilepath;

            // The listening flag is written before the communication path is read; an exception
            // from either call is replaced by a plain ConnectorException.
            try
            {
                EnableListeningMode(iniFilepath);

                communicationFilepath = GetCommunicationFilepath(iniFilepath);
            }
            catch
            {
                throw new ConnectorException();
            }

            // A null value means no path was read; the file must already exist, because the
            // records are appended to it.
            if(communicationFilepath == null || !System.IO.File.Exists(communicationFilepath))
            {
                throw new ConnectorInvalidSettingsException();
            }

            DateTime? birthDate = null;

            // DateTime.Parse uses the current culture, and a FormatException from an unreadable
            // date is not caught here and leaves Connect.
            if(dataObject.BirthDate != null)
            {
                birthDate = DateTime.Parse(dataObject.BirthDate);
            }

            SidexisConnectorClientData connectorData = new SidexisConnectorClientData
            {
                IdValue = clientId,
                FirstName = dataObject.FirstName,
                LastName = dataObject.LastName,
                BirthDate = birthDate,
                Gender = dataObject.Gender,
                MainProviderName = dataObject.MainProviderName,
            };

            // Append mode keeps the file's existing content and adds the new records at its end.
            using (FileStream filestream = new FileStream(communicationFilepath, FileMode.Append))
            {
                using (BinaryWriter fileWriter = new BinaryWriter(filestream))
                {
                    // Records go out in the order update, add, select, each as a two-byte length
                    // followed by one byte per character.
                    StringBuilder command = GetCommandForUpdateClient(connectorData);
                    // BinaryWriter.Write(byte[]) writes the bytes as they are, with no length of
                    // its own, so the prefix from GetCommandLength is the only length in the file.
                    fileWriter.Write(GetCommandLength(command));
                    fileWriter.Write(commandToBytes(command));

                    command = GetCommandForAddClient(connectorData);
                    fileWriter.Write(GetCommandLength(command));
                    fileWriter.Write(commandToBytes(command));

                    command = GetCommandForSelectClient(connectorData);
                    fileWriter.Write(GetCommandLength(command));
                    fileWriter.Write(commandToBytes(command));
                }
            }

            // Runs after both using blocks have closed the file, so all three records are written
            // before the program starts.
            Process.Start(executablePath);
        }

        private void SetupSettings(JObject settings)
        {
            if(settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            SidexisConnectorSettings connectorSettings = null;

            try
            {
                connectorSettings = settings.ToObject<SidexisConnectorSettings>();
            }
            catch { }

            // Covers settings that failed to convert as well as a missing or empty "path".
            if(connectorSettings == null || string.IsNullOrEmpty(connectorSettings.Path))
            {
                throw new ConnectorInvalidSettingsException();
            }

            // The fields are assigned only after this call returns, so settings are not stored
            // when it throws.
            Executable.EnsureValid(connectorSettings.Path);

            executablePath = connectorSettings.Path;
            clientIdAccessor = connectorSettings.ClientIdAccessor;
        }

        /// <summary>
        /// Creates its own IniFile on the given path and writes the value "1" for OffManConnected,
        /// with "OfficeManagement" as the third argument.
        /// </summary>
        private void EnableListeningMode(string iniFilepath)
        {
            IniFile iniFile = new IniFile(iniFilepath);

            iniFile.Write("OffManConnected", "1", "OfficeManagement");
        }

        private string GetCommunicationFilepath(string iniFilepath)
        {
            IniFile iniFile = new IniFile(iniFilepath);

            return iniFile.Read("File", "FromStation0");
        }

        /// <summary>
        /// Field order: "N", last name, first name, birth date, client id, gender, main provider,
        /// "IEMR", "Sidexis", then CRLF. Example: LAST, FIRST, 7 March 1980, id 42, female, no
        /// provider gives N, LAST, FIRST, 07.03.1980, 42, F, an empty field, IEMR, Sidexis, each
        /// followed by a null character, then CRLF, 45 characters in all.
        /// </summary>
        private StringBuilder GetCommandForAddClient(SidexisConnectorClientData data)
        {
            StringBuilder commandBuilder = new StringBuilder();
            
            commandBuilder.Append(CommandToString(SidexisCommandType.Add));
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.LastName);
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.FirstName);
            commandBuilder.Append(nullCharacter);
            // Without a birth date the field stays empty but its separator is still written.
            if(data.BirthDate.HasValue)
            {
                commandBuilder.Append(data.BirthDate?.ToString("dd.MM.yyyy"));
            }
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.IdValue);
            commandBuilder.Append(nullCharacter);
            // Only Female gives "F"; Male and a null gender both give "M".
            if(data.Gender == Gender.Female)
            {
                commandBuilder.Append("F");
            }
            else
            {
                commandBuilder.Append("M");
            }
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.MainProviderName ?? "");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("IEMR");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("Sidexis");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("\r\n");

            return commandBuilder;
        }

        /// <summary>
        /// The name and birth-date group is written twice from the same data with an empty field
        /// between them, so both groups always carry identical values, followed by the same tail
        /// fields as the add record.
        /// </summary>
        private StringBuilder GetCommandForUpdateClient(SidexisConnectorClientData data)
        {
            StringBuilder commandBuilder = new StringBuilder();

            commandBuilder.Append(CommandToString(SidexisCommandType.Update));
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.LastName);
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.FirstName);
            commandBuilder.Append(nullCharacter);
            if (data.BirthDate.HasValue)
            {
                commandBuilder.Append(data.BirthDate?.ToString("dd.MM.yyyy"));
            }
            commandBuilder.Append(nullCharacter);
            // Second separator in a row, which leaves an empty field between the two groups.
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.LastName);
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.FirstName);
            commandBuilder.Append(nullCharacter);
            if (data.BirthDate.HasValue)
            {
                commandBuilder.Append(data.BirthDate?.ToString("dd.MM.yyyy"));
            }
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.IdValue);
            commandBuilder.Append(nullCharacter);
            if (data.Gender == Gender.Female)
            {
                commandBuilder.Append("F");
            }
            else
            {
                commandBuilder.Append("M");
            }
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.MainProviderName ?? "");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("IEMR");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("Sidexis");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("\r\n");
            
            return commandBuilder;
        }

        /// <summary>
        /// Field order: "A", last name, first name, birth date, client id, local machine name,
        /// today's date, current time, "IEMR", "Sidexis", "0", then CRLF.
        /// </summary>
        private StringBuilder GetCommandForSelectClient(SidexisConnectorClientData data)
        {
            StringBuilder commandBuilder = new StringBuilder();

            commandBuilder.Append(CommandToString(SidexisCommandType.Select));
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.LastName);
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.FirstName);
            commandBuilder.Append(nullCharacter);
            if (data.BirthDate.HasValue)
            {
                commandBuilder.Append(data.BirthDate?.ToString("dd.MM.yyyy"));
            }
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(data.IdValue);
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(Environment.MachineName);
            commandBuilder.Append(nullCharacter);
            // Date and time are read from two separate DateTime.Now calls and formatted as
            // day.month.year and 24-hour hour.minute.second.
            commandBuilder.Append(DateTime.Now.ToString("dd.MM.yyyy"));
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append(DateTime.Now.ToString("HH.mm.ss"));
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("IEMR");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("Sidexis");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("0");
            commandBuilder.Append(nullCharacter);
            commandBuilder.Append("\r\n");
            
            return commandBuilder;
        }

        /// <summary>
        /// Maps each record kind to the single letter that starts its record; any value outside the
        /// three defined ones falls back to "N".
        /// </summary>
        private string CommandToString(SidexisCommandType commandType)
        {
            switch(commandType)
            {
                case SidexisCommandType.Add:
                    return "N";

                case SidexisCommandType.Update:
                    return "U";

                case SidexisCommandType.Select:
                    return "A";

                default:
                    return "N";
            }
        }

        /// <summary>
        /// The value is the character count plus 2 for the prefix itself, written low byte first.
        /// Example: a 45-character record gives 47, stored as {47, 0}; a 300-character record gives
        /// 302, stored as {46, 1}.
        /// </summary>
        private byte[] GetCommandLength(StringBuilder command)
        {
            int length = command.Length + 2;

            return new byte[]
            {
                (byte)(length % 256),
                (byte)(length / 256)
            };
        }

        /// <summary>
        /// Produces exactly one byte per character, which is why GetCommandLength can count
        /// characters. Each accented letter listed below gets the fixed byte value given in its
        /// case.
        /// </summary>
        private byte[] commandToBytes(StringBuilder command)
        {
            byte[] commandBytes = new byte[command.Length];

            for (int i = 0; i < commandBytes.Length; ++i)
            {
                switch (command[i])
                {
                    case 'Ä':
                        commandBytes[i] = 142;
                        break;

                    case 'Å':
                        commandBytes[i] = 143;
                        break;

                    case 'Æ':
                        commandBytes[i] = 146;
                        break;

                    case 'Ç':
                        commandBytes[i] = 128;
                        break;

                    case 'É':
                        commandBytes[i] = 144;
                        break;

                    case 'Ñ':
                        commandBytes[i] = 165;
                        break;

                    case 'Ö':
                        commandBytes[i] = 153;
                        break;

                    case 'Ü':
                        commandBytes[i] = 154;
                        break;

                    case 'à':
                        commandBytes[i] = 133;
                        break;

                    case 'á':
                        commandBytes[i] = 160;
                        break;

                    case 'â':
                        commandBytes[i] = 131;
                        break;

                    case 'ä':
                        commandBytes[i] = 132;
                        break;

                    case 'å':
                        commandBytes[i] = 134;
                        break;

                    case 'æ':
                        commandBytes[i] = 145;
                        break;

                    case 'ç':
                        commandBytes[i] = 135;
                        break;

                    case 'é':
                        commandBytes[i] = 130;
                        break;

                    case 'è':
                        commandBytes[i] = 138;
                        break;

                    case 'ê':
                        commandBytes[i] = 136;
                        break;

                    case 'ë':
                        commandBytes[i] = 137;
                        break;

                    case 'í':
                        commandBytes[i] = 161;
                        break;

                    case 'ì':
                        commandBytes[i] = 141;
                        break;

                    case 'î':
                        commandBytes[i] = 140;
                        break;

                    case 'ï':
                        commandBytes[i] = 139;
                        break;

                    case 'ñ':
                        commandBytes[i] = 164;
                        break;

                    case 'ô':
                        commandBytes[i] = 147;
                        break;

                    case 'ö':
                        commandBytes[i] = 148;
                        break;

                    case 'ò':
                        commandBytes[i] = 149;
                        break;

                    case 'ó':
                        commandBytes[i] = 162;
                        break;

                    case 'û':
                        commandBytes[i] = 150;
                        break;

                    case 'ù':
                        commandBytes[i] = 151;
                        break;

                    case 'ú':
                        commandBytes[i] = 163;
                        break;

                    case 'ü':
                        commandBytes[i] = 129;
                        break;

                    case 'ÿ':
                        commandBytes[i] = 152;
                        break;

                    // Any character not listed is cast to a byte, which keeps only its low 8 bits.
                    default:
                        commandBytes[i] = (byte)command[i];
                        break;
                }
            }

            return commandBytes;
        }
    }
}

/*
 * Hands a client to an external program through an XML file. SetupSettings places linkage.xml in
 * the executable's folder. Connect chooses the chart number, removes any earlier file, writes the
 * new XML and then starts the executable without arguments. The shared fields dataPath and idValue
 * must be set before WriteToDataPath runs. Unlike the text-based connectors, values are not
 * stripped of separators, because the XmlWriter escapes them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;

using SybeZo.DeskLink.Data;
using SybeZo.DeskLink.Exceptions;
using SybeZo.DeskLink.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SybeZo.DeskLink.Connecters
{
    class EzDentIConnector : IConnector
    {
        private string executablePath;
        private ClientIdAccessor clientIdAccessor;
        private string dataPath;
        /// <summary>
        /// Chart number for the current call. Connect sets it, and WriteToDataPath writes it as the
        /// ChartNumber attribute.
        /// </summary>
        private string idValue;

        public void Connect(JObject data, JObject settings)
        {
            SetupSettings(settings);
            EzDentIConnectorData clientData = null;
            try
            {
                clientData = data.ToObject<EzDentIConnectorData>();
            }
            catch { }

            if (clientData == null)
            {
                throw new ConnectorInvalidDataException();
            }

            // The national identity number is used as given, with no trimming or character
            // removal.
            idValue = clientIdAccessor == ClientIdAccessor.NationalIdentityNumber
                ? clientData.NationalIdentityNumber
                : clientData.Id.ToString();

            if (string.IsNullOrEmpty(idValue))
            {
                throw new ConnectorInvalidClientIdException();
            }

            if (File.Exists(dataPath))
            {
                File.Delete(dataPath);
            }

            WriteToDataPath(clientData);
            // Starts only after the file has been written, so the program can read the new patient
            // when it opens.
            Process.Start(executablePath);
        }

        /// <summary>
        /// Builds &lt;LinkageParameter&gt;&lt;Patient LastName FirstName ChartNumber&gt; with child
        /// elements in a fixed order, indented three spaces, with CRLF line ends and no XML
        /// declaration.
        /// </summary>
        private void WriteToDataPath(EzDentIConnectorData data)
        {
            var sb = new StringBuilder();
            using (var writer = XmlWriter.Create(sb, new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "   ",
                NewLineChars = "\r\n",
                OmitXmlDeclaration = true
            }))
            {

                writer.WriteStartElement("LinkageParameter");
                writer.WriteStartElement("Patient");
                writer.WriteAttributeString("LastName", data.LastName);
                writer.WriteAttributeString("FirstName", data.FirstName);
                writer.WriteAttributeString("ChartNumber", idValue);
                if (data.BirthDate != null)
                {
                    // The invariant culture keeps "/" as a literal. For example, "1980-03-07"
                    // becomes "07/03/1980". A missing date still writes an empty Birthday element.
                    writer.WriteElementString("Birthday", DateTime.Parse(data.BirthDate).ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteElementString("Birthday", string.Empty);
                }
                writer.WriteElementString("Address", ComposeAddress(data));
                writer.WriteElementString("ZipCode", data.Zip);
                writer.WriteElementString("Phone", data.Phone);
                writer.WriteElementString("Mobile", data.Mobile);
                writer.WriteElementString("SocialID", data.ExternalReference1);
                // Only Female writes "Female". Male and a null gender both write "Male".
                if (data.Gender == Gender.Female)
                {
                    writer.WriteElementString("Gender", "Female");
                }
                else
                {
                    writer.WriteElementString("Gender", "Male");
                }
                writer.WriteEndElement();
                writer.WriteEndElement();
                // The writer is flushed and closed before sb is read, so that the closing tags are
                // in the text that is saved.
                writer.Flush();
                writer.Close();
                File.WriteAllText(dataPath, sb.ToString());
            }
        }

        /// <summary>
        /// Joins the non-empty parts with ", ". For example, Street1 "1 Main St", a null Street2
        /// and City "Town" give "1 Main St, Town". If every part is empty, the result is "".
        /// </summary>
        private string ComposeAddress(EzDentIConnectorData data)
        {
            var lines = new string[] { data.Street1, data.Street2, data.City };
            return string.Join(", ", lines.Where(segment => !string.IsNullOrEmpty(segment)));
        }

        private void SetupSettings(JObject settings)
        {
            if (settings == null)
            {
                throw new ConnectorInvalidSettingsException();
            }

            EzDentIConnectorSettings ezSettings = null;

            try
            {
                ezSettings = settings.ToObject<EzDentIConnectorSettings>();
            }
            catch { }

            if (ezSettings == null || string.IsNullOrEmpty(ezSettings.Path))
            {
                throw new ConnectorInvalidSettingsException();
            }

            Executable.EnsureValid(ezSettings.Path);
            executablePath = ezSettings.Path;
            clientIdAccessor = ezSettings.ClientIdAccessor;
            // The data file always sits beside the executable. For example, C:\App\ez.exe gives
            // C:\App\linkage.xml.
            dataPath = Path.Combine(Path.GetDirectoryName(executablePath), "linkage.xml");
        }
    }
}

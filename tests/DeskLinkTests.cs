using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using PdfSharp.Pdf.IO;
using SybeZo.DeskLink;
using SybeZo.DeskLink.Support;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalreLiaSybeZo.Tests
{
    /// <summary>
    /// Runs DeskLink's request processor on framed requests, as the browser does, in a temporary
    /// working folder.
    /// </summary>
    public class DeskLinkTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own new temporary
        /// folder.
        /// </summary>
        readonly string folder = Directory.CreateTempSubdirectory("desklink").FullName;
        /// <summary>
        /// Field initializers run before the constructor body, so these hold the directory and
        /// culture from before the test changed them.
        /// </summary>
        readonly string previousFolder = Environment.CurrentDirectory;
        readonly CultureInfo previousCulture = CultureInfo.CurrentCulture;

        public DeskLinkTests()
        {
            Environment.CurrentDirectory = folder;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = previousFolder;
            CultureInfo.CurrentCulture = previousCulture;
            foreach (var name in new[] { "BH_SMARTCARD_FILE", "TWAIN_SOURCES_DIR", "USER32_WINDOWS_DIR" })
            {
                Environment.SetEnvironmentVariable(name, null);
            }
        }

        /// <summary>
        /// Length in machine byte order, then the UTF-8 JSON; the get_version request is 25 bytes
        /// of JSON, so on a little-endian machine its prefix is 25,0,0,0.
        /// </summary>
        static byte[] Frame(string json)
        {
            var body = Encoding.UTF8.GetBytes(json);
            return BitConverter.GetBytes(body.Length).Concat(body).ToArray();
        }

        /// <summary>
        /// One ProcessRequest call consumes the given bytes and its whole reply is captured; the
        /// reply must be a 4-byte length followed by exactly that many bytes of JSON, or the test
        /// fails before parsing.
        /// </summary>
        static JObject Run(byte[] input)
        {
            var output = new MemoryStream();
            StandardIO.Input = new MemoryStream(input);
            StandardIO.Output = output;
            RequestProcessor.ProcessRequest();
            var reply = output.ToArray();
            Assert.Equal(reply.Length - 4, BitConverter.ToInt32(reply, 0));
            return JObject.Parse(Encoding.UTF8.GetString(reply, 4, reply.Length - 4));
        }

        static JObject Run(string json) => Run(Frame(json));

        static int ErrorCode(JObject reply) => (int)reply["error_code"];

        [Fact]
        public void GetVersionAnswersTheAssemblyVersion()
        {
            var reply = Run("{\"command\":\"get_version\"}");
            Assert.True((bool)reply["success"]);
            Assert.Equal(typeof(StandardIO).Assembly.GetName().Version.ToString(), (string)reply["data"]["version"]);
        }

        /// <summary>
        /// The 120 cases are: no bytes; a length of 0; only two length bytes; a length of 9 with
        /// one byte after it; a 3-byte body [1] that is JSON but not an object. The last case is a
        /// complete 13-byte object whose command is the number 9, expected to give 140.
        /// </summary>
        [Theory]
        [InlineData(new byte[0], 120)]
        [InlineData(new byte[] { 0, 0, 0, 0 }, 120)]
        [InlineData(new byte[] { 5, 0 }, 120)]
        [InlineData(new byte[] { 9, 0, 0, 0, (byte)'{' }, 120)]
        [InlineData(new byte[] { 3, 0, 0, 0, (byte)'[', (byte)'1', (byte)']' }, 120)]
        [InlineData(new byte[] { 13, 0, 0, 0, (byte)'{', (byte)'"', (byte)'c', (byte)'o', (byte)'m', (byte)'m', (byte)'a', (byte)'n', (byte)'d', (byte)'"', (byte)':', (byte)'9', (byte)'}' }, 140)]
        public void BadInputIsAnsweredWithAnErrorCode(byte[] input, int expected)
        {
            Assert.Equal(expected, ErrorCode(Run(input)));
        }

        [Fact]
        public void ASecondRequestForAHeldDeviceIsBusy()
        {
            using var held = new ManualResetEventSlim();
            using var release = new ManualResetEventSlim();
            // A Mutex can be re-entered by the thread that owns it, so it is held on another
            // thread, and ReleaseMutex has to run on that same thread, hence the release event.
            var holder = new Thread(() =>
            {
                using var mutex = new Mutex(false, "MeldaRel.IdCard");
                mutex.WaitOne();
                held.Set();
                release.Wait();
                mutex.ReleaseMutex();
            });
            holder.Start();
            // Waiting here ensures the mutex is held before the request runs.
            held.Wait();
            try
            {
                Assert.Equal(110, ErrorCode(Run("{\"command\":\"read_card\",\"data\":{\"include_full_data\":true}}")));
            }
            finally
            {
                // In finally, so that the holder ends even when the assertion fails; otherwise it
                // waits forever and Join never returns.
                release.Set();
                holder.Join();
            }
        }

        void InsertCard(string json)
        {
            File.WriteAllText("card.json", json);
            Environment.SetEnvironmentVariable("BH_SMARTCARD_FILE", Path.GetFullPath("card.json"));
        }

        [Fact]
        public void ReadCardMapsABahrainiCardWithItsPhoto()
        {
            File.WriteAllBytes("photo.jpg", new byte[] { 1, 2, 3 });
            // The top-level EnglishFullName X and Gender M are expected to lose to
            // MiscellaneousTextData, giving Mariam Ahmed and female; 31/12/1985 becomes
            // 1985-12-31, BAH becomes BH, and Photo names a file whose bytes come back
            // base64-encoded.
            InsertCard("{\"CardCountry\":\"BAH\",\"IdNumber\":\"850101234\",\"BirthDate\":\"31/12/1985\",\"EnglishFullName\":\"X\",\"Gender\":\"M\",\"NationalityCode\":\"499\",\"Photo\":\"photo.jpg\","
                + "\"MiscellaneousTextData\":{\"FirstNameEnglish\":\"Mariam\",\"LastNameEnglish\":\"Ahmed\",\"Gender\":\"F\",\"BuildingNo\":\"12\",\"RoadName\":\"3\",\"BlockName\":\"Manama\",\"BlockNo\":\"304\"}}");

            var data = Run("{\"command\":\"read_card\",\"data\":{\"include_full_data\":true}}")["data"];

            Assert.Equal("Mariam Ahmed", (string)data["full_name"]);
            Assert.Equal("female", (string)data["gender"]);
            Assert.Equal("1985-12-31", (string)data["birth_date"]);
            Assert.Equal("Building: 12,Road: 3,Manama 304", (string)data["address"]);
            Assert.Equal("BH", (string)data["country_code"]);
            Assert.Equal(Convert.ToBase64String(new byte[] { 1, 2, 3 }), (string)data["photo"]);
        }

        [Fact]
        public void ReadCardWithoutFullDataLeavesThePhotoOut()
        {
            // Photo holds data inline here; with include_full_data false the reply still has a
            // photo key, but null, and last_name is the last word of the full name.
            InsertCard("{\"CardCountry\":\"784\",\"EnglishFullName\":\"John Paul Smith\",\"EnglishFirstName\":\"John\",\"Gender\":\"M\",\"AddressEnglish\":\"Dubai\",\"NationalityCode\":\"784\",\"Photo\":\"AQID\"}");

            var data = Run("{\"command\":\"read_card\",\"data\":{\"include_full_data\":false}}")["data"];

            Assert.Equal("Smith", (string)data["last_name"]);
            Assert.Equal("Dubai", (string)data["address"]);
            Assert.Equal(JTokenType.Null, data["photo"].Type);
        }

        [Fact]
        public void ReadCardErrors()
        {
            // A request without include_full_data gives 120; a valid one with BH_SMARTCARD_FILE
            // unset gives 210.
            Assert.Equal(120, ErrorCode(Run("{\"command\":\"read_card\",\"data\":{}}")));
            Assert.Equal(210, ErrorCode(Run("{\"command\":\"read_card\",\"data\":{\"include_full_data\":true}}")));
        }

        static void WritePng(string path, int width, int height)
        {
            using var image = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgb24>(width, height, new SixLabors.ImageSharp.PixelFormats.Rgb24(200, 40, 40));
            SixLabors.ImageSharp.ImageExtensions.SaveAsPng(image, path);
        }

        /// <summary>
        /// Ordinal name order makes A-Flatbed the default. A's device.json sets has_ui, and its one
        /// page is 60x90. B has three 30x40 fronts plus page1_back.png, which is fed only in duplex
        /// mode. No dpi is given, so the images count as 300 dpi.
        /// </summary>
        void SetUpScanners()
        {
            Directory.CreateDirectory("scanners/A-Flatbed");
            Directory.CreateDirectory("scanners/B-Feeder");
            File.WriteAllText("scanners/A-Flatbed/device.json", "{\"manufacturer\":\"Acme\",\"product_family\":\"Flat\",\"has_ui\":true}");
            WritePng("scanners/A-Flatbed/page.png", 60, 90);
            for (int i = 1; i <= 3; i++)
            {
                WritePng("scanners/B-Feeder/page" + i + ".png", 30, 40);
            }

            WritePng("scanners/B-Feeder/page1_back.png", 30, 40);
            Environment.SetEnvironmentVariable("TWAIN_SOURCES_DIR", Path.GetFullPath("scanners"));
        }

        [Fact]
        public void ListScanDevicesNamesEachDeviceAndTheDefault()
        {
            SetUpScanners();

            var devices = (JArray)Run("{\"command\":\"list_scan_devices\"}")["data"];

            Assert.Equal(new[] { "A-Flatbed", "B-Feeder" }, devices.Select(d => (string)d["name"]));
            Assert.Equal("Acme", (string)devices[0]["manufacturer"]);
            Assert.True((bool)devices[0]["is_default"] && (bool)devices[0]["is_configurable"]);
            Assert.False((bool)devices[1]["is_default"]);
            // With the variable gone the source manager throws on construction, and the reply is
            // expected to carry 410.
            Environment.SetEnvironmentVariable("TWAIN_SOURCES_DIR", null);
            Assert.Equal(410, ErrorCode(Run("{\"command\":\"list_scan_devices\"}")));
        }

        /// <summary>
        /// A null device leaves device_name out, so the default source is used; a null url leaves
        /// upload.url out. The resolution is always 150.
        /// </summary>
        static string ScanRequest(string device, bool multipage, string url, string mime = "image/jpeg") =>
            "{\"command\":\"scan_document\",\"data\":{" + (device == null ? "" : "\"device_name\":\"" + device + "\",") + "\"multipage\":" + multipage.ToString().ToLowerInvariant()
            + ",\"resolution\":150,\"upload\":{" + (url == null ? "" : "\"url\":\"" + url + "\",") + "\"fields\":{\"patient\":\"42\"},\"file_name\":\"scan\",\"mime_type\":\"" + mime + "\"}}}";

        [Fact]
        public void ScanDocumentUploadsOnePageAsJpegAndManyAsOnePdf()
        {
            SetUpScanners();
            // A port from 18000 to 18999; process 4321 listens on 18321.
            int port = 18000 + Environment.ProcessId % 1000;
            var listener = UploadServer.Program.Start(port);
            // Handles uploads until listener.Stop makes GetContext throw; the empty catch then
            // ends the thread, so Join returns.
            var server = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        UploadServer.Program.Handle(listener.GetContext(), "uploads");
                    }
                }
                catch (Exception)
                {
                }
            });
            server.Start();
            try
            {
                var url = "http://127.0.0.1:" + port + "/upload";
                var single = Run(ScanRequest(null, false, url))["data"];
                var pdf = Run(ScanRequest("B-Feeder", true, url, "application/pdf"))["data"];

                // Upload folder names start with the UTC time to the millisecond, so name order
                // puts the JPEG first and the PDF second; each file is saved under the sent name,
                // scan.
                var uploads = Directory.GetDirectories("uploads").OrderBy(d => d).ToArray();
                var jpeg = File.ReadAllBytes(Path.Combine(uploads[0], "scan"));
                // FF D8 is the JPEG start-of-image marker. A-Flatbed's 60-pixel-wide page at 300
                // dpi scanned at 150 dpi is 60*150/300 = 30 wide.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, jpeg.Take(2));
                Assert.Equal(30, SixLabors.ImageSharp.Image.Load(jpeg).Width);
                Assert.Equal("\"" + Convert.ToHexString(MD5.HashData(jpeg)).ToLowerInvariant() + "\"", (string)single["etag"]);
                Assert.Equal("patient=42", File.ReadAllText(Path.Combine(uploads[0], "fields.txt")).Trim());
                // Three pages, one per front of B-Feeder, since duplex is not on.
                Assert.Equal(3, (int)pdf["page_count"]);
                using var document = PdfReader.Open(Path.Combine(uploads[1], "scan"), PdfDocumentOpenMode.Import);
                Assert.Equal(3, document.PageCount);
            }
            finally
            {
                listener.Stop();
                server.Join();
            }
        }

        [Fact]
        public void ScanDocumentErrors()
        {
            SetUpScanners();
            Directory.CreateDirectory("scanners/C-Empty");
            // Without a url the request gives 120; a device name with no folder gives 420;
            // C-Empty, which has no images, gives 430; the default device with an upload to port 9
            // is expected to fail with 450.
            Assert.Equal(120, ErrorCode(Run(ScanRequest(null, false, null))));
            Assert.Equal(420, ErrorCode(Run(ScanRequest("Missing", false, "http://127.0.0.1:9/"))));
            Assert.Equal(430, ErrorCode(Run(ScanRequest("C-Empty", false, "http://127.0.0.1:9/"))));
            Assert.Equal(450, ErrorCode(Run(ScanRequest(null, false, "http://127.0.0.1:9/"))));
        }

        const string Patient = "{\"id\":42,\"national_identity_number\":\"784198512345671\",\"first_name\":\"Ali\",\"last_name\":\"Ahmed\",\"birth_date\":\"1985-01-31\",\"gender\":\"male\"}";

        static string AppConnect(string app, string settings, string data = Patient) =>
            "{\"command\":\"app_connect\",\"data\":{\"app\":\"" + app + "\",\"settings\":" + settings + ",\"data\":" + data + "}}";

        /// <summary>
        /// On Unix backslashes are ordinary file-name characters, so this is one file literally
        /// named C:\Apps\tool.exe in the working folder, made executable. By default the script
        /// writes its arguments into launched.txt.
        /// </summary>
        static void WriteTool(string script = "#!/bin/sh\necho \"$@\" > launched.txt\n")
        {
            File.WriteAllText("C:\\Apps\\tool.exe", script);
            File.SetUnixFileMode("C:\\Apps\\tool.exe", UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        static void WaitForLaunch()
        {
            // The tool's echo creates the file before it writes the line, so the wait lasts until
            // the line is there.
            for (int i = 0; i < 100 && !(File.Exists("launched.txt") && new FileInfo("launched.txt").Length > 0); i++)
            {
                Thread.Sleep(50);
            }

            Assert.True(File.Exists("launched.txt"), "the executable was not started");
        }

        /// <summary>
        /// C# and JSON escaping each double the backslashes, so the value is C:\Apps\tool.exe, the
        /// file WriteTool writes.
        /// </summary>
        const string Tool = "\"path\":\"C:\\\\Apps\\\\tool.exe\"";

        /// <summary>
        /// birthDate is the text expected for the patient's 1985-01-31: month first for clini_view
        /// and patient_gallery, day first for ez_dent_i and romexis. With none, the check is
        /// Contains of an empty string, so only the launch is tested.
        /// </summary>
        [Theory]
        [InlineData("clini_view", "", "01/31/1985")]
        [InlineData("dbs_win", "dbswin.dat")]
        [InlineData("easy_notes_pro", "notes.dat")]
        [InlineData("ez_dent_i", "", "31/01/1985")]
        [InlineData("legacy_invent_emr", "")]
        [InlineData("legacy_kodak", "data")]
        [InlineData("legacy_vix_win", "data")]
        [InlineData("patient_gallery", "", "01/31/1985")]
        [InlineData("quick_vision", "")]
        [InlineData("romexis", "", "31/01/1985")]
        [InlineData("sidexis", "")]
        [InlineData("sopro", "")]
        [InlineData("vix_win", "data")]
        public void AppConnectStartsEveryApplication(string app, string dataPath, string birthDate = null)
        {
            // A culture whose date separator is a dot, which the slashed dates must not take.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            WriteTool();
            File.WriteAllText("notes.dat", "");
            Directory.CreateDirectory("data");
            // A file literally named \sifiledb.ini whose FromStation0 names exchange.dat; this and
            // the window are set up for every case, whether or not the case uses them.
            File.WriteAllText("\\sifiledb.ini", "[File]\nFromStation0=exchange.dat\n");
            File.WriteAllText("exchange.dat", "");
            OpenQuickVisionWindow();

            var reply = Run(AppConnect(app, "{" + Tool + ",\"data_path\":\"" + dataPath + "\"}"));

            Assert.True((bool)reply["success"], reply.ToString());
            if (app == "dbs_win")
            {
                // dbs_win is checked through the file it writes, not through a launch; ez_dent_i
                // through linkage.xml.
                Assert.StartsWith("Ahmed;Ali;31.1.1985;42;", File.ReadAllText("dbswin.dat"));
            }
            else
            {
                WaitForLaunch();
                Assert.Contains(birthDate ?? "", File.ReadAllText(app == "ez_dent_i" ? "linkage.xml" : "launched.txt"));
            }
        }

        /// <summary>
        /// One folder for every test, because QuickVisionConnector keeps the window handle it
        /// found for the whole process.
        /// </summary>
        static void OpenQuickVisionWindow()
        {
            // The folder sits under the system temp path with a fixed name, not in the per-test
            // folder; the tests treat the file MjLinkWndClass in it as the open window.
            var windows = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "desklink-windows")).FullName;
            File.WriteAllText(Path.Combine(windows, "MjLinkWndClass"), "");
            // The user32 stand-in is native code, and reads the process environment itself.
            setenv("USER32_WINDOWS_DIR", windows, 1);
        }

        [System.Runtime.InteropServices.DllImport("libc")]
        static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void QuickVisionHandsThePatientToTheWindowItOpens()
        {
            OpenQuickVisionWindow();
            var window = Path.Combine(Path.GetTempPath(), "desklink-windows", "MjLinkWndClass");
            // With the window file deleted, no window exists at the start; the tool creates the
            // file after 1 second, so the connector must wait for the window, then write /P: with
            // the id, last name and first name into it.
            File.Delete(window);
            WriteTool("#!/bin/sh\nsleep 1\n: > '" + window + "'\n");

            Assert.True((bool)Run(AppConnect("quick_vision", "{" + Tool + "}"))["success"]);

            Assert.Equal("/P:42,Ahmed,Ali", File.ReadAllText(window));
        }

        [Fact]
        public void SidexisSwitchesOnListeningAndQueuesThreeLengthPrefixedRecords()
        {
            WriteTool();
            // A comment line and an unrelated [Other] section that must survive the connector
            // setting OffManConnected=1 in [OfficeManagement].
            File.WriteAllText("\\sifiledb.ini", "; exchange\n[File]\nFromStation0=exchange.dat\n[Other]\nKey=1\n");
            File.WriteAllText("exchange.dat", "");
            var longName = new string('a', 150);

            Run(AppConnect("sidexis", "{" + Tool + "}", Patient.Replace("\"Ali\"", "\"" + longName + "\"")));

            var ini = new IniFile("\\sifiledb.ini");
            Assert.Equal("1", ini.Read("OfficeManagement", "OffManConnected"));
            Assert.Equal("1", ini.Read("Other", "Key"));
            Assert.Null(ini.Read("Other", "Missing"));
            // Exactly three records must fill the file. Each starts with a little-endian two-byte
            // length that counts from the record's own first byte (bytes 44,1 mean 300), and its
            // second-to-last byte is a carriage return.
            var bytes = File.ReadAllBytes("exchange.dat");
            int position = 0;
            for (int record = 0; record < 3; record++)
            {
                int length = bytes[position] + 256 * bytes[position + 1];
                Assert.True(length > 150, "record " + record + " has length " + length);
                Assert.Equal((byte)'\r', bytes[position + length - 1 - 1]);
                position += length;
            }

            Assert.Equal(bytes.Length, position);
        }

        [Fact]
        public void AppConnectErrors()
        {
            WriteTool();
            // Neither path names an existing file: the script on disk is literally named
            // C:\Apps\tool.exe, so a bare tool.exe is not found either.
            Assert.Equal(310, ErrorCode(Run(AppConnect("romexis", "{\"path\":\"C:\\\\Apps\\\\missing.exe\"}"))));
            Assert.Equal(310, ErrorCode(Run(AppConnect("romexis", "{\"path\":\"tool.exe\"}"))));
            // The accessor picks national_identity_number, which the data lacks, giving 330; an id
            // that is not a number gives 320.
            Assert.Equal(330, ErrorCode(Run(AppConnect("romexis", "{" + Tool + ",\"client_id_accessor\":\"national_identity_number\"}", "{\"id\":42}"))));
            Assert.Equal(320, ErrorCode(Run(AppConnect("romexis", "{" + Tool + "}", "{\"id\":\"not a number\"}"))));
            Assert.Equal(120, ErrorCode(Run("{\"command\":\"app_connect\",\"data\":{}}")));
        }
    }
}

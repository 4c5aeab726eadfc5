/*
 * Holds the print spooler's settings: tax and non-tax caption matching, serial printer and POS
 * port, PDF output, XML folder polling, and a per-machine station and request id. Load and Import
 * fill the properties from the base class's store or from an XML file, and Save and Export write
 * them back; Load and Save also make the working folders. Load always runs LoadIDs, which reads
 * the id file, adds one to the request counter and writes the file back while a named lock is
 * held. Setting a wording or one of its matching flags rebuilds the matching forms of the captions
 * at once. Setting ErrorText clears the cached wrapped text that SplitErrorText rebuilds on its
 * next read.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace com.bratanix
{
    /// <summary>
    /// The property attributes are read by a property grid: Browsable(false) hides a member, and
    /// Category, DisplayName and DefaultValue group, label and reset the ones shown.
    /// </summary>
    public class GlobalParams : XDOMExportableParamsBase
    {
        /// <summary>
        /// Category titles for the property grid, grouping PDF, printer, spooler, tax and non-tax
        /// wording, XML polling, miscellaneous and POS settings.
        /// </summary>
        const string CTG_PDF = "Αρχεία PDF";
        const string CTG_SERIAL = "Παράμετροι εκτυπωτή";
        const string CTG_TAXSPOOLER = "Παράμετροι TaxSpooler";
        const string CTG_WORDING = "Λεκτικό φορολογικών στοιχείων";
        const string CTG_NONTAX_WORDING = "Λεκτικό μη φορολογικών στοιχείων";
        const string CTG_XML = "Ανίχνευση XML αρχείων";
        const string CTG_MISC = "Διάφορα";
        const string CTG_POS = "Παράμετροι POS";

        const string DEFAULT_WORDING = "ΑΠΟΔΕΙΞΗ ΛΙΑΝΙΚΩΝ ΣΥΝΑΛΛΑΓΩΝ";
        const string DEFAULT_ERRORTEXT = "ΧΩΡΙΣ ΣΗΜΑΝΣΗ ΛΟΓΩ ΒΛΑΒΗΣ ΤΗΣ ΕΑΦΔΣΣ ΜΕ ΑΡΙΘΜΟ ΜΗΤΡΩΟΥ ΧΧΧΧΧΧΧΧΧΧΧ";
        const string DEFAULT_STRINGID = "ALPHA";
        const string DEFAULT_HOST = "127.0.0.1";
        const string DEFAULT_PORT = "COM3";
        const string DEFAULT_XML_FOLDER = @"c:\abxml";
        const string DEFAULT_XML_STORAGE = @"c:\abxml\save";
        const string DEFAULT_PDF_FOLDER = @"c:\abpdf";
        const string DEFAULT_PDF_STORAGE = @"c:\abpdf\merge";
        const int DEF_HRES = 200;
        const int DEF_VRES = 200;
        const int DEF_XMLDELAY = 1000;
        const int DEF_XMLDAYS = 10;
        const int DEF_CHUNK_SIZE = 2048;
        const int DEF_TIME_GAP = 0;
        const int DEF_AUTO_FEED_PAPER = 6;

        /// <summary>
        /// Defaults for the printer port built in the constructor; they appear again as the
        /// DefaultValue of the matching Serial* properties.
        /// </summary>
        const int DEF_BAUD = 115200;
        const int DEF_DATABITS = 8;

        const int DEF_TIMEOUT = 120;
        const int DEF_PDFTIMEOUT = 15;
        const int MIN_PDFTIMEOUT = 3;

        const ModeQrEnum DEF_MODEQR = ModeQrEnum.Bitmap;
        const InvertedEnum DEF_INVERTED = InvertedEnum.Hidden;

        const bool DEF_KEEP_OUTPUT = false;
        const bool DEF_ALT_LOAD = true;
        const bool DEF_PDFTAXONLY = true;
        const bool DEF_PROXY = false;

        /// <summary>
        /// LoadIDs and SaveIDs lock the first LOCK_SIZE bytes of the id file and retry LOCK_RETRIES
        /// times, LOCK_SLEEP_TIME ms apart, so a busy file is waited on for about half a second.
        /// ID_LOCK_NAME names the lock shared between processes.
        /// </summary>
        const int LOCK_SIZE = 8;
        const int LOCK_RETRIES = 5;
        const int LOCK_SLEEP_TIME = 100;
        const string ID_LOCK_NAME = "TaxSpoolerIDs";

        public enum ModeQrEnum { Bitmap = 0, Command };
        public enum InvertedEnum { Hidden = 0, Inverted, Normal};

        string m_PDF = string.Empty;
        string m_ErrorText = string.Empty;
        /// <summary>
        /// Cache for SplitErrorText; null means it must be rebuilt from ErrorText.
        /// </summary>
        string m_Split;
        readonly string m_EscFile = string.Empty;
        int m_XMLDelay = DEF_XMLDELAY;
        int m_XMLDays = DEF_XMLDAYS;
        int m_hRes = DEF_HRES;
        int m_vRes = DEF_VRES;
        int m_Chunk = DEF_CHUNK_SIZE;
        int m_PDFTimeout = DEF_PDFTIMEOUT;

        /// <summary>
        /// wording and procwording back Wording and ProcWording; nows backs NoWhitespace, and
        /// RefreshProcWording reads it.
        /// </summary>
        string wording = DEFAULT_WORDING;
        string procwording = string.Empty;
        bool nows = true;

        /// <summary>
        /// The non-tax list is readonly and is cleared and refilled in place, so a reference taken
        /// through NTProcWording sees later changes.
        /// </summary>
        string _ntwording;
        readonly List<string> _ntprocwording = new List<string>();
        bool _ntnows = true;
        /// <summary>
        /// Separator for splitting NTWording into lines; any '\r' left on a line is removed by the
        /// Trim that follows.
        /// </summary>
        readonly char[] cr = new char[] { '\n' };

        /// <summary>
        /// Builds an instance with a null key and no local-machine flag, for derived classes.
        /// </summary>
        protected GlobalParams() : this(false, null)
        {
        }

        public GlobalParams(string key) : this(false, key)
        {
        }

        /// <summary>
        /// Sets every setting to its default through the property setters, so the clamps and the
        /// wording rebuilds run here too. Serial is built before any Serial* property can be read,
        /// since those properties read Serial without a null check.
        /// </summary>
        public GlobalParams(bool localmachine, string key) : base(localmachine, key)
        {
            StringId = DEFAULT_STRINGID; Host = DEFAULT_HOST; ErrorText = DEFAULT_ERRORTEXT;
            Timeout = DEF_TIMEOUT; ModeQR = DEF_MODEQR; Proxy = DEF_PROXY; ChunkSize = DEF_CHUNK_SIZE; TimeGap = DEF_TIME_GAP;
            HorzResolution = DEF_HRES; VertResolution = DEF_VRES;
            XMLFolder = DEFAULT_XML_FOLDER; XMLStorage = DEFAULT_XML_STORAGE;
            PDFFolder = DEFAULT_PDF_FOLDER; PDFStorage = DEFAULT_PDF_STORAGE; PDFTaxOnly = DEF_PDFTAXONLY;
            // Wording is set before NoWhitespace and CaseSensitive, but each flag setter rebuilds
            // ProcWording again, so once the line has run ProcWording reflects all three.
            Wording = DEFAULT_WORDING; NoWhitespace = true; CaseSensitive = false; NTWording = string.Empty; NTNoWhitespace = true; NTCaseSensitive = false;
            TimeGap = DEF_TIME_GAP; AutoFeedPaper = DEF_AUTO_FEED_PAPER;
            KeepOutput = DEF_KEEP_OUTPUT; AltLoad = DEF_ALT_LOAD; Inverted = DEF_INVERTED;
            // The printer port starts on COM3 at 115200 baud, odd parity, 8 data bits, one stop
            // bit and XON/XOFF flow control, with DTR and RTS off.
            Serial = new SerialPort(DEFAULT_PORT, DEF_BAUD, Parity.Odd, DEF_DATABITS, StopBits.One)
                { Handshake = Handshake.XOnXOff, DtrEnable = false, RtsEnable = false };
            // Only the port name of the POS port is set; every other SerialPort setting keeps the
            // class default.
            POSSerial = new SerialPort() { PortName = "COM7" };
            EscFile = string.Empty;
            EscSequences = new Dictionary<string, string>();
        }

        /// <summary>
        /// Load reads it with a default of true, so it is true only when the store has no value
        /// yet; Save and Export always write false.
        /// </summary>
        [Browsable(false), DefaultValue(false)]
        public bool FirstTime { get; private set; }

        /// <summary>
        /// Writes every setting to an XML document through PrepareXml, the SaveValueXml calls and
        /// FlushXml, and returns FlushXml's result. StationId and RequestId are not exported, and
        /// the path of the running executable is added.
        /// </summary>
        public override bool Export(string xml)
        {
            PrepareXml();
            SaveValueXml("FirstTime", false); SaveValueXml("StringId", StringId); SaveValueXml("Host", Host); SaveValueXml("ErrorText", ErrorText);
            SaveValueXml("Timeout", Timeout); SaveValueXml("ModeQR", (int)ModeQR); SaveValueXml("Proxy", Proxy);
            SavePortXml("Serial", Serial);
            SaveValueXml("ChunkSize", ChunkSize); SaveValueXml("TimeGap", TimeGap);
            SaveValueXml("HorizontalResolution", HorzResolution); SaveValueXml("VerticalResolution", VertResolution);
            SaveValueXml("PDFPrinter", PDFPrinter); SaveValueXml("PDFFolder", PDFFolder); SaveValueXml("PDFStorage", PDFStorage);
            SaveValueXml("PDFTimeout", PDFTimeout); SaveValueXml("PDFTaxOnly", PDFTaxOnly);
            SaveValueXml("Wording", Wording);
            SaveValueXml("NoWhitespace", NoWhitespace);
            SaveValueXml("CaseSensitive", CaseSensitive);
            SaveValueXml("NTWording", NTWording);
            SaveValueXml("NTNoWhitespace", NTNoWhitespace);
            SaveValueXml("NTCaseSensitive", NTCaseSensitive);
            SaveValueXml("AutoFeedPaper", AutoFeedPaper);
            SaveValueXml("KeepOutput", KeepOutput); SaveValueXml("AltLoad", AltLoad); SaveValueXml("Inverted", Inverted);
            SaveValueXml("XMLFolder", XMLFolder); SaveValueXml("XMLStorage", XMLStorage);
            SaveValueXml("XMLDelay", XMLDelay); SaveValueXml("XMLDays", XMLDays);
            SaveValueXml("Executable", Application.ExecutablePath);
            SavePortXml("POSSerial", POSSerial);
            SaveValueXml("EscFile", EscFile);

            return FlushXml(xml);
        }

        /// <summary>
        /// Reads the settings from an XML document. When it loads, each missing key falls back to
        /// its default and the result is stored through Save; when it does not, the settings are
        /// left unchanged and false is returned.
        /// </summary>
        public override bool Import(string xml)
        {
            bool ok = LoadXml(xml);
            if (ok)
            {
                FirstTime = LoadBooleanXml("FirstTime", true);
                StringId = LoadStringXml("StringId", DEFAULT_STRINGID);
                Host = LoadStringXml("Host", DEFAULT_HOST);
                ErrorText = LoadStringXml("ErrorText", DEFAULT_ERRORTEXT);
                Timeout = LoadIntXml("Timeout", DEF_TIMEOUT);
                // The stored number is cast to the enum without a range check, so a number that is
                // not a member still ends up in ModeQR.
                ModeQR = (ModeQrEnum)LoadIntXml("ModeQR", (int)DEF_MODEQR);
                Proxy = LoadBooleanXml("Proxy", DEF_PROXY);
                // The current port is passed as the fallback, so a missing key keeps the port
                // already in place.
                Serial = LoadPortXml("Serial", Serial);
                ChunkSize = LoadIntXml("ChunkSize", DEF_CHUNK_SIZE);
                TimeGap = LoadIntXml("TimeGap", DEF_TIME_GAP);
                HorzResolution = LoadIntXml("HorizontalResolution", DEF_HRES);
                VertResolution = LoadIntXml("VerticalResolution", DEF_VRES);
                PDFPrinter = LoadStringXml("PDFPrinter", string.Empty);
                PDFFolder = LoadStringXml("PDFFolder", DEFAULT_PDF_FOLDER);
                PDFStorage = LoadStringXml("PDFStorage", DEFAULT_PDF_STORAGE);
                PDFTimeout = LoadIntXml("PDFTimeout", DEF_PDFTIMEOUT);
                PDFTaxOnly = LoadBooleanXml("PDFTaxOnly", DEF_PDFTAXONLY);
                Wording = LoadStringXml("Wording", DEFAULT_WORDING);
                NoWhitespace = LoadBooleanXml("NoWhitespace", true);
                CaseSensitive = LoadBooleanXml("CaseSensitive", false);
                NTWording = LoadStringXml("NTWording", string.Empty);
                NTNoWhitespace = LoadBooleanXml("NTNoWhitespace", true);
                NTCaseSensitive = LoadBooleanXml("NTCaseSensitive", false);
                AutoFeedPaper = LoadIntXml("AutoFeedPaper", DEF_AUTO_FEED_PAPER);
                KeepOutput = LoadBooleanXml("KeepOutput", DEF_KEEP_OUTPUT);
                AltLoad = LoadBooleanXml("AltLoad", DEF_ALT_LOAD);
                Inverted = (InvertedEnum)LoadIntXml("Inverted", (int)DEF_INVERTED);
                // Unlike Load, a missing XMLFolder here becomes empty rather than the default
                // folder.
                XMLFolder = LoadStringXml("XMLFolder", string.Empty);
                // XMLStorage falls back to a "save" subfolder of the folder just read, for example
                // "d:\in" gives "d:\in\save", or to empty when XMLFolder is empty.
                XMLStorage = LoadStringXml("XMLStorage", string.IsNullOrEmpty(XMLFolder) ? string.Empty : Path.Combine(XMLFolder, "save"));
                XMLDelay = LoadIntXml("XMLDelay", DEF_XMLDELAY);
                XMLDays = LoadIntXml("XMLDays", DEF_XMLDAYS);
                POSSerial = LoadPortXml("POSSerial", POSSerial);
                EscFile = LoadStringXml("EscFile", EscFile);

                // Import does not read the ids, so Save writes back the StationId and RequestId
                // already held in memory.
                Save();
            }
            return ok;
        }

        /// <summary>
        /// Writes every setting to the base class's store, writes the id file through SaveIDs, and
        /// then creates any missing folders.
        /// </summary>
        public override void Save()
        {
            SaveValue("FirstTime", false); SaveValue("StringId", StringId); SaveValue("Host", Host); SaveValue("ErrorText", ErrorText);
            SaveValue("Timeout", Timeout); SaveValue("ModeQR", (int)ModeQR); SaveValue("Proxy", Proxy);
            // Writes the id file only when StationId is not zero; see SaveIDs.
            SaveIDs();
            SavePort("Serial", Serial);
            SaveValue("ChunkSize", ChunkSize); SaveValue("TimeGap", TimeGap);
            SaveValue("HorizontalResolution", HorzResolution); SaveValue("VerticalResolution", VertResolution);
            SaveValue("PDFPrinter", PDFPrinter); SaveValue("PDFFolder", PDFFolder); SaveValue("PDFStorage", PDFStorage);
            SaveValue("PDFTimeout", PDFTimeout); SaveValue("PDFTaxOnly", PDFTaxOnly);
            SaveValue("Wording", Wording);
            SaveValue("NoWhitespace", NoWhitespace);
            SaveValue("CaseSensitive", CaseSensitive);
            SaveValue("NTWording", NTWording);
            SaveValue("NTNoWhitespace", NTNoWhitespace);
            SaveValue("NTCaseSensitive", NTCaseSensitive);
            SaveValue("AutoFeedPaper", AutoFeedPaper);
            // Inverted is stored as its number, which Load casts back to the enum.
            SaveValue("KeepOutput", KeepOutput); SaveValue("AltLoad", AltLoad); SaveValue("Inverted", (int) Inverted);
            SaveValue("XMLFolder", XMLFolder); SaveValue("XMLStorage", XMLStorage);
            SaveValue("XMLDelay", XMLDelay); SaveValue("XMLDays", XMLDays);
            SaveValue("Executable", Application.ExecutablePath);
            SavePort("POSSerial", POSSerial);
            SaveValue("EscFile", EscFile);

            // Runs after the values are written, so a folder that cannot be created leaves the
            // stored settings in place.
            CreateFolders();
        }

        /// <summary>
        /// Reads every setting from the store, falling back to the constants for missing values,
        /// and then creates any missing folders.
        /// </summary>
        public override void Load()
        {
            FirstTime = LoadBoolean("FirstTime", true);
            StringId = LoadString("StringId", DEFAULT_STRINGID);
            Host = LoadString("Host", DEFAULT_HOST);
            ErrorText = LoadString("ErrorText", DEFAULT_ERRORTEXT);
            Timeout = LoadInt("Timeout", DEF_TIMEOUT);
            ModeQR = (ModeQrEnum)LoadInt("ModeQR", (int)DEF_MODEQR);
            Proxy = LoadBoolean("Proxy", DEF_PROXY);
            // Also advances the request counter in the id file, so each Load call takes the next
            // RequestId.
            LoadIDs();
            Serial = LoadPort("Serial", Serial);
            ChunkSize = LoadInt("ChunkSize", DEF_CHUNK_SIZE);
            TimeGap = LoadInt("TimeGap", DEF_TIME_GAP);
            HorzResolution = LoadInt("HorizontalResolution", DEF_HRES);
            VertResolution = LoadInt("VerticalResolution", DEF_VRES);
            PDFPrinter = LoadString("PDFPrinter", string.Empty);
            PDFFolder = LoadString("PDFFolder", DEFAULT_PDF_FOLDER);
            PDFStorage = LoadString("PDFStorage", DEFAULT_PDF_STORAGE);
            PDFTimeout = LoadInt("PDFTimeout", DEF_PDFTIMEOUT);
            PDFTaxOnly = LoadBoolean("PDFTaxOnly", DEF_PDFTAXONLY);
            // Wording is read before the two flags after it, but each flag setter rebuilds
            // ProcWording, so the final ProcWording matches all three stored values.
            Wording = LoadString("Wording", DEFAULT_WORDING);
            NoWhitespace = LoadBoolean("NoWhitespace", true);
            CaseSensitive = LoadBoolean("CaseSensitive", false);
            NTWording = LoadString("NTWording", string.Empty);
            NTNoWhitespace = LoadBoolean("NTNoWhitespace", true);
            NTCaseSensitive = LoadBoolean("NTCaseSensitive", false);
            AutoFeedPaper = LoadInt("AutoFeedPaper", DEF_AUTO_FEED_PAPER);
            KeepOutput = LoadBoolean("KeepOutput", DEF_KEEP_OUTPUT);
            AltLoad = LoadBoolean("AltLoad", DEF_ALT_LOAD);
            Inverted = (InvertedEnum)LoadInt("Inverted", (int)DEF_INVERTED);
            XMLFolder = LoadString("XMLFolder", DEFAULT_XML_FOLDER);
            XMLStorage = LoadString("XMLStorage", DEFAULT_XML_STORAGE);
            XMLDelay = LoadInt("XMLDelay", DEF_XMLDELAY);
            XMLDays = LoadInt("XMLDays", DEF_XMLDAYS);
            POSSerial = LoadPort("POSSerial", POSSerial);
            EscFile = LoadString("EscFile", string.Empty);

            CreateFolders();
        }

        /// <summary>
        /// Creates PDFFolder, XMLFolder and XMLStorage when they do not exist; PDFStorage is not
        /// created here.
        /// </summary>
        void CreateFolders()
        {
            // The empty catch lets an error on one folder pass without stopping the others; an
            // empty path, for example, fails Directory.Exists and then makes CreateDirectory
            // throw, and that is swallowed.
            foreach (string folder in new string[] { PDFFolder, XMLFolder, XMLStorage })
                try
                {
                    if (!Directory.Exists(folder))
                    {
                        Log.WriteEntry("Will create folder " + folder);
                        Directory.CreateDirectory(folder);
                    }
                }
                catch { }
        }

        /// <summary>
        /// Καθορίζει το μοναδικό lock
        /// </summary>
        void LoadIDs()
        {
            // Sets StationId and RequestId from the id file and then writes the file back through
            // SaveIDs, so the stored request counter moves forward by one on each call.
            Log.WriteEntry("LoadIDs() start");
            // Held from the read until SaveIDs has written the new counter, so two processes never
            // read the same RequestId.
            var idLock = new SingleGlobalInstance(ID_LOCK_NAME);
            FileStream fs = null;
            byte[] raw = new byte[LOCK_SIZE];
            bool locked = false, readFailed = false;
            int retry = 0;
            string file = GetIdFile();

            // Προεπιλογές
            StationId = 0;
            try
            {
                if (File.Exists(file))
                {
                    fs = File.OpenRead(file);
                    // Only an IOException is retried, with a pause of LOCK_SLEEP_TIME ms each
                    // time; any other exception ends the loop at once.
                    do
                    {
                        try
                        {
                            fs.Lock(0, LOCK_SIZE); locked = true;
                        }
                        catch (IOException ce)
                        {
                            retry++;
                            Log.WriteEntry(string.Format("LoadIDs() #{0}: {1}", retry, ce.Message));
                            Thread.Sleep(LOCK_SLEEP_TIME);
                        }
                        catch (Exception ge)
                        {
                            Log.WriteEntry("LoadIDs(): " + ge.Message);
                            break;
                        }
                    }
                    while ((!locked) && (retry < LOCK_RETRIES));

                    // A full record is 8 bytes: StationId in bytes 0 to 3 and the last used
                    // RequestId in bytes 4 to 7, in the machine's byte order. A file holding 12345
                    // and 41 gives StationId 12345 and RequestId 42, and SaveIDs then stores 42.
                    if (fs.Read(raw, 0, LOCK_SIZE) == LOCK_SIZE)
                    {
                        StationId = BitConverter.ToInt32(raw, 0);
                        RequestId = BitConverter.ToInt32(raw, 4) + 1;
                    }
                }
            }
            catch { readFailed = true; }
            finally
            {
                if (fs != null)
                {
                    // Unlock can throw, for example when the lock was never taken, so its error is
                    // swallowed before the stream is closed.
                    try { fs.Unlock(0, LOCK_SIZE); }
                    catch { }
                    fs.Close();
                }
            }
            // This covers a missing or short file. A new station id is drawn from a Random seeded
            // with the process id, and numbering restarts at 1. A file that exists but can't be read
            // keeps its ids: StationId stays 0, and SaveIDs does not write over it.
            if (StationId == 0 && !readFailed)
            {
                // Random.Next returns a value from 0 up to but not including int.MaxValue, so the
                // new station id is never negative.
                StationId = new Random(Process.GetCurrentProcess().Id).Next();
                RequestId = 1;
            }
            SaveIDs();
            idLock.Dispose();
            Log.WriteEntry("LoadIDs() end");
        }

        /// <summary>
        /// Returns the path of ID.dat in a fixed subfolder of the common application-data folder,
        /// creating the folder when it is missing; a failure to create it is ignored, and the path
        /// is still returned.
        /// </summary>
        static string GetIdFile()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"PosVendor\TaxSpooler");
            try
            {
                if (!Directory.Exists(folder))
                    Directory.CreateDirectory(folder);
            }
            catch { }
            return Path.Combine(folder, "ID.dat");
        }

        /// <summary>
        /// Αποθηκεύει το StationId και το RequestId στο ειδικό αρχείο
        /// </summary>
        void SaveIDs()
        {
            // StationId 0 means no ids were read, or the ID file could not be read: it is left as it is.
            if (StationId == 0) return;
            // File.Create empties any existing file before the new 8-byte record is written.
            string file = GetIdFile();
            FileStream fs = null;
            bool locked = false;
            int retry = 0;

            try
            {
                // Any failure while creating or writing the file is logged as an error and not
                // thrown, so Save goes on with the rest of the settings.
                fs = File.Create(file);
                do
                {
                    try
                    {
                        fs.Lock(0, LOCK_SIZE); locked = true;
                    }
                    catch (IOException ce)
                    {
                        retry++;
                        Log.WriteEntry(string.Format("SaveIDs() #{0}: {1}", retry, ce.Message));
                        Thread.Sleep(LOCK_SLEEP_TIME);
                    }
                    catch (Exception ge)
                    {
                        Log.WriteEntry("SaveIDs(): " + ge.Message);
                        break;
                    }
                }
                while ((!locked) && (retry < LOCK_RETRIES));

                // The record layout matches the one LoadIDs reads: StationId first, then
                // RequestId, 4 bytes each.
                fs.Write(BitConverter.GetBytes(StationId), 0, 4);
                fs.Write(BitConverter.GetBytes(RequestId), 0, 4);
            }
            catch
            {
                Log.ErrMsg("Απέτυχε το σώσιμο του αρχείου " + file);
            }
            finally
            {
                if (fs != null)
                {
                    try { fs.Unlock(0, LOCK_SIZE); }
                    catch { }
                    fs.Close();
                }
            }
        }

        public override object Clone()
        {
            // Copies the settings into a new instance built on the same store key. The private-set
            // properties can be set in the initializer because the code runs inside the class, and
            // EscSequences starts as the new instance's own empty dictionary.
            GlobalParams gp = new GlobalParams(UsesLocalMachine, RegistryString)
            {
                FirstTime = FirstTime,
                StationId = StationId, RequestId = RequestId,
                StringId = StringId, ErrorText = ErrorText, Timeout = Timeout,
                ModeQR = ModeQR, Proxy = Proxy, ChunkSize = ChunkSize, TimeGap = TimeGap,
                Host = Host,
                PDFPrinter = PDFPrinter, PDFFolder = PDFFolder, PDFStorage = PDFStorage,
                PDFTimeout = PDFTimeout, PDFTaxOnly = PDFTaxOnly,
                Wording = Wording, NoWhitespace = NoWhitespace, CaseSensitive = CaseSensitive,
                NTWording = NTWording, NTNoWhitespace = NTNoWhitespace, NTCaseSensitive = NTCaseSensitive,
                AutoFeedPaper = AutoFeedPaper, KeepOutput = KeepOutput, AltLoad = AltLoad, Inverted = Inverted,
                XMLFolder = XMLFolder, XMLDelay = XMLDelay, XMLStorage = XMLStorage, XMLDays = XMLDays,
                HorzResolution = HorzResolution, VertResolution = VertResolution,
                NoPrinterFunc = NoPrinterFunc, NoPortFunc = NoPortFunc,
                EscFile = EscFile
            };
            // The clone gets its own SerialPort with the same line settings, so disposing either
            // instance does not dispose the other's port.
            if (Serial != null)
                gp.Serial = new SerialPort(Serial.PortName, Serial.BaudRate, Serial.Parity, Serial.DataBits, Serial.StopBits)
                    { Handshake = Serial.Handshake, DtrEnable = Serial.DtrEnable, RtsEnable = Serial.RtsEnable };
            // Only the POS port name is copied, matching the way the constructor sets up that
            // port.
            if (POSSerial != null)
                gp.POSSerial = new SerialPort() { PortName = POSSerial.PortName };

            return gp;
        }

        /// <summary>
        /// Ο φάκελος ανίχνευσης
        /// </summary>
        [CategoryAttribute(CTG_XML), DisplayName("Κατάλογος ανίχνευσης XML αρχείων"), DefaultValue(DEFAULT_XML_FOLDER),
        DescriptionAttribute("O φάκελος από τον οποίο θα παραλαμβάνονται τα αρχεία προς εκτύπωση")]
        public string XMLFolder { get; set; }

        /// <summary>
        /// Ο φάκελος αποθήκευσης
        /// </summary>
        [CategoryAttribute(CTG_XML), DisplayName("Κατάλογος αποθήκευσης XML αρχείων"), DefaultValue(DEFAULT_XML_STORAGE),
        DescriptionAttribute("O φάκελος στον οποίο θα αποθηκεύονται τα αρχεία προς εκτύπωση")]
        public string XMLStorage { get; set; }

        /// <summary>
        /// Καθυστέρηση επεξεργασίας αρχείων για αποφυγή πολλαπλού processing
        /// </summary>
        [CategoryAttribute(CTG_XML), DisplayName("Χρόνος επεξεργασίας XML αρχείων (msec)"), DefaultValue(DEF_XMLDELAY)]
        public int XMLDelay
        {
            get { return m_XMLDelay; }
            // Values under 100 ms are raised to 100; for example, 20 is stored as 100.
            set { m_XMLDelay = (value < LOCK_SLEEP_TIME) ? LOCK_SLEEP_TIME : value; }
        }

        /// <summary>
        /// Για πόσες ημέρες θα κρατιούνται αποθηκευμένα τα αρχεία
        /// </summary>
        [CategoryAttribute(CTG_XML), DisplayName("Χρόνος αποθήκευσης XML αρχείων (ημέρες)"), DefaultValue(DEF_XMLDAYS)]
        public int XMLDays
        {
            get { return m_XMLDays; }
            // Negative day counts are stored as 0.
            set { m_XMLDays = value < 0 ? 0 : value; }
        }

        /// <summary>
        /// Οι φορολογικές λεζάντες
        /// </summary>
        [CategoryAttribute(CTG_WORDING), DisplayName("Λεκτικό φορολογικών στοιχείων"), DefaultValue(DEFAULT_WORDING)]
        public string Wording
        {
            get { return wording; }
            // The value is not stored as given: RefreshProcWording stores it trimmed and rebuilds
            // ProcWording.
            set { RefreshProcWording(value); }
        }

        /// <summary>
        /// Stores the trimmed text in wording and its matching form in procwording: upper-cased
        /// unless CaseSensitive, then passed through Static.ClearWhitespace when NoWhitespace is
        /// set. For example, " Receipt " with the default flags is stored as "Receipt" and matched
        /// as the result of ClearWhitespace on "RECEIPT".
        /// </summary>
        void RefreshProcWording(string value)
        {
            procwording = string.Empty;
            // Null or empty input clears both fields before Trim is reached.
            if (string.IsNullOrEmpty(value))
            {
                wording = string.Empty;
                return;
            }
            string w = value.Trim();
            wording = w;
            // Text made only of whitespace trims to empty, so wording is empty and procwording
            // stays empty.
            if (!string.IsNullOrEmpty(w))
            {
                if (!CaseSensitive)
                    w = w.ToUpper();
                if (NoWhitespace)
                    w = Static.ClearWhitespace(w);
                procwording = w;
            }
        }

        /// <summary>
        /// Οι φορολογικές λεζάντες σε εσωτερική μορφή
        /// </summary>
        [CategoryAttribute(CTG_WORDING), Browsable(false)]
        public string ProcWording { get { return procwording; } }

        [CategoryAttribute(CTG_WORDING), DisplayName("Έλεγχος χωρίς κενά"), DefaultValue(true)]
        public bool NoWhitespace
        {
            get { return nows; }
            set
            {
                // Setting the flag rebuilds ProcWording from the current Wording, so it takes
                // effect without setting Wording again.
                nows = value;
                RefreshProcWording(Wording);
            }
        }

        [CategoryAttribute(CTG_WORDING), DisplayName("Διάκριση μικρών/κεφαλαίων"), DefaultValue(false)]
        public bool CaseSensitive
        {
            get { return cs; }
            set
            {
                cs = value;
                RefreshProcWording(Wording);
            }
        }
        /// <summary>
        /// Backs CaseSensitive; it is a field initializer, so it is already false when the
        /// constructor body sets Wording.
        /// </summary>
        bool cs = false;

        /// <summary>
        /// Οι μη φορολογικές λεζάντες που θα αποκοπούν
        /// </summary>
        [CategoryAttribute(CTG_NONTAX_WORDING), DisplayName("Λεκτικά προς αποκοπή"),
        Description("Λεκτικά προς αποκοπή από μη φορολογικά στοιχεία"), DefaultValue(""),
        Editor("System.ComponentModel.Design.MultilineStringEditor, System.Design", "System.Drawing.Design.UITypeEditor")]
        public string NTWording
        {
            get { return _ntwording; }
            set { RefreshNTProcWording(value); }
        }

        /// <summary>
        /// Splits the value into lines and trims each line. Non-empty lines are kept, joined with
        /// '\n', as NTWording, and each is also added to NTProcWording, upper-cased unless
        /// NTCaseSensitive and passed through Static.ClearWhitespace when NTNoWhitespace is set.
        /// </summary>
        void RefreshNTProcWording(string value)
        {
            _ntprocwording.Clear();
            // Null or whitespace-only input leaves NTProcWording empty and NTWording an empty
            // string.
            if (iFunc.IsNullOrWhiteSpace(value))
            {
                _ntwording = string.Empty;
                return;
            }
            // RemoveEmptyEntries drops the empty pieces between adjacent '\n' characters; lines
            // that are only spaces or '\r' are dropped by the Trim check below. For example,
            // "a\r\n\r\n b " gives NTWording "a\nb" and, with the default flags, two entries built
            // from "A" and "B".
            string[] lines = value.Split(cr, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder wbuf = new StringBuilder();
            foreach (string l in lines)
            {
                string w = l.Trim();
                if (!string.IsNullOrEmpty(w))
                {
                    wbuf.AppendFormat("{0}\n", w);
                    if (!NTCaseSensitive)
                        w = w.ToUpper();
                    if (NTNoWhitespace)
                        w = Static.ClearWhitespace(w);
                    _ntprocwording.Add(w);
                }
            }
            // The final Trim removes the '\n' left after the last line.
            _ntwording = wbuf.ToString().Trim();
        }

        /// <summary>
        /// Οι μη φορολογικές λεζάντες σε εσωτερική μορφή
        /// </summary>
        [CategoryAttribute(CTG_NONTAX_WORDING), Browsable(false)]
        public IEnumerable<string> NTProcWording { get { return _ntprocwording; } }

        [CategoryAttribute(CTG_NONTAX_WORDING), DisplayName("Έλεγχος χωρίς κενά"), DefaultValue(true)]
        public bool NTNoWhitespace
        {
            get { return _ntnows; }
            set
            {
                _ntnows = value;
                // Rebuilds NTProcWording from the stored NTWording so the new flag takes effect at
                // once.
                RefreshNTProcWording(NTWording);
            }
        }

        [CategoryAttribute(CTG_NONTAX_WORDING), DisplayName("Διάκριση μικρών/κεφαλαίων"), DefaultValue(false)]
        public bool NTCaseSensitive
        {
            get { return ntcs; }
            set
            {
                ntcs = value;
                RefreshNTProcWording(NTWording);
            }
        }
        /// <summary>
        /// Backs NTCaseSensitive; like cs, it is already false when the constructor sets NTWording.
        /// </summary>
        bool ntcs = false;

        /// <summary>
        /// Only LoadIDs and Clone set it; zero means no station id is held, and SaveIDs then writes
        /// nothing.
        /// </summary>
        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Ταυτότητα σταθμού εργασίας"), ReadOnly(true)]
        public int StationId { get; private set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Ταυτότητα αιτήματος"), ReadOnly(true)]
        public int RequestId { get; private set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Διεύθυνση IP ή δικτυακό όνομα"), DefaultValue(DEFAULT_HOST)]
        public string Host { get; set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Αντιστοίχιση εκτυπωτή Windows/Virtual"), DefaultValue(DEFAULT_STRINGID)]
        public string StringId { get; set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Κείμενο αδυναμίας λήψης υπογραφής"), DefaultValue(DEFAULT_ERRORTEXT)]
        public string ErrorText
        {
            get { return m_ErrorText; }
            set
            {
                // The cache is cleared only when the text really changes, so setting the same
                // value keeps the wrapped text already built.
                if (m_ErrorText != value)
                {
                    m_ErrorText = value;
                    m_Split = null;
                }
            }
        }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Timeout επικοινωνίας (sec)"), DefaultValue(DEF_TIMEOUT)]
        public int Timeout { get; set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("Τρόπος εκτύπωσης QR Codes"), DefaultValue(DEF_MODEQR)]
        public ModeQrEnum ModeQR { get; set; }

        [CategoryAttribute(CTG_TAXSPOOLER), DisplayName("TaxAPI μέσω proxy"), DefaultValue(DEF_PROXY)]
        public bool Proxy { get; set; }

        [CategoryAttribute(CTG_PDF), DisplayName("Eκτυπωτής PDF"), DefaultValue(""),
        DescriptionAttribute("O εκτυπωτής που θα χρησιμοποιηθεί για την παραγωγή αρχείου PDF")]
        public String PDFPrinter
        {
            get { return m_PDF; }
            // CheckAndReturnPrinter decides what ends up in m_PDF.
            set { CheckAndReturnPrinter(value, ref m_PDF, true); }
        }

        [CategoryAttribute(CTG_PDF), DisplayName("Φάκελος PDF"), DefaultValue(DEFAULT_PDF_FOLDER),
        DescriptionAttribute("Ο φάκελος όπου αποθηκεύονται τα παραγόμενα PDF. Αν είναι κενός χρησιμοποιείται ο τρέχον κατάλογος.")]
        public string PDFFolder { get; set; }

        [CategoryAttribute(CTG_PDF), DisplayName("Τελική θέση PDF"), DefaultValue(DEFAULT_PDF_STORAGE),
        DescriptionAttribute("Ο φάκελος όπου μεταφέρονται τα παραγόμενα PDF. Αν είναι κενός δε γίνεται μεταφορά.")]
        public string PDFStorage { get; set; }

        [CategoryAttribute(CTG_PDF), DisplayName("Timeout δημιουργίας PDF (sec)"), DefaultValue(DEF_PDFTIMEOUT),
        DescriptionAttribute("Ο χρόνος που διατίθεται για τη δημιουργία του PDF. Αν δεν έχει ολοκληρωθεί, διακόπτεται. Ελάχιστη επιτρεπόμενη αξία, " + "3" + " δευτερόλεπτα.")]
        public int PDFTimeout
        {
            get { return m_PDFTimeout; }
            // Values under MIN_PDFTIMEOUT are raised to 3 seconds; for example, 1 is stored as 3.
            set { m_PDFTimeout = value < MIN_PDFTIMEOUT ? 3 : value; }
        }

        [CategoryAttribute(CTG_PDF), DisplayName("Εκτύπωση μόνο φορολογικών τμημάτων"), DefaultValue(DEF_PDFTAXONLY),
        DescriptionAttribute("Κάθε νόμιμη απόδειξη περιέχει ένα ή περισσότερα τμήματα που είναι ψηφιακά υπογεγραμμένα και άλλα που δεν είναι. Η παράμετρος καθορίζει αν θα τα τυπωθούν μόνο τα πρώτα.")]
        public bool PDFTaxOnly { get; set; }

        [Browsable(false)]
        public SerialPort Serial { get; set; }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Θύρα εκτυπωτή"), DefaultValue(DEFAULT_PORT),
        DescriptionAttribute("Η σειριακή θύρα στην οποία είναι συνδεδεμένος ο εκτυπωτής")]
        public string SerialPort
        {
            get { return Serial.PortName; }
            // The Serial* properties read and write the Serial object directly, so they throw a
            // NullReferenceException once Dispose has set Serial to null.
            set { CheckAndReturnPort(value, Serial); }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Flow Control"), DefaultValue(Handshake.XOnXOff)]
        public Handshake SerialHandshake { 
            get { return Serial.Handshake; }
            set { Serial.Handshake = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Ισοτιμία"), DefaultValue(Parity.Odd)]
        public Parity SerialParity
        {
            get { return Serial.Parity; }
            set { Serial.Parity = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Stop Bits"), DefaultValue(StopBits.One)]
        public StopBits SerialStopBits
        {
            get { return Serial.StopBits; }
            set { Serial.StopBits = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Data Bits"), DefaultValue(DEF_DATABITS)]
        public int SerialDataBits
        {
            get { return Serial.DataBits; }
            set { Serial.DataBits = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Baud Rate"), DefaultValue(DEF_BAUD)]
        public int SerialBaud
        {
            get { return Serial.BaudRate; }
            set { Serial.BaudRate = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("DTR"), DefaultValue(false)]
        public bool DTR
        {
            get { return Serial.DtrEnable; }
            set { Serial.DtrEnable = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("RTS"), DefaultValue(false)]
        public bool RTS
        {
            get { return Serial.RtsEnable; }
            set { Serial.RtsEnable = value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Οριζόντια ανάλυση (dpi)"), DefaultValue(DEF_HRES)]
        public int HorzResolution
        {
            get { return m_hRes; }
            // Values under 100 are raised to 100; for example, 72 is stored as 100. VertResolution
            // keeps the same floor.
            set { m_hRes = value < LOCK_SLEEP_TIME ? LOCK_SLEEP_TIME : value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Κάθετη ανάλυση (dpi)"), DefaultValue(DEF_VRES)]
        public int VertResolution
        {
            get { return m_vRes; }
            set { m_vRes = value < LOCK_SLEEP_TIME ? LOCK_SLEEP_TIME : value; }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Μέγεθος πακέτου (bytes)"), DefaultValue(DEF_CHUNK_SIZE)]
        public int ChunkSize
        {
            get { return m_Chunk; }
            set
            {
                // Keeps the packet size between 64 and ushort.MaxValue: 10 becomes 64, 100000
                // becomes 65535, and 2048 is kept.
                if (value < 64)
                    m_Chunk = 64;
                else
                    if (value > ushort.MaxValue)
                    m_Chunk = ushort.MaxValue;
                else
                    m_Chunk = value;
            }
        }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Χρόνος μεταξύ μεταδόσεων (msec)"), DefaultValue(DEF_TIME_GAP)]
        public int TimeGap { get; set; }

        [CategoryAttribute(CTG_SERIAL), DisplayName("Αρχείο εντολών"), DefaultValue(""),
        DescriptionAttribute("Αρχείο εντολών ESC για ιδιαίτερους εκτυπωτές")]
        public string EscFile { get; set; }

        [CategoryAttribute(CTG_MISC), DisplayName("Κενές γραμμές πριν τις αυτόματες κοπές"), DefaultValue(DEF_AUTO_FEED_PAPER)]
        public int AutoFeedPaper { get; set; }

        [CategoryAttribute(CTG_MISC), DisplayName("Διατήρηση προσωρινών αρχείων"), DefaultValue(DEF_KEEP_OUTPUT)]
        public bool KeepOutput { get; set; }

        [CategoryAttribute(CTG_MISC), DisplayName("Εναλλακτική μέθοδος φόρτωσης εικόνας"), DefaultValue(DEF_ALT_LOAD)]
        public bool AltLoad { get; set; }

        [CategoryAttribute(CTG_MISC), Browsable(false), DisplayName("Χειρισμός αντεστραμμένου κειμένου"),
        DescriptionAttribute("Τρόπος αντιμετώπισης όποιου κειμένου στο πηγαίο XML είναι χαρακτηρισμένο ως Inverted. Αφορά μόνο σε μη φορολογικά στοιχεία"),
        DefaultValue(DEF_INVERTED)]
        public InvertedEnum Inverted { get; set; }


        [Browsable(false)]
        public SerialPort POSSerial { get; set; }

        [CategoryAttribute(CTG_POS), DisplayName("Θύρα POS"), DefaultValue("COM7"),
        DescriptionAttribute("Η σειριακή θύρα στην οποία είναι συνδεδεμένος το POS")]
        public string POSPort
        {
            get { return POSSerial.PortName; }
            // Like SerialPort, this depends on POSSerial not being null.
            set { CheckAndReturnPort(value, POSSerial); }
        }

        [Browsable(false)]
        public Dictionary<string, string> EscSequences { get; }

        #region IDisposable Members

        /// <summary>
        /// Lets only one thread run Dispose at a time, so the body runs at most once.
        /// </summary>
        readonly object _disposeLocker = new object();

        [Browsable(false)]
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// The first call disposes the printer port when disposing is true, marks the instance
        /// disposed and then calls the base class; later calls return inside the lock, so
        /// base.Dispose is also reached only once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            lock (_disposeLocker)
            {
                if (IsDisposed)
                    return;

                if (disposing)
                {
                    Serial.Dispose();
                    Serial = null;
                }

                IsDisposed = true;
            }
            base.Dispose(disposing);
        }

        #endregion

        /// <summary>
        /// Η λεζάντα που αποδίδει την αδυναμία λήψης υπογραφής, σε πολλές γραμμές
        /// </summary>
        [Browsable(false)]
        public string SplitErrorText
        {
            get
            {
                if (m_Split == null)
                {
                    StringBuilder[] blocks = null;
                    StringBuilder sb = new StringBuilder();
                    char[] delim = new char[] { ' ', '\t', '\r', '\n' };
                    string[] words = ErrorText.Split(delim);
                    // Rough count of 40-character lines: the text length over 40, plus 0.5,
                    // rounded with decimal rounding, which sends halves to the even number. A
                    // 70-character text gives round(2.25) = 2; the array grows below when more
                    // lines are needed.
                    int nblocks = Convert.ToInt32(Math.Round(ErrorText.Length / 40m + 0.5m));
                    int k = 0;
                    int nwords = words.Length;
                    blocks = new StringBuilder[nblocks];

                    // ErrorText is split on each single space, tab or line break, so two
                    // delimiters in a row yield an empty word; it adds a space to a started line
                    // and nothing to an empty one.
                    for (int i = 0; i < nwords; i++)
                    {
                        string aword = words[i];
                        int len = aword.Length;
                        bool placed = false;

                        // Places one word: an empty line takes it whole if it has at most 40
                        // characters, or takes its first 40 and leaves the rest for the next line;
                        // a started line takes it only if a space and the word still fit in 40,
                        // otherwise the next line is tried.
                        while (true)
                        {
                            if (k >= blocks.Length)
                                Array.Resize(ref blocks, k + 1);
                            if (blocks[k] == null)
                                blocks[k] = new StringBuilder();
                            if (blocks[k].Length == 0)
                            {
                                // A 45-character word fills this line with 40 characters; on the
                                // next pass the line is full, so the remaining 5 move to the next
                                // line.
                                if (len > 40)
                                {
                                    blocks[k].Append(aword.Substring(0, 40));
                                    aword = aword.Substring(40, aword.Length - 40);
                                    len -= 40;
                                }
                                else
                                {
                                    blocks[k].Append(aword);
                                    placed = true;
                                    break;
                                }
                            }
                            else
                            {
                                // Break with placed still false, so the word is appended below
                                // after a space: 30 + 1 + 9 = 40 fits, while 30 + 1 + 10 = 41
                                // moves the word to the next line.
                                if ((blocks[k].Length + 1 + len) <= 40)
                                    break;
                                else
                                    k++;
                            }
                        }
                        if (!placed)
                            blocks[k].AppendFormat(" {0}", aword);
                    }

                    // Lines are joined with "\r\n", including after the last one, and empty lines
                    // are dropped. An empty ErrorText gives 0 estimated lines, one empty line
                    // after the resize, and an empty result.
                    foreach (StringBuilder sbs in blocks)
                        if (sbs != null && sbs.Length > 0)
                            sb.AppendFormat("{0}\r\n", sbs.ToString());

                    m_Split = sb.ToString();
                }
                return m_Split;
            }
        }
    }
}

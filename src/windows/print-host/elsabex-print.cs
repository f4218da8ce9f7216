/*
 * Command-line print helper that takes a subcommand and either lists printers or Bluetooth serial
 * devices as JSON on stdout, or sends a file's bytes unchanged to a spooler printer or a COM port.
 * Main checks the argument count, then validates the printer name or port and reads the whole job
 * file before any device is opened. Winspool handles the Windows spooler through winspool.drv
 * calls, and BluetoothPorts uses WMI and SerialPort. Both listings build their JSON with
 * Json.AppendString. Failures print one "ELSABEX_ERROR:" line to stderr and exit with 64 for bad
 * input or 2 for anything else.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Elsabex
{
    /// <summary>
    /// Marks bad input from the caller, so Main can return exit code 64 for it instead of the
    /// general failure code 2.
    /// </summary>
    internal sealed class UsageException : Exception
    {
        public UsageException(string message) : base(message) { }
    }

    internal static class Program
    {
        /// <summary>
        /// Limit in UTF-16 chars, checked by ValidatePrinterName before the spooler is called.
        /// </summary>
        const int MaxPrinterNameLength = 256;
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes; a larger job file is rejected from its size on disk,
        /// before it is read.
        /// </summary>
        const long MaxBytes = 2 * 1024 * 1024;

        /// <summary>
        /// Returns 0 on success. Every switch branch either returns or throws, so each failure
        /// reaches one of the two catch blocks and gets a nonzero exit code.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                if (args.Length == 0) throw new UsageException("uso: elsabex-print <list|raw|bt-list|bt-print> [argumentos]");
                switch (args[0])
                {
                    case "list":
                        RequireArgs(args, 0, "list");
                        WriteStdout(Winspool.ListPrintersJson());
                        return 0;
                    case "raw":
                        RequireArgs(args, 2, "raw <impresora> <archivo>");
                        // C# evaluates arguments left to right, so the name is validated and the
                        // file is read before SendRaw opens the printer. A bad name or file
                        // therefore exits with 64 and never touches the spooler.
                        Winspool.SendRaw(ValidatePrinterName(args[1]), ReadBytes(args[2]));
                        return 0;
                    case "bt-list":
                        RequireArgs(args, 0, "bt-list");
                        WriteStdout(BluetoothPorts.ListPortsJson());
                        return 0;
                    case "bt-print":
                        RequireArgs(args, 2, "bt-print <COMn> <archivo>");
                        // Same order as "raw": the port and file are checked before any serial
                        // port is opened.
                        BluetoothPorts.Print(ValidateComPort(args[1]), ReadBytes(args[2]));
                        return 0;
                    default:
                        throw new UsageException("subcomando desconocido: " + args[0]);
                }
            }
            catch (UsageException e) { return Fail(e.Message, 64); }
            catch (Exception e) { return Fail(e.Message, 2); }
        }

        /// <summary>
        /// expected counts the arguments after the subcommand. For example, "raw P f.bin" has
        /// args.Length 3, so 3 - 1 = 2 matches. Any extra or missing argument gives a usage error.
        /// </summary>
        static void RequireArgs(string[] args, int expected, string usage)
        {
            if (args.Length - 1 != expected) throw new UsageException("uso: elsabex-print " + usage);
        }

        /// <summary>
        /// Rejects null, whitespace-only names, names over 256 chars, and any control char below
        /// 0x20 such as tab or newline. Trim is used only for the emptiness test, so a name with
        /// surrounding spaces is returned as given.
        /// </summary>
        static string ValidatePrinterName(string name)
        {
            if (name == null || name.Trim().Length == 0) throw new UsageException("falta el nombre de la impresora");
            if (name.Length > MaxPrinterNameLength) throw new UsageException("nombre de impresora invalido");
            foreach (char c in name) if (c < 0x20) throw new UsageException("nombre de impresora invalido");
            return name;
        }

        /// <summary>
        /// Accepts "COM" plus one to three digits. \z anchors at the true end, so a trailing
        /// newline fails where $ would let it through. The match is case-sensitive, so "com3" is
        /// rejected.
        /// </summary>
        static string ValidateComPort(string port)
        {
            if (port == null || !Regex.IsMatch(port, @"^COM[0-9]{1,3}\z", RegexOptions.CultureInvariant))
                throw new UsageException("puerto COM invalido");
            return port;
        }

        /// <summary>
        /// The existence and size checks come first, so a missing, empty or oversized file gives a
        /// usage error (64) rather than an I/O failure.
        /// </summary>
        static byte[] ReadBytes(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) throw new UsageException("el archivo de bytes no existe");
            long length = new FileInfo(path).Length;
            if (length == 0) throw new UsageException("el archivo de bytes esta vacio");
            if (length > MaxBytes) throw new UsageException("el trabajo de impresion excede 2 MB");
            return File.ReadAllBytes(path);
        }

        /// <summary>
        /// Writes UTF-8 without a BOM straight to the raw stdout stream, bypassing Console.Out's
        /// encoding. No newline is added.
        /// </summary>
        static void WriteStdout(string text) { WriteBytes(Console.OpenStandardOutput(), new UTF8Encoding(false).GetBytes(text)); }

        static int Fail(string message, int code)
        {
            // Collapses every run of whitespace, including CR/LF, into one space so the error
            // stays on a single line; for example, "a\r\n  b " becomes "a b".
            string clean = Regex.Replace(message ?? string.Empty, @"\s+", " ").Trim();
            if (clean.Length == 0) clean = "error desconocido";
            // An IOException while writing to stderr is swallowed, so the exit code is still
            // returned.
            try { WriteBytes(Console.OpenStandardError(), new UTF8Encoding(false).GetBytes("ELSABEX_ERROR: " + clean + "\n")); }
            catch (IOException) {}
            return code;
        }

        static void WriteBytes(Stream stream, byte[] bytes) { stream.Write(bytes, 0, bytes.Length); stream.Flush(); }
    }

    internal static class Json
    {
        public static void AppendString(StringBuilder sb, string value)
        {
            if (value == null) { sb.Append("null"); return; }
            sb.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e) sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }

    internal static class Winspool
    {
        /// <summary>
        /// The two flags are OR'ed in EnumPrinterNames so the list covers both local printers and
        /// printer connections.
        /// </summary>
        const uint PRINTER_ENUM_LOCAL = 0x2;
        const uint PRINTER_ENUM_CONNECTIONS = 0x4;
        /// <summary>
        /// Expected error from ReadComment's size probe, the GetPrinter call made with no buffer.
        /// </summary>
        const int ERROR_INSUFFICIENT_BUFFER = 122;
        [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);
        [DllImport("winspool.drv", SetLastError=true)] static extern bool ClosePrinter(IntPtr handle);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool StartDocPrinter(IntPtr handle, int level, [In, MarshalAs(UnmanagedType.LPStruct)] DOC_INFO_1 info);
        [DllImport("winspool.drv", SetLastError=true)] static extern bool EndDocPrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError=true)] static extern bool StartPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError=true)] static extern bool EndPagePrinter(IntPtr handle);
        [DllImport("winspool.drv", SetLastError=true)] static extern bool WritePrinter(IntPtr handle, byte[] buffer, int count, out int written);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool EnumPrinters(uint flags, string name, uint level, IntPtr buffer, uint size, out uint needed, out uint returned);
        [DllImport("winspool.drv", CharSet=CharSet.Unicode, SetLastError=true)] static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, uint size, out uint needed);

        /// <summary>
        /// Declared as a class and marshalled as LPStruct, so StartDocPrinter receives a pointer to
        /// a struct of wide strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
        class DOC_INFO_1 { [MarshalAs(UnmanagedType.LPWStr)] public string pDocName; [MarshalAs(UnmanagedType.LPWStr)] public string pOutputFile; [MarshalAs(UnmanagedType.LPWStr)] public string pDataType; }
        /// <summary>
        /// Matches the layout of a level-4 enumeration entry. Marshal.SizeOf of this struct is the
        /// stride used to step through the EnumPrinters buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct PRINTER_INFO_4 { public IntPtr pPrinterName; public IntPtr pServerName; public uint Attributes; }

        /// <summary>
        /// Runs OpenPrinter, StartDocPrinter, StartPagePrinter, WritePrinter, EndPagePrinter,
        /// EndDocPrinter and ClosePrinter in that order. The nested finally blocks run
        /// EndDocPrinter only after StartDocPrinter succeeded, and ClosePrinter only after a
        /// successful open. The "RAW" data type hands the bytes to the printer without driver
        /// rendering.
        /// </summary>
        public static void SendRaw(string printer, byte[] data)
        {
            IntPtr handle;
            if (!OpenPrinter(printer, out handle, IntPtr.Zero)) throw new InvalidOperationException("No se pudo abrir la impresora '" + printer + "' (error " + Marshal.GetLastWin32Error() + ").");
            try
            {
                var info = new DOC_INFO_1 { pDocName = "Elsabex RAW", pOutputFile = null, pDataType = "RAW" };
                if (!StartDocPrinter(handle, 1, info)) throw new InvalidOperationException("StartDocPrinter fallo (error " + Marshal.GetLastWin32Error() + ").");
                try
                {
                    if (!StartPagePrinter(handle)) throw new InvalidOperationException("StartPagePrinter fallo (error " + Marshal.GetLastWin32Error() + ").");
                    int written;
                    bool ok = WritePrinter(handle, data, data.Length, out written);
                    // Read right after WritePrinter, because EndPagePrinter could overwrite the
                    // thread's last-error value.
                    int writeError = Marshal.GetLastWin32Error();
                    EndPagePrinter(handle);
                    // A short write, where written is less than data.Length, is treated as a
                    // failure just like a false return.
                    if (!ok || written != data.Length) throw new InvalidOperationException("WritePrinter fallo (error " + writeError + ", " + written + "/" + data.Length + " bytes).");
                }
                finally { EndDocPrinter(handle); }
            }
            finally { ClosePrinter(handle); }
        }

        /// <summary>
        /// displayName repeats the spooler name. description is the printer comment, or "" when it
        /// can't be read, so one unreadable printer doesn't stop the listing.
        /// </summary>
        public static string ListPrintersJson()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            foreach (string name in EnumPrinterNames())
            {
                if (!first) sb.Append(',');
                first = false;
                sb.Append("{\"name\":"); Json.AppendString(sb, name);
                sb.Append(",\"displayName\":"); Json.AppendString(sb, name);
                sb.Append(",\"description\":"); Json.AppendString(sb, ReadComment(name));
                sb.Append('}');
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Uses the two-call pattern: the first call only reports the needed size, and 0 means
        /// there are no printers. Names are copied into managed strings before FreeHGlobal, because
        /// the string pointers point into the same buffer.
        /// </summary>
        static List<string> EnumPrinterNames()
        {
            uint flags = PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS;
            uint needed, returned;
            EnumPrinters(flags, null, 4, IntPtr.Zero, 0, out needed, out returned);
            var names = new List<string>();
            if (needed == 0) return names;
            IntPtr buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumPrinters(flags, null, 4, buffer, needed, out needed, out returned)) throw new InvalidOperationException("EnumPrinters fallo (error " + Marshal.GetLastWin32Error() + ").");
                int size = Marshal.SizeOf(typeof(PRINTER_INFO_4));
                // Entry i is at buffer + i * size; for example, with 24-byte entries the third
                // entry starts at offset 48.
                for (int i = 0; i < returned; i++)
                {
                    var info = (PRINTER_INFO_4)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + ((long)i * size)), typeof(PRINTER_INFO_4));
                    string name = Marshal.PtrToStringUni(info.pPrinterName);
                    if (!string.IsNullOrEmpty(name)) names.Add(name);
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
            return names;
        }

        /// <summary>
        /// Any failure here returns "" instead of throwing, so ListPrintersJson always gets a
        /// description string.
        /// </summary>
        static string ReadComment(string printer)
        {
            IntPtr handle;
            if (!OpenPrinter(printer, out handle, IntPtr.Zero)) return string.Empty;
            try
            {
                uint needed;
                GetPrinter(handle, 2, IntPtr.Zero, 0, out needed);
                // The sizing call is expected to fail with ERROR_INSUFFICIENT_BUFFER. A zero size
                // or any other error means no comment.
                if (needed == 0 || Marshal.GetLastWin32Error() != ERROR_INSUFFICIENT_BUFFER) return string.Empty;
                IntPtr buffer = Marshal.AllocHGlobal((int)needed);
                try
                {
                    if (!GetPrinter(handle, 2, buffer, needed, out needed)) return string.Empty;
                    IntPtr ptr = Marshal.ReadIntPtr(buffer, 5 * IntPtr.Size); // pComment en PRINTER_INFO_2
                    return ptr == IntPtr.Zero ? string.Empty : (Marshal.PtrToStringUni(ptr) ?? string.Empty);
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { ClosePrinter(handle); }
        }
    }

    internal static class BluetoothPorts
    {
        /// <summary>
        /// Lists PnP entities whose device ID starts with BTHENUM\. The C# string "\\\\" becomes \\
        /// in WQL, where LIKE reads it as one literal backslash. A missing or non-string property
        /// is written as JSON null.
        /// </summary>
        public static string ListPortsJson()
        {
            var sb = new StringBuilder("[");
            bool first = true;
            using (var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'BTHENUM\\\\%'"))
            using (var results = searcher.Get())
            {
                foreach (ManagementBaseObject row in results)
                {
                    using (row)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        sb.Append("{\"Name\":"); Json.AppendString(sb, row["Name"] as string);
                        sb.Append(",\"PNPDeviceID\":"); Json.AppendString(sb, row["PNPDeviceID"] as string);
                        sb.Append('}');
                    }
                }
            }
            return sb.Append(']').ToString();
        }

        /// <summary>
        /// Uses fixed settings of 9600 baud, 8 data bits, no parity and one stop bit. Write can
        /// block up to the 10 s WriteTimeout. Afterwards BytesToWrite is polled every 50 ms for up
        /// to 10 more seconds, and any bytes still queued cause an exception. The 300 ms pause
        /// comes before Close. Close and Dispose errors are swallowed so they don't replace an
        /// earlier exception.
        /// </summary>
        public static void Print(string port, byte[] bytes)
        {
            SerialPort serial = null;
            try
            {
                serial = new SerialPort(port, 9600, Parity.None, 8, StopBits.One);
                serial.WriteTimeout = 10000; serial.Open(); serial.Write(bytes, 0, bytes.Length); serial.BaseStream.Flush();
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (serial.BytesToWrite > 0 && DateTime.UtcNow < deadline) System.Threading.Thread.Sleep(50);
                if (serial.BytesToWrite > 0) throw new InvalidOperationException("La impresora no recibió todo el trabajo");
                System.Threading.Thread.Sleep(300);
            }
            finally { if (serial != null) { try { serial.Close(); } catch { } try { serial.Dispose(); } catch { } } }
        }
    }
}

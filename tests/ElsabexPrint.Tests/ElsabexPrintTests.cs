/*
 * Runs the built elsabex-print executable under mono, one temporary folder per test, and checks
 * its exit code, stdout and stderr exactly. Printers, WMI data and the serial port are faked from
 * files: spool folders named by WINSPOOL_DIR, .tsv tables in WMI_DIR, and a socat pseudo-terminal
 * linked as COM5. Run and Folder are shared by every test, and Dispose deletes the folder
 * afterwards. Expected exit codes are 0 for success, 64 for usage faults and 2 for runtime
 * failures.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text;
using Xunit;

namespace ElsabexPrint.Tests;

// Cada test arranca elsabex-print.exe bajo mono en una carpeta temporal y lee su codigo de salida, stdout y stderr.
public class ElsabexPrintTests : IDisposable
{
    /// <summary>
    /// Single throws unless exactly one ElsabexPrintExe metadata entry is present, so a missing
    /// path fails every test early.
    /// </summary>
    static readonly string Exe = typeof(ElsabexPrintTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ElsabexPrintExe").Value!;
    /// <summary>
    /// The tests compare these bytes one for one, including the zero bytes, after they pass through
    /// raw or bt-print.
    /// </summary>
    static readonly byte[] Ticket = [0x1B, 0x40, 0x00, (byte)'H', (byte)'o', (byte)'l', (byte)'a', 0x0A, 0x1D, 0x56, 0x00];
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("elsabex-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    (int Code, string Out, string Err) Run(string[] args, params (string Name, string Value)[] env)
    {
        // Relative arguments such as ticket.bin resolve against dir, because it is the working
        // directory.
        var start = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        start.ArgumentList.Add(Exe);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var (name, value) in env) start.Environment[name] = value;
        using var process = Process.Start(start)!;
        // stderr is drained asynchronously while stdout is read, so neither full pipe can block
        // the child before WaitForExit.
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, error.Result);
    }

    /// <summary>
    /// Creating a folder that already exists is not an error, so this also returns the root path
    /// passed in environment variables.
    /// </summary>
    string Folder(params string[] parts) => Directory.CreateDirectory(Path.Combine([dir, .. parts])).FullName;

    /// <summary>
    /// Each row gives the expected message first, then the arguments. grande.bin is 2 × 1024 × 1024
    /// + 1 = 2,097,153 bytes, one byte over the limit.
    /// </summary>
    [Theory]
    [InlineData("uso: elsabex-print <list|raw|bt-list|bt-print> [argumentos]")]
    [InlineData("subcomando desconocido: imprimir", "imprimir")]
    [InlineData("uso: elsabex-print raw <impresora> <archivo>", "raw", "Caja")]
    [InlineData("puerto COM invalido", "bt-print", "/dev/ttyS0", "ticket.bin")]
    [InlineData("nombre de impresora invalido", "raw", "Caja\u0007", "ticket.bin")]
    [InlineData("el archivo de bytes no existe", "raw", "Caja", "falta.bin")]
    [InlineData("el archivo de bytes esta vacio", "raw", "Caja", "vacio.bin")]
    [InlineData("el trabajo de impresion excede 2 MB", "bt-print", "COM3", "grande.bin")]
    public void UsageFaultsExit64WithTheirMessage(string message, params string[] args)
    {
        File.WriteAllBytes(Path.Combine(dir, "ticket.bin"), Ticket);
        File.WriteAllBytes(Path.Combine(dir, "vacio.bin"), []);
        File.WriteAllBytes(Path.Combine(dir, "grande.bin"), new byte[2 * 1024 * 1024 + 1]);
        Assert.Equal((64, "", "ELSABEX_ERROR: " + message + "\n"), Run(args));
    }

    [Fact]
    public void ListPrintsThePrintersAsJson()
    {
        Folder("spool", "Cocina");
        File.WriteAllText(Path.Combine(Folder("spool", "Térmica"), "comment"), "Caja \"1\" ñ\nsegunda línea\n");
        Assert.Equal((0, "[{\"name\":\"Cocina\",\"displayName\":\"Cocina\",\"description\":\"\"},{\"name\":\"T\\u00e9rmica\",\"displayName\":\"T\\u00e9rmica\",\"description\":\"Caja \\\"1\\\" \\u00f1\"}]", ""),
            Run(["list"], ("WINSPOOL_DIR", Folder("spool"))));
    }

    [Fact]
    public void RawSendsTheBytesAsOneJob()
    {
        var printer = Folder("spool", "Caja");
        File.WriteAllBytes(Path.Combine(dir, "ticket.bin"), Ticket);
        Assert.Equal((0, "", ""), Run(["raw", "Caja", "ticket.bin"], ("WINSPOOL_DIR", Folder("spool"))));
        // A successful job leaves exactly one file in the printer folder, holding the ticket
        // bytes.
        Assert.Equal(Ticket, File.ReadAllBytes(Assert.Single(Directory.GetFiles(printer))));
        Assert.Equal((2, "", "ELSABEX_ERROR: No se pudo abrir la impresora 'Nadie' (error 1801).\n"), Run(["raw", "Nadie", "ticket.bin"], ("WINSPOOL_DIR", Folder("spool"))));
    }

    [Fact]
    public void BtListPrintsTheBluetoothDevicesAsJson()
    {
        // Only the rows whose PNPDeviceID begins with BTHENUM are expected. The USB row and
        // SWD\BTHENUM\9 are left out.
        File.WriteAllText(Path.Combine(Folder("wmi"), "Win32_PnPEntity.tsv"),
            "Name\tPNPDeviceID\nImpresora BT\tBTHENUM\\{00001101}_7\nLector ñ\tBTHENUM\\{0000110A}_8\nTeclado\tUSB\\VID_046D\nPuente\tSWD\\BTHENUM\\9\n");
        Assert.Equal((0, "[{\"Name\":\"Impresora BT\",\"PNPDeviceID\":\"BTHENUM\\\\{00001101}_7\"},{\"Name\":\"Lector \\u00f1\",\"PNPDeviceID\":\"BTHENUM\\\\{0000110A}_8\"}]", ""),
            Run(["bt-list"], ("WMI_DIR", Folder("wmi"))));
    }

    [Fact]
    public void BtPrintWritesTheBytesToTheSerialPort()
    {
        File.WriteAllBytes(Path.Combine(dir, "ticket.bin"), Ticket);
        var shim = ("LD_PRELOAD", Path.Combine(Path.GetDirectoryName(Exe)!, "modem-lines.so"));
        // socat reads in one direction from a pseudo-terminal linked as dir/COM5 and writes what
        // arrives to received.bin.
        using (var socat = Process.Start(new ProcessStartInfo("socat", "-u pty,link=COM5,raw,echo=0 create:received.bin") { WorkingDirectory = dir })!)
        {
            // This waits at most 100 × 50 ms = 5 s for the link to appear.
            for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "COM5")); i++) Thread.Sleep(50);
            var result = Run(["bt-print", "COM5", "ticket.bin"], shim);
            // socat is stopped and awaited before received.bin is read.
            socat.Kill();
            socat.WaitForExit();
            Assert.Equal((0, "", ""), result);
        }
        Assert.Equal(Ticket, File.ReadAllBytes(Path.Combine(dir, "received.bin")));
        // COM6 has no link, so the command exits with 2. The message varies, so only its shape is
        // checked: one line starting with a non-space character.
        var (code, output, error) = Run(["bt-print", "COM6", "ticket.bin"], shim);
        Assert.Equal((2, ""), (code, output));
        Assert.Matches(@"^ELSABEX_ERROR: \S[^\n]*\n\z", error);
    }
}

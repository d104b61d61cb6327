/*
 * Tests Program.WriteLog's download and pg_hba helpers and Program.GetSubnet. Each test gets a
 * fresh temp directory and captures Console.Out in the constructor, and Dispose restores the
 * console and deletes the directory. The download tests call a loopback HTTP server from
 * AvviaServer and then check three things: the destination file, the captured progress output, and
 * the log read through Log.
 */
using System.Net;
using System.Net.Sockets;
using Xunit;

// Una sola classe: i test reindirizzano l'output della Console
public sealed class ProgramTests : IDisposable
{
    private readonly string tempDir = Directory.CreateTempSubdirectory("InstallaServizi").FullName;
    private readonly StringWriter console = new StringWriter();
    private readonly TextWriter consoleOriginale = Console.Out;
    /// <summary>
    /// Built with an empty LogFilePath, which the constructor then points at tempDir, so the Log
    /// property can read the log file from there.
    /// </summary>
    private readonly Program.WriteLog wlg = new Program.WriteLog { FormatData = "d/MM/yy HH:mm:ss.fff", LogFilePath = "" };

    public ProgramTests()
    {
        // Redirected before any helper runs, so the progress bar written during a download ends up
        // in console, where the tests can inspect it.
        Console.SetOut(console);
        wlg.SetLogFilePath(tempDir); // Come fa Main
    }

    public void Dispose()
    {
        Console.SetOut(consoleOriginale);
        Directory.Delete(tempDir, true);
    }

    private string Log => File.ReadAllText(Path.Combine(tempDir, "Installa Servizi.log"));

    // Piccolo server HTTP su 127.0.0.1: "/file" restituisce il contenuto, "/interrotto" ne invia metà e chiude la connessione, ogni altro percorso 404
    private static (HttpListener listener, string url, Func<int> richieste) AvviaServer(byte[] contenuto)
    {
        // Port 0 lets the OS pick a free port. The port is read and then released so that
        // HttpListener can bind the same number.
        TcpListener libera = new TcpListener(IPAddress.Loopback, 0);
        libera.Start();
        int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
        libera.Stop();

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{porta}/");
        listener.Start();
        int richieste = 0;
        // The loop keeps running in the background. Disposing the listener makes GetContextAsync
        // throw, which ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                // Counts every request, including the 404 and truncated ones. It is updated on the
                // server thread, so the returned delegate reads it with Volatile.Read.
                Interlocked.Increment(ref richieste);
                if (ctx.Request.Url!.AbsolutePath == "/file")
                {
                    ctx.Response.ContentLength64 = contenuto.Length;
                    await ctx.Response.OutputStream.WriteAsync(contenuto);
                }
                else if (ctx.Request.Url.AbsolutePath == "/interrotto")
                {
                    // Advertises the full length but sends only half before aborting. The client
                    // therefore sees the connection close early, and continue skips Close on the
                    // aborted response.
                    ctx.Response.ContentLength64 = contenuto.Length;
                    await ctx.Response.OutputStream.WriteAsync(contenuto.AsMemory(0, contenuto.Length / 2));
                    ctx.Response.Abort();
                    continue;
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        });
        return (listener, $"http://127.0.0.1:{porta}/", () => Volatile.Read(ref richieste));
    }

    [Fact]
    public async Task DownloadFile_ScaricaConBarraESaltaFileGiaPresente()
    {
        // With 20000 bytes, each value is i cast to byte, so the content repeats the sequence 0 to
        // 255.
        byte[] contenuto = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
        var (listener, url, richieste) = AvviaServer(contenuto);
        using (listener)
        {
            string destinazione = Path.Combine(tempDir, "setup.exe");

            // Un download interrotto non deve lasciare un file che poi verrebbe saltato
            await wlg.DownloadFile(url + "interrotto", destinazione);
            Assert.False(File.Exists(destinazione));

            await wlg.DownloadFile(url + "file", destinazione);
            Assert.Equal(contenuto, File.ReadAllBytes(destinazione));
            // Forty full blocks means the progress bar reached completion.
            Assert.Contains(new string('█', 40), console.ToString());
            Assert.Contains("File scaricato correttamente", Log);

            await wlg.DownloadFile(url + "file", destinazione);
            // The two requests are the interrupted one and the first "/file" download. The third
            // call finds the file already present and sends no request.
            Assert.Equal(2, richieste());
            Assert.Contains("Download saltato", Log);
        }
    }

    [Fact]
    public async Task DownloadFile_Errore404NonLasciaFileEScriveNelLog()
    {
        var (listener, url, _) = AvviaServer(Array.Empty<byte>());
        using (listener)
        {
            string destinazione = Path.Combine(tempDir, "mancante.msi");

            await wlg.DownloadFile(url + "mancante", destinazione);
            Assert.False(File.Exists(destinazione));
            Assert.Contains("Errore durante il download", Log);
        }
    }

    [Fact]
    public void AddPgHbaRule_AggiungeLaRegolaUnaSolaVolta()
    {
        string pgHbaPath = Path.Combine(tempDir, "pg_hba.conf");
        File.WriteAllLines(pgHbaPath, new[] { "# TYPE  DATABASE        USER            ADDRESS                 METHOD", "local   all             all                                     scram-sha-256" });
        string[] regola = { "host", "all", "all", "10.1.2.0/24", "scram-sha-256" };

        // Calling the method twice checks that an existing rule is detected, so the file keeps two
        // original lines plus one added rule.
        wlg.AddPgHbaRule(pgHbaPath, "10.1.2.0/24");
        wlg.AddPgHbaRule(pgHbaPath, "10.1.2.0/24");

        string[] righe = File.ReadAllLines(pgHbaPath);
        Assert.Equal(3, righe.Length);
        // Splitting with RemoveEmptyEntries compares the fields regardless of the column spacing
        // used when writing the rule.
        Assert.Equal(regola, righe[2].Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void GetSubnet_RestituisceLaSubnet24ORifiutaIndirizziNonValidi()
    {
        Assert.Equal("192.168.1.0/24", Program.GetSubnet("192.168.1.57"));
        Assert.Throws<FormatException>(() => Program.GetSubnet("192.168.1"));
    }
}

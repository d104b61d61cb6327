/*
 * Installs a set of Windows components. In -server mode it installs PostgreSQL and adds a
 * pg_hba.conf rule for the local subnet, and in every mode it installs the Crystal runtime and the
 * ODBC driver. Main first checks for administrator rights, relaunching itself elevated if they are
 * missing. Once elevated, it sets the log file path so every later WriteLogMessage call has a
 * target. After that it runs download-then-install pairs in sequence. WriteLog holds the log path
 * and timestamp format used by all of its helpers. Errors are mostly logged rather than rethrown,
 * so later steps still run after an earlier one fails.
 */
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Diagnostics;

class Program
{
    static async Task Main(string[] args)
    {
        // LogFilePath starts empty and gets its real value from SetLogFilePath only in the
        // elevated branch, so messages written before that call cannot reach a log file.
        WriteLog wlg = new WriteLog { FormatData = "d/MM/yy HH:mm:ss.fff", LogFilePath = "" };

        const string postgresUrl = "https://files.vendor.example/postgresql-16.4-2-windows-x64.exe";
        string tempPathPostgre = Path.Combine(Path.GetTempPath(), "postgresql-16.4-2-windows-x64.exe");
        // Each argument string begins with a space because RunInstaller appends it after the
        // msiexec "/i" part or passes it as-is.
        string argsPostgre = " --mode unattended --unattendedmodeui minimal --superpassword CHANGE_ME_PASSWORD --disable-components stackbuilder,pgAdmin";

        const string crystalUrl = "https://files.vendor.example/CRRuntime_64bit_13_0_25.msi";
        string tempPathCrystalM = Path.Combine(Path.GetTempPath(), "CRRuntime_64bit_13_0_25.msi");
        string argsCrystal = " upgrade=1 /passive /norestart";

        const string odbcUrl = "https://files.vendor.example/psqlodbc-setup.exe";
        string tempPathOdbc = Path.Combine(Path.GetTempPath(), "psqlodbc-setup.exe");
        string argsOdbc = " /passive";

        // A non-elevated run does nothing but relaunch: RestartAsAdmin exits this process once the
        // elevated copy has started.
        if (!IsRunningAsAdmin())
        {
            wlg.RestartAsAdmin(args); // Riavvia il programma con privilegi di amministratore
        }
        else
        {
            // The log goes to the shared public Documents folder, for example
            // "...\Users\Public\Documents\Installa Servizi\Installa Servizi.log".
            string folderPathLog = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Installa Servizi");
            wlg.SetLogFilePath(folderPathLog);

            // Verifica se è stato passato il parametro -server oppure no
            if (args.Length > 0 && args[0] == "-server")
            {
                // Esegui la logica per l'installazione di PostgreSQL

                wlg.WriteLogMessage("INFO", $"Inizializzando installazione di PostgreSQL...");
                wlg.WriteLogMessage("INFO", tempPathPostgre);
                await wlg.DownloadFile(postgresUrl, tempPathPostgre);
                // RunInstaller blocks until the installer exits, so pg_hba.conf can be checked
                // right after this call.
                wlg.RunInstaller(tempPathPostgre, argsPostgre);

                // Aggiorna il pg_hba.conf con le regole per la subnet
                string ipAddress = GetLocalIPAddress();
                string subnet = ipAddress.StartsWith("127.") ? "192.168.0.0/16" : GetSubnet(ipAddress);

                wlg.WriteLogMessage("INFO", $"L'indirizzo IP della macchina è: {ipAddress}");
                wlg.WriteLogMessage("INFO", $"La Subnet è: {subnet}");

                // This is a fixed path for the PostgreSQL 16 data directory; a different install
                // location ends in the not-found branch below.
                string pgHbaPath = @"C:\Program Files\PostgreSQL\16\data\pg_hba.conf";

                if (File.Exists(pgHbaPath))
                {
                    wlg.AddPgHbaRule(pgHbaPath, subnet);
                    wlg.WriteLogMessage("INFO", $"File pg_hba aggiornato.");
                }
                else
                {
                    wlg.WriteLogMessage("Errore!", $"File pg_hba.conf non trovato in {pgHbaPath}");
                }
            }
            else
            {
                // Se non viene passato il parametro -server, esegui solo il download e l'installazione di Crystal e Odbc
                wlg.WriteLogMessage("INFO", $"Nessun parametro passato.");
            }

            // Esegui download e installazione di Crystal
            await wlg.DownloadFile(crystalUrl, tempPathCrystalM);
            wlg.WriteLogMessage("INFO", "Eseguendo l'installer di Crystal...");
            // This step also runs if the download above failed, because DownloadFile logs its
            // errors instead of throwing; Process.Start then fails and RunInstaller logs the
            // error.
            wlg.RunInstaller(tempPathCrystalM, argsCrystal);

            // Esegui download e installazione di Odbc
            await wlg.DownloadFile(odbcUrl, tempPathOdbc);
            wlg.WriteLogMessage("INFO", $"Eseguendo l'installer di Odbc...");
            wlg.RunInstaller(tempPathOdbc, argsOdbc);
        }
    }

    /// <summary>
    /// Besides logging, this class holds the download, install and PostgreSQL configuration
    /// helpers, which all report through WriteLogMessage using the shared LogFilePath and
    /// FormatData.
    /// </summary>
    internal sealed class WriteLog
    {
        public string? LogFilePath;
        public string? FormatData;

        /// <summary>
        /// The original arguments are re-joined with spaces, so "-server" survives the relaunch,
        /// but an argument containing spaces would be split apart.
        /// </summary>
        public void RestartAsAdmin(string[] args)
        {
            // Percorso dell'eseguibile corrente
            string exePath = Process.GetCurrentProcess().MainModule.FileName;

            // Argomenti originali da riutilizzare
            string argsString = string.Join(" ", args);

            // Crea un nuovo ProcessStartInfo che rilancia il programma come amministratore
            ProcessStartInfo processInfo = new ProcessStartInfo(exePath)
            {
                Verb = "runas",          // Richiede i privilegi di amministratore
                UseShellExecute = true,  // Serve per il "runas"
                Arguments = argsString,  // Passa gli stessi argomenti del programma
                WindowStyle = ProcessWindowStyle.Normal
            };

            // Environment.Exit runs only if Process.Start returned without throwing. If the
            // elevation prompt is refused, the exception is caught, logged, and this process
            // returns to Main and ends.
            try
            {
                // Avvia il processo con privilegi elevati
                Process.Start(processInfo);
                // Termina l'esecuzione corrente
                Environment.Exit(0);
            }
            catch (Exception ex)
            {
                WriteLogMessage("RestartAsAdmin()", $"Errore durante l'elevazione dei privilegi: {ex.Message}");
            }
        }

        /// <summary>
        /// The error from creating the directory is wrapped in a new Exception whose message is the
        /// full original exception text.
        /// </summary>
        public void SetLogFilePath(string directory, string fileName = "Installa Servizi.log")
        {
            try
            {
                // Crea la directory se non esiste
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                LogFilePath = Path.Combine(directory, fileName);
            }
            catch (Exception ex)
            {
                // Gestisci eventuali errori, ad esempio se il disco è pieno o non accessibile
                throw new Exception($"{ex}");
            }
        }

        public void WriteLogMessage(string functionname, string message)
        {
            try
            {
                // Each entry takes two lines: the timestamp and caller label, then an indented
                // arrow with the message, for example "5/03/24 14:02:11.123 INFO" followed by "
                // ----> File pg_hba aggiornato.".
                string logMessage = $"{DateTime.Now.ToString(FormatData)} {functionname}{Environment.NewLine} ----> {message}{Environment.NewLine}";
                File.AppendAllText(LogFilePath, logMessage);
            }
            catch (Exception ex)
            {
                // Logging failures, such as an empty or unwritable path, are printed to the
                // console so that logging never stops the caller.
                Console.WriteLine("Errore durante la scrittura nel log: " + ex.Message);
            }
        }

        /// <summary>
        /// An existing destination file counts as already downloaded, whatever its contents.
        /// </summary>
        public async Task DownloadFile(string url, string destinationPath)
        {
            // Controlla se il file esiste già
            if (File.Exists(destinationPath))
            {
                WriteLogMessage("INFO", $"Il file {destinationPath} esiste già. Download saltato.");
                return;
            }

            string functionName = $"DownloadFile(string url:{url}, string destinationPath:{destinationPath})";

            using (HttpClient client = new HttpClient())
            {
                try
                {
                    // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                    // streamed to disk in chunks instead of being buffered in memory.
                    using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                    {
                        response.EnsureSuccessStatusCode();

                        long? totalBytes = response.Content.Headers.ContentLength;
                        // A missing Content-Length header gives null, and in that case the
                        // download runs without a progress bar.
                        bool isKnownSize = totalBytes != null && totalBytes != -1;

                        // Scarica in un file temporaneo, rinominato solo a download completato
                        string partialPath = destinationPath + ".part";
                        // FileMode.Create truncates any .part file left over from an earlier
                        // interrupted run.
                        await using (FileStream fileStream = new FileStream(partialPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        await using (Stream contentStream = await response.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[8192]; // Buffer da 8 KB
                            int bytesRead;
                            long totalReadProgress = 0;
                            string fileName = Path.GetFileName(destinationPath);

                            // Inizializza il messaggio di log con il nome del file
                            Console.WriteLine($"Scaricamento di {fileName} in corso...");

                            while ((bytesRead = await contentStream.ReadAsync(buffer)) > 0)
                            {
                                await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                                totalReadProgress += bytesRead;

                                // Se conosciamo la dimensione totale, mostra la percentuale
                                if (isKnownSize)
                                {
                                    DrawProgressBar(fileName, totalReadProgress, (long)totalBytes);
                                }
                            }

                            Console.WriteLine(""); // Nuova riga dopo il completamento
                            Console.WriteLine(""); // Spazio dopo il download
                        }

                        // The .part file becomes the real file only after the whole body has been
                        // written and the streams have been closed, so the existence check at the
                        // top never sees a partial download.
                        File.Move(partialPath, destinationPath, true);
                        WriteLogMessage(functionName, $"File scaricato correttamente in: {destinationPath}");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a non-success status code, a network error or an I/O
                    // error, is logged here and not rethrown, and the .part file may stay on disk.
                    WriteLogMessage(functionName, $"Errore durante il download: {ex.Message}");
                }
            }
        }

        public void RunInstaller(string filePath, string arguments)
        {
            string functionName = $"RunInstaller(string filePath:{filePath})";

            // Controlla se il file è un MSI e usa msiexec se necessario
            bool isMsi = filePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase);

            // For an MSI with argsCrystal this builds msiexec.exe with /i "<path>.msi"  upgrade=1
            // /passive /norestart. The double space comes from the argument string's leading
            // space.
            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = isMsi ? "msiexec.exe" : filePath,
                Arguments = isMsi ? $"/i \"{filePath}\" {arguments}" : arguments,
                UseShellExecute = true,
                Verb = "runas" // Forza a correre come amministratore
            };

            try
            {
                using (Process? process = Process.Start(psi))
                {
                    // Process.Start can return null when the shell reuses an existing process, so
                    // the wait is skipped in that case.
                    process?.WaitForExit(); // Attende il completamento dell'installazione
                }
            }
            catch (Exception ex)
            {
                WriteLogMessage(functionName, $"Errore durante l'installazione: {ex.Message}");
            }
        }

        public void AddPgHbaRule(string pgHbaPath, string subnet)
        {
            string functionName = $"AddPgHbaRule(pgHbaPath : {pgHbaPath}, subnet: {subnet})";
            string pgHbaRule = $"host    all             all             {subnet}            scram-sha-256";

            // The file is read into memory, the new rule is appended, and the whole file is
            // written back.
            var lines = File.ReadAllLines(pgHbaPath).ToList();

            // Aggiungi la regola solo se non esiste già
            if (!lines.Any(line => line.Contains(subnet)))
            {
                lines.Add(pgHbaRule);
                File.WriteAllLines(pgHbaPath, lines);
                WriteLogMessage(functionName, $"Regola aggiunta: {pgHbaRule}");

                // Riavvia PostgreSQL
                RestartPostgreSQL();
            }
            else
            {
                // When a matching line already exists, only the caller label is logged and the
                // message is empty.
                WriteLogMessage(functionName, $"");
            }
        }

        /// <summary>
        /// The service name postgresql-x64-16 is fixed. Stop and start run one after the other,
        /// each waited on, and the success message is logged after both processes exit.
        /// </summary>
        public void RestartPostgreSQL()
        {
            try
            {
                // Ferma il servizio PostgreSQL
                ProcessStartInfo stopInfo = new ProcessStartInfo("net", "stop postgresql-x64-16");
                stopInfo.UseShellExecute = true;
                stopInfo.Verb = "runas";
                Process.Start(stopInfo)?.WaitForExit();

                // Avvia il servizio PostgreSQL
                ProcessStartInfo startInfo = new ProcessStartInfo("net", "start postgresql-x64-16");
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                Process.Start(startInfo)?.WaitForExit();

                WriteLogMessage("INFO", "Servizio PostgreSQL riavviato correttamente.");
            }
            catch (Exception ex)
            {
                WriteLogMessage("ERRORE", "Errore durante il riavvio del servizio PostgreSQL: " + ex.Message);
            }
        }

    }

    internal static bool IsRunningAsAdmin()
    {
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        // This asks whether the current Windows token is in the built-in Administrators role,
        // which reports true only when the process is elevated.
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// For example, 4096 of 16384 bytes gives 0.25, which fills 10 of 40 cells and shows "25.0%".
    /// The leading '\r' redraws the bar on the same console line.
    /// </summary>
    internal static void DrawProgressBar(string fileName, long currentBytes, long totalBytes)
    {
        int width = 40; // Larghezza della barra di progresso
        double percentage = (double)currentBytes / totalBytes;
        int positionFilled = (int)(percentage * width);
        string progressBar = new string('█', positionFilled) + new string('░', width - positionFilled);

        string progressPercentage = $"{percentage * 100:0.0}%";

        // Usa '\r' per sovrascrivere la riga corrente e mostrare il messaggio completo
        Console.Write($"\r{fileName} --> [{progressBar}] ({progressPercentage})");
    }

    static string GetLocalIPAddress()
    {
        // This takes the first interface that is up, is not loopback, has a gateway and has an
        // IPv4 address, in the order Windows lists them.
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()
                 .Where(nic => nic.OperationalStatus == OperationalStatus.Up
                               && nic.NetworkInterfaceType != NetworkInterfaceType.Loopback))
        {
            IPInterfaceProperties properties = nic.GetIPProperties();
            if (properties.GatewayAddresses.FirstOrDefault() != null)
            {
                string ipAddress = properties.UnicastAddresses
                    .Where(ua => ua.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(ua => ua.Address.ToString())
                    .FirstOrDefault();

                if (!string.IsNullOrEmpty(ipAddress))
                    return ipAddress;
            }
        }
        return "127.0.0.1";
    }

    internal static string GetSubnet(string ipAddress)
    {
        int[] ipParts = ipAddress.Split('.').Select(int.Parse).ToArray();
        if (ipParts.Length != 4)
            throw new FormatException("Indirizzo IP non valido.");

        // Assume una subnet /24
        return $"{ipParts[0]}.{ipParts[1]}.{ipParts[2]}.0/24";
    }
}

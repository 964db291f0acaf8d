/*
 * Lists the installed printers for the printer chooser and picks the one selected at first, using
 * the System.Drawing printing settings on Windows and the output of lpstat -a on Linux. Any other
 * platform makes the constructor throw NotSupportedException.
 */
using ReactiveUI;
using System;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Linq;
using System.Runtime.InteropServices;

namespace PrintNdPdf417App
{
    public class PrintersViewModel : ReactiveObject
    {
        public PrintersViewModel()
        {
            var printers = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ?
                WindowsPrinters() :
                RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ?
                    LinuxPrinters() :
                    throw new NotSupportedException();

            // SelectedPrinter may start null: on Windows when no installed name matches the
            // default, and on Linux when lpstat prints nothing.
            SelectedPrinter = printers.Default;
            PrintersList = printers.List;
        }

        #region Bindings

        public Printer[] PrintersList { get; private set; }

        public Printer SelectedPrinter { get; set; }

        /// <summary>
        /// Both sources always set List to an array, so this only tests for emptiness.
        /// </summary>
        public Boolean HasPrinters => 
            PrintersList.Length > 0;

        #endregion

        private static Printers WindowsPrinters()
        {
            var printers = default(Printers);
            // A fresh PrinterSettings names the system default printer, which is matched below by
            // exact string comparison.
            PrinterSettings defaultSettings = new();
            String systemDefault = defaultSettings.PrinterName;

            var toAdd = new System.Collections.Generic.List<Printer>();

            foreach (String printerName in PrinterSettings.InstalledPrinters)
            {
                var printer = new Printer(printerName);

                toAdd.Add(printer);

                if (printerName == systemDefault)
                {
                    printers.Default = printer;
                }
            }

            printers.List = toAdd.ToArray();
            return printers;
        }

        private static Printers LinuxPrinters()
        {
            var printers = default(Printers);

            printers.List = Array.Empty<Printer>();
            printers.Default = null;

            var command = "lpstat -a";

            try
            {
                // Runs the command through bash -c, with both streams redirected so they can be
                // read after it exits.
                ProcessStartInfo processStartInfo = new()
                {
                    FileName = "/bin/bash",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                processStartInfo.ArgumentList.Add("-c");
                processStartInfo.ArgumentList.Add(command);

                using Process process = new() { StartInfo = processStartInfo };

                process.Start();
                // Waits at most two seconds; a process still running is reported as a timeout,
                // which the general catch wraps as an ExternalException with code -1.
                process.WaitForExit(TimeSpan.FromSeconds(2));

                if (!process.HasExited)
                {
                    throw new TimeoutException("Превышено время, отведённое на выполнение операции.");
                }

                if (process.ExitCode != 0)
                {
                    // The message starts with a literal $ and the command line, like a shell
                    // prompt, followed by lpstat's standard error; the process exit code is kept
                    // as the error code.
                    var error = $"${process.StartInfo.FileName} {String.Join(' ', process.StartInfo.ArgumentList)}" +
                        $"\n{process.StandardError.ReadToEnd()}";
                    throw new ExternalException(error, process.ExitCode);
                }

                var data = process.StandardOutput.ReadToEnd();

                if (!String.IsNullOrWhiteSpace(data))
                {
                    // Each line is cut at its first space, so "office accepting requests since
                    // ..." gives "office". Distinct keeps first-seen order, and the first name
                    // becomes the default, not the system default.
                    var lines = data.
                        Split(['\n', '\r'], StringSplitOptions.RemoveEmptyEntries).
                        Select(line => line.Split(' ')[0]).
                        Distinct().
                        ToList();
                    printers.List = lines.ConvertAll(name => new Printer(name)).ToArray();
                    printers.Default = printers.List[0];
                }
            }
            catch (ExternalException)
            {
                // Rethrown as is, so the exit-code failure is not wrapped again with code -1.
                throw;
            }
            catch (Exception ex)
            {
                throw new ExternalException("Ошибка получения списка принтеров. " + ex.Message, -1);
            }

            return printers;
        }
    }

    public class Printer
    {
        public Printer(String name)
        {
            Name = name;
        }

        /// <summary>
        /// Имя принтера, которое передаётся при печати
        /// </summary>
        public String Name { get; }
    }

    /// <summary>
    /// The printers found and the one selected at first; Default is null when none is known.
    /// </summary>
    public struct Printers
    {
        public Printer Default { get; set; }

        public Printer[] List { get; set; }
    }
}

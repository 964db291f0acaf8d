/*
 * Starts the built executable with given arguments and records its exit code and raw standard
 * error. Each test passes a bad or missing data path and expects exit code 2, with a message
 * naming the problem. In one case the error text is decoded from the requested output encoding.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace PrintNdPdf417App.Tests
{
    /// <summary>
    /// Runs the built program as its caller does, on the display that the test script starts.
    /// </summary>
    public class ProgramTests
    {
        private static (Int32 ExitCode, Byte[] StandardError) Run(params String[] arguments)
        {
            // The program binary is expected beside the test assembly.
            var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "PrintNdPdf417App"))
            {
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };

            foreach (var argument in arguments)
            {
                startInfo.ArgumentList.Add(argument);
            }

            using var process = Process.Start(startInfo)!;
            using var standardError = new MemoryStream();
            // Both pipes are drained concurrently, so a full pipe buffer cannot stall the child
            // and cause a timeout. Standard output is read and discarded.
            var copy = process.StandardError.BaseStream.CopyToAsync(standardError);
            process.StandardOutput.ReadToEndAsync();

            // Gives the program 60 s. A hung run is killed and the test fails.
            if (!process.WaitForExit(60_000))
            {
                process.Kill();
                Assert.Fail("The program did not exit.");
            }

            // Waits for the copy to finish so no trailing stderr bytes are lost after exit.
            copy.Wait();
            return (process.ExitCode, standardError.ToArray());
        }

        [Fact]
        public void NoDataFileExitsWithErrorInTheRequestedEncoding()
        {
            // The empty first argument stands for a missing data file path.
            var (exitCode, standardError) = Run("", "/hide-errors", "/output-encoding:windows-1251");

            // .NET needs the code-pages provider before windows-1251 can be looked up.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Assert.Equal(2, exitCode);
            Assert.Contains("Не передан путь к файлу данных!", Encoding.GetEncoding("windows-1251").GetString(standardError));
        }

        [Fact]
        public void UnknownOutputEncodingExitsWithError()
        {
            // The data file is also missing, but the assertion only requires the bad encoding name
            // to appear in the UTF-8-decoded error.
            var (exitCode, standardError) = Run("/nonexistent/data.xml", "/output-encoding:no-such-encoding", "/hide-errors");

            Assert.Equal(2, exitCode);
            Assert.Contains("no-such-encoding", Encoding.UTF8.GetString(standardError));
        }

        [Fact]
        public void MissingDataFileExitsWithError()
        {
            var (exitCode, standardError) = Run("/nonexistent/data.xml", "/hide-errors");

            Assert.Equal(2, exitCode);
            // The error must name the missing file.
            Assert.Contains("data.xml", Encoding.UTF8.GetString(standardError));
        }
    }
}

/*
 * Runs TestConsole.exe under mono from the test assembly's folder and checks the customer counts
 * it prints.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace ApplicationServices.Tests {
    /// <summary>
    /// Needs the stand-in server of stubs/run.sh.
    /// </summary>
    public class TestConsoleTests {
        private static string Run() {
            var start=new ProcessStartInfo("mono", "TestConsole.exe") {
                UseShellExecute=false,
                RedirectStandardOutput=true,
                WorkingDirectory=Path.GetDirectoryName(typeof(TestConsoleTests).Assembly.Location)
            };
            using (Process process=Process.Start(start)) {
                // Reading all output before WaitForExit keeps a full output pipe from blocking
                // both processes.
                string output=process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void AbortRollsTheDeleteBack() {
            string first=Run();
            // A positive count, then 0 after the delete; a second identical run shows the rows
            // came back, so the delete was rolled back.
            Assert.Matches(@"^Customers Count: [1-9]\d*\nCustomers Count: 0\n$", first);
            Assert.Equal(first, Run());
        }
    }
}

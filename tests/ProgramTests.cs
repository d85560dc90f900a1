using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DorleLor {
    public class ProgramTests {
        // Main ends a usage error with Environment.Exit, so the program runs in its own process,
        // the way a user starts it, and never inside the test host.
        static int Run(out string stdout, out string stderr, params string[] args) {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "png2iph.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(psi)) {
                var err = p.StandardError.ReadToEndAsync();
                stdout = p.StandardOutput.ReadToEnd();
                stderr = err.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        [Fact]
        public void UsageErrorsExitWithCodeTwo() {
            string stdout, stderr;
            Assert.Equal(2, Run(out stdout, out stderr));
            Assert.Contains("Usage:", stderr);

            Assert.Equal(2, Run(out stdout, out stderr, "convert", "in.png"));
            Assert.Contains("Unknown command", stderr);
        }
    }
}

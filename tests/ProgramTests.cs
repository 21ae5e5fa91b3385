using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NetAssemblyInfo.Tests
{
    /// <summary>
    /// Starts the built NetAssemblyInfo.exe under Mono, with the stubs on LD_LIBRARY_PATH, as a
    /// user does.
    /// </summary>
    public class ProgramTests
    {
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        static (int Status, string Out, string Err) Run(params string[] args)
        {
            var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(Root, "src/bin/Debug/net48/NetAssemblyInfo.exe"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/lib");
            using (var process = Process.Start(start))
            {
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Mono starts UTF-8 console output with a byte-order mark.
                return (process.ExitCode, stdout.TrimStart('\uFEFF'), stderr.Result.TrimStart('\uFEFF'));
            }
        }

        [Fact]
        public void NoArgumentPrintsTheMessageAndExitsWithMinusOne()
        {
            var (status, stdout, stderr) = Run();
            Assert.Equal(255, status);
            Assert.Equal("", stdout);
            Assert.StartsWith("Please provide a path to the .NET assembly", stderr);
        }
    }
}

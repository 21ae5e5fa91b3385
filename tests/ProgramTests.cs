/*
 * Runs the NetAssemblyInfo program as a child process and checks its output line by line and its
 * exit status. Start launches any tool with output captured, the stub library folder on
 * LD_LIBRARY_PATH and the test's temporary folder as working directory. Run starts the built
 * program under mono, Lines requires success and splits the output, and Compile builds source.cs
 * with mcs in that folder. Each instance makes its own folder, and Dispose deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace NetAssemblyInfo.Tests
{
    /// <summary>
    /// Starts the built NetAssemblyInfo.exe under Mono, with the stubs on LD_LIBRARY_PATH, as a
    /// user does, on assemblies that Mono's mcs and sn make in a folder of each test's own.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Four levels up from the folder of the test binaries is the root that holds both
        /// stubs/lib and src/bin.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        readonly string folder = Directory.CreateTempSubdirectory("NetAssemblyInfo").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        (int Status, string Out, string Err) Start(string program, params string[] args)
        {
            var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/lib");
            using (var process = Process.Start(start))
            {
                // Stderr is drained asynchronously while stdout is read to the end, so a child
                // that fills the stderr pipe cannot block forever.
                var stderr = process.StandardError.ReadToEndAsync();
                var stdout = process.StandardOutput.ReadToEnd();
                // ExitCode can only be read once the process has exited.
                process.WaitForExit();
                // Mono starts UTF-8 console output with a byte-order mark.
                return (process.ExitCode, stdout.TrimStart('\uFEFF'), stderr.Result.TrimStart('\uFEFF'));
            }
        }

        (int Status, string Out, string Err) Run(params string[] args) =>
            Start("mono", args.Prepend(Path.Combine(Root, "src/bin/Debug/net48/NetAssemblyInfo.exe")).ToArray());

        string[] Lines(string file)
        {
            var (status, stdout, stderr) = Run(file);
            // Stderr becomes the failure message, so a failed run shows the program's own error.
            Assert.True(status == 0, stderr);
            // Tests compare by position: culture, name, architecture, public key token, version
            // and runtime version, then one line for each file of the manifest.
            return stdout.Split('\n');
        }

        string Compile(string output, string source, params string[] options)
        {
            File.WriteAllText(Path.Combine(folder, "source.cs"), source);
            // Diagnostics from mcs are passed on as the failure message below. Each call
            // overwrites source.cs.
            var (status, stdout, _) = Start("mcs", options.Append("-out:" + output).Append("source.cs").ToArray());
            Assert.True(status == 0, stdout);
            return Path.Combine(folder, output);
        }

        [Fact]
        public void NoArgumentPrintsTheMessageAndExitsWithMinusOne()
        {
            var (status, stdout, stderr) = Run();
            // Unix keeps only the low byte of an exit status, so -1 arrives as 255.
            Assert.Equal(255, status);
            Assert.Equal("", stdout);
            Assert.StartsWith("Please provide a path to the .NET assembly", stderr);
        }

        [Fact]
        public void MscorlibPrintsItsIdentityAndRuntimeVersionAndNoFiles()
        {
            Assert.Equal(new[] { "neutral", "mscorlib", "MSIL", "B77A5C561934E089", "4.0.0.0", "v4.0.30319" },
                Lines("/usr/lib/mono/4.5/mscorlib.dll"));
        }

        [Fact]
        public void CultureVersionTokenAndArchitectureComeFromTheFile()
        {
            Assert.Equal(0, Start("sn", "-q", "-k", "key.snk").Status);
            var signed = Compile("signed.dll", "[assembly: System.Reflection.AssemblyCulture(\"de\")] [assembly: System.Reflection.AssemblyVersion(\"1.2.3.4\")] class C {}", "-target:library", "-keyfile:key.snk");
            // The key is made fresh on each run, so the expected token is read from the signed
            // file itself, as uppercase hex.
            var token = Convert.ToHexString(AssemblyName.GetAssemblyName(signed).GetPublicKeyToken());
            Assert.Equal(new[] { "de", "signed", "MSIL", token, "1.2.3.4" }, Lines(signed).Take(5));

            // Without a key, the token line reads null.
            Assert.Equal(new[] { "neutral", "x86", "x86", "null" }, Lines(Compile("x86.dll", "class C {}", "-target:library", "-platform:x86")).Take(4));
            Assert.Equal("AMD64", Lines(Compile("x64.dll", "class C {}", "-target:library", "-platform:x64"))[2]);
        }

        [Fact]
        public void TheFilesOfTheManifestFollowTheVersion()
        {
            Compile("m.netmodule", "class M {}", "-target:module");
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "notes");
            var lines = Lines(Compile("multi.dll", "class C {}", "-target:library", "-addmodule:m.netmodule", "-linkresource:notes.txt"));
            Assert.Equal("v4.0.30319", lines[5]);
            // The lines are sorted because their order is not fixed.
            Assert.Equal(new[] { "m.netmodule", "notes.txt" }, lines.Skip(6).Order());
        }

        [Fact]
        public void FailuresExitWithTheLowByteOfTheirHResult()
        {
            File.WriteAllText(Path.Combine(folder, "text.txt"), "not an assembly");
            var missing = Run("missing.dll");
            Assert.Equal((2, ""), (missing.Status, missing.Out));
            var text = Run("text.txt");
            Assert.Equal((11, ""), (text.Status, text.Out));
            // A module has no assembly manifest, so reading it fails.
            Assert.Equal(24, Run(Compile("m.netmodule", "class M {}", "-target:module")).Status);
        }
    }
}

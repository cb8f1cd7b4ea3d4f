/*
 * Runs the built Test.CANCfgLib program as a separate dotnet process on A2L files under Data and
 * checks its exit code and printed summary. A good file gives the project, the module, object
 * counts and IF_DATA checks; a file without a project, or no arguments, gives a parse failure and
 * a non-zero exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace CANCfgLib.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the built check program on the given arguments; returns its exit code and output.
        /// </summary>
        private static (int, string) Run(string args)
        {
            ProcessStartInfo info = new ProcessStartInfo("dotnet",
                "\"" + Path.Combine(AppContext.BaseDirectory, "Test.CANCfgLib.dll") + "\" " + args);
            info.RedirectStandardOutput = true;
            // The working directory is the test output directory, so the relative Data/ paths
            // resolve.
            info.WorkingDirectory = AppContext.BaseDirectory;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so a full output pipe
                // cannot block the child while the test waits.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        [Fact]
        public void PrintsProjectModuleAndCounts()
        {
            (int code, string output) = Run("Data/engine.a2l");

            Assert.Equal(0, code);
            Assert.Contains("ASAP2_VERSION 1 61", output);
            Assert.Contains("PROJECT: TestProject", output);
            Assert.Contains("MODULE: Engine", output);
            Assert.Contains("MEASUREMENT: 4/4", output);
            Assert.Contains("COMPU_VTAB_RANGE: 1/1", output);
            Assert.Contains("IF_DATA XCP OK.", output);
            Assert.Contains("IF_DATA ASAP1B_KWP2000 OK.", output);
            Assert.Contains("IF_DATA ASAP1B_MCMESS OK.", output);
        }

        [Fact]
        public void FailsForFileWithoutProjectAndWithoutArguments()
        {
            (int code, string output) = Run("Data/engine.a2l Data/noproject.a2l");

            // One valid file followed by one without a PROJECT section must fail the whole run,
            // and running with no arguments must also exit non-zero.
            Assert.NotEqual(0, code);
            Assert.Contains("Parse A2l File fail.", output);
            Assert.NotEqual(0, Run("").Item1);
        }
    }
}

/*
 * Runs the built Host.exe under mono with a class name that is not in the build, then checks that
 * it exits with code 2 and names that class on standard error.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Kingdee.BOS.App.LogService.Tests
{
    public class HostTests
    {
        [Fact]
        public void HostSaysPlainlyWhenAClassIsNotInTheBuild()
        {
            string host = Path.Combine(Path.GetDirectoryName(new System.Uri(typeof(HostTests).Assembly.CodeBase).LocalPath), "Host.exe");
            var p = Process.Start(new ProcessStartInfo("mono", "\"" + host + "\" NoSuchJob Run")
            {
                RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false
            });
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // the child while the test waits for it.
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.Equal(2, p.ExitCode);
            Assert.Contains("NoSuchJob is not in the build", err);
        }
    }
}

/*
 * Runs a shell command through the private ToolRunner.RunProcess to check that a tool writing
 * about 200 KB to standard error before any standard output neither deadlocks nor loses either
 * stream.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using App.Licensing;
using Xunit;

namespace Midarix.Authenticode.Tests
{
    public class ToolRunnerTests
    {
        [Fact]
        public void ToolThatWritesMuchErrorTextBeforeItsOutputDoesNotHang()
        {
            MethodInfo runProcess = typeof(ProcessResult).Assembly.GetType("App.Licensing.ToolRunner").GetMethod("RunProcess", BindingFlags.NonPublic | BindingFlags.Static);
            Task<ProcessResult> run = Task.Run(() => (ProcessResult)runProcess.Invoke(null, new object[] { "/bin/sh", "-c \"yes error | head -c 200000 >&2; echo done\"" }));

            Assert.True(run.Wait(TimeSpan.FromSeconds(30)));
            Assert.True(run.Result.Succeeded);
            // Output holds the standard output first and the error text after it.
            Assert.StartsWith("done", run.Result.Output);
            Assert.Contains("error", run.Result.Output);
        }
    }
}

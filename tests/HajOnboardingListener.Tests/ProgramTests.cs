/*
 * Both tests run the built listener as a user would and check what it prints and how it answers
 * HTTP. TerminalRun starts it under a pseudo-terminal, gathers its output in the background, sends
 * key presses and polls until expected text appears. The first test presses "3" during the
 * countdown, then checks that each request to port 3001 is answered with a 302 to the mi-callback
 * address with its query kept. The second test presses nothing in an empty directory and expects
 * the default target, then an exception naming config.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace MyInfoListener.Tests
{
    public class ProgramTests
    {
        [Fact]
        public async Task PressedKeyPicksTargetAndEachCallbackIsRedirectedThere()
        {
            using var program = new TerminalRun(AppContext.BaseDirectory);
            program.WaitFor("seconds left.");
            program.Press("3");
            program.WaitFor("Listening to : http://localhost:3001/");

            // Without this the client would follow the 302 to port 5000, and the test could not
            // check the status and Location header.
            using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            foreach (var query in new[] { "?code=abc&state=one", "?code=def" })
            {
                var response = await client.GetAsync("http://localhost:3001/" + query);

                Assert.Equal(HttpStatusCode.Found, response.StatusCode);
                Assert.Equal("http://localhost:5000/mi-callback" + query, response.Headers.Location?.OriginalString);
                program.WaitFor("Redirecting to : http://localhost:5000/mi-callback" + query);
            }
            Assert.Contains("redirecting to http://localhost:5000", program.Output);
        }

        [Fact]
        public void NoKeyTakesDefaultTargetAndMissingConfigEndsTheProgram()
        {
            // A new empty temporary directory holds no config.json, so the program is expected to
            // fail after choosing its target.
            using var program = new TerminalRun(Directory.CreateTempSubdirectory().FullName);

            Assert.True(program.Process.WaitForExit(25000), program.Output);
            // The untimed overload also waits for redirected output to reach end of stream, so
            // Output is complete before the asserts.
            program.Process.WaitForExit();
            Assert.Contains("You didn't press anything!", program.Output);
            Assert.Contains("redirecting to https://portal.example/public", program.Output);
            Assert.Matches("Exception: .*config.json", program.Output);
        }

        // Runs the built program in a pseudo-terminal, as a user runs it.
        private sealed class TerminalRun : IDisposable
        {
            private readonly StringBuilder output = new StringBuilder();

            public TerminalRun(string workingDirectory)
            {
                var program = Path.Combine(AppContext.BaseDirectory, "HajOnboardingListener.dll");
                // `script -qfec` runs dotnet in a pseudo-terminal, flushes output as it is
                // written, and passes on the child's exit code, with the typescript sent to
                // /dev/null.
                Process = new Process
                {
                    StartInfo = new ProcessStartInfo("script", $"-qfec \"dotnet '{program}'\" /dev/null")
                    {
                        WorkingDirectory = workingDirectory,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                    },
                };
                // Output events arrive on another thread, so the buffer is locked both here and
                // when read.
                Process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
                Process.Start();
                Process.BeginOutputReadLine();
            }

            public Process Process { get; }

            public string Output { get { lock (output) return output.ToString(); } }

            public void Press(string key)
            {
                Process.StandardInput.Write(key);
                Process.StandardInput.Flush();
            }

            public void WaitFor(string text)
            {
                var stopWatch = Stopwatch.StartNew();
                while (!Output.Contains(text))
                {
                    // Fails after 20 seconds and shows the output gathered so far.
                    Assert.True(stopWatch.Elapsed < TimeSpan.FromSeconds(20), $"No \"{text}\" in:\n{Output}");
                    Thread.Sleep(100);
                }
            }

            public void Dispose()
            {
                if (!Process.HasExited)
                {
                    // `script` starts dotnet as a child, so the whole tree is killed to keep no
                    // listener bound to its port.
                    Process.Kill(entireProcessTree: true);
                }
                Process.Dispose();
            }
        }
    }
}

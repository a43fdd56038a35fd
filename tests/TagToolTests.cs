/*
 * Runs the built TagTool as a child process through dotnet, writes the given text to its standard
 * input, and checks the combined output and exit code it gives against the tag service on the
 * broker. RunTagTool does the launching and collecting, and Run wraps it for one-shot commands
 * that must succeed. Each test creates tags only under its own random _root, except deleteall,
 * which clears every tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NationalInstruments.Skyline.TagTool.Tests
{
    /// <summary>
    /// runs the built TagTool against the broker and tag service that stubs/start.sh starts;
    /// one class, so that deleteall runs alone
    /// </summary>
    public class TagToolTests
    {
        // tags of this run, apart from those of earlier runs against the same tag service
        readonly string _root = "/test" + Guid.NewGuid().ToString("N").Substring(0, 8);

        /// <summary>
        /// Returns the exit code and all text the tool printed. When configHome is given it becomes
        /// XDG_CONFIG_HOME, which .NET on Unix uses for ApplicationData, so a configuration named
        /// by -id is read from configHome/amqp/&lt;id&gt;.json.
        /// </summary>
        static (int ExitCode, string Output) RunTagTool(string input, string configHome, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "TagTool.dll"));
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            if (configHome != null)
            {
                start.Environment["XDG_CONFIG_HOME"] = configHome;
            }

            using (var process = Process.Start(start))
            {
                // Input is written and then closed before anything is read, so the tool reaches
                // end of input; an interactive session with no "exit" line ends only because of
                // this close.
                process.StandardInput.Write(input);
                process.StandardInput.Close();
                // Both pipes are drained asynchronously before waiting, so a full output buffer
                // cannot stall the child while the test waits for it to exit.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEndAsync();
                // A run taking more than 60000 ms (60 s) is killed, so the test fails on the
                // assertion instead of hanging.
                bool ended = process.WaitForExit(60000);
                if (!ended)
                {
                    process.Kill();
                }

                Assert.True(ended, "TagTool did not end");
                // Standard output comes first, then standard error, so any message is matched
                // wherever it was written, but their interleaving is lost.
                return (process.ExitCode, output.Result + error.Result);
            }
        }

        static string Run(params string[] args)
        {
            // Empty input and the default configuration; a nonzero exit fails the test and shows
            // the output.
            var result = RunTagTool(string.Empty, null, args);
            Assert.True(result.ExitCode == 0, result.Output);
            return result.Output;
        }

        [Fact]
        public void CreateStoresKeywordsPropertiesRetentionAndAggregatesFlag()
        {
            Run("c", "-p:unit=C,site=north", "-k:hot,outdoor", "-a", "-r:Count", _root + "/t", "d");
            // The -r:Count option is expected to appear in the listing as an nitagRetention
            // property after the two given properties.
            Assert.Contains("Double " + _root + "/t a:True k:hot,outdoor p:unit=C,site=north,nitagRetention=Count", Run("l", "-v", _root + "/t"));
        }

        [Fact]
        public void UpdateValueWritesEachValueAndTheLastIsCurrent()
        {
            Run("c", "-a", _root + "/b", "b");
            // The expected current value is the last one written, False. Count:2 counts both
            // values even on a Boolean tag, and nothing is expected between the value and Count,
            // so no Avg, Min or Max is shown.
            Run("u", _root + "/b", "b", "TRUE", "false");
            // _root is "/test" plus eight hex digits, so it contains no regex metacharacters and
            // can be used directly in a pattern.
            Assert.Matches(_root + "/b False Count:2", Run("q", _root + "/b"));
        }

        [Fact]
        public void ListFiltersByPatternPropertyAndKeywordAndPages()
        {
            Run("c", _root + "/l/a", "i");
            Run("c", "-k:x,y", _root + "/l/b", "i");
            Run("c", "-p:k=v", _root + "/l/c", "s");
            Run("c", _root + "/other", "i");

            string all = Run("l", _root + "/l/*");
            // The other tag sits outside /l/, so only three tags match.
            Assert.Contains("Found 3 matching tags", all);
            Assert.DoesNotContain("other", all);
            Assert.Matches("Found 1 matching tags\nInt    " + _root + "/l/b\n$", Run("l", "-k:y", _root + "/*"));
            Assert.Matches("Found 1 matching tags\nString " + _root + "/l/c\n$", Run("l", "-p:k=v", _root + "/*"));
            // With skip 1 and take 1, the three path-ordered tags a, b, c yield only l/b, while
            // the found count stays 3 because the total is counted before paging.
            Assert.Matches("Found 3 matching tags\nInt    " + _root + "/l/b\n$", Run("l", "-s:1", "-t:1", _root + "/l/*"));
        }

        [Fact]
        public void QueryShowsCurrentValuesAndAggregates()
        {
            Run("c", "-a", _root + "/q/d", "d");
            Run("c", _root + "/q/dt", "dt");
            Run("u", _root + "/q/d", "d", "1", "2", "6");
            Run("u", _root + "/q/dt", "dt", "2026-01-02T03:04:05Z");

            string output = Run("q", _root + "/q/*");
            // For the values 1, 2 and 6: Avg is (1+2+6)/3 = 3, Min is 1, Max is 6, Count is 3, and
            // the current value is 6.
            Assert.Contains(_root + "/q/d 6 Avg:3 Min:1 Max:6 Count:3", output);
            // The UTC time written is expected to be printed in local time, so the expected text
            // is built with ToLocalTime and passes in any time zone.
            Assert.Contains(_root + "/q/dt " + new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).ToLocalTime(), output);
        }

        [Fact]
        public void ResetClearsAggregates()
        {
            Run("c", "-a", _root + "/r", "i");
            Run("u", _root + "/r", "i", "4");
            Assert.Contains("Found 1 matching tags", Run("reset", _root + "/r"));
            // After the reset the current value 4 remains and only Count:0 follows it, with no
            // Avg, Min or Max.
            Assert.Matches(_root + "/r 4 Count:0\n$", Run("q", _root + "/r"));
        }

        [Fact]
        public void HistoryShowsValuesOfTagsThatRetainThem()
        {
            Run("c", "-r:Permanent", _root + "/h/kept", "i");
            Run("c", _root + "/h/none", "i");
            Run("u", _root + "/h/kept", "i", "1");
            Run("u", _root + "/h/kept", "i", "2");
            Run("u", _root + "/h/none", "i", "3");

            // Only the Permanent tag keeps history, so value 3 is absent. Each line is expected as
            // two space-free fields for the timestamp, then the path and the value, with 1 before
            // 2.
            Assert.Matches("^\\S+ \\S+ " + _root + "/h/kept 1\n\\S+ \\S+ " + _root + "/h/kept 2\n$", Run("h", _root + "/h/*"));
        }

        [Fact]
        public void DeleteAllDeletesOnlyWhenConfirmed()
        {
            Run("c", _root + "/d", "i");
            // Answering n at the confirmation prompt must leave the tag in place.
            Assert.Contains("Aborting", RunTagTool("n\n", null, "deleteall").Output);
            Assert.Contains("Found 1 matching tags", Run("l", _root + "/d"));

            Assert.Contains("All tags deleted", RunTagTool("y\n", null, "deleteall").Output);
            // A list with no path is expected to cover every tag, so 0 shows that deleteall
            // removed tags beyond this test's root.
            Assert.Contains("Found 0 matching tags", Run("l"));
        }

        [Fact]
        public void InteractiveModeRunsOneCommandALine()
        {
            // With no arguments the tool prints usage and then runs each input line as a command
            // until "exit".
            var result = RunTagTool("c " + _root + "/i s\nu " + _root + "/i s hello\nq " + _root + "/i\nexit\n", null);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Usage:", result.Output);
            Assert.Contains(_root + "/i hello", result.Output);

            // the end of input ends the session too
            result = RunTagTool("l " + _root + "/i\n", null);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Found 1 matching tags", result.Output);
        }

        [Fact]
        public void IdOptionUsesTheNamedConfiguration()
        {
            string configHome = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(configHome, "amqp"));
            File.WriteAllText(Path.Combine(configHome, "amqp", "here.json"), "{\"Host\":\"localhost\",\"Port\":5672,\"User\":\"guest\",\"Password\":\"guest\"}");
            // The guest credentials in here.json connect, and the missing path gives 0 tags.
            Assert.Contains("Found 0 matching tags", RunTagTool(string.Empty, configHome, "-id=here", "l", _root + "/none").Output);

            File.WriteAllText(Path.Combine(configHome, "amqp", "here.json"), "{\"Host\":\"localhost\",\"Port\":5672,\"User\":\"guest\",\"Password\":\"wrong\"}");
            // With a wrong password the tool must fail to connect and exit nonzero.
            Assert.NotEqual(0, RunTagTool(string.Empty, configHome, "-id=here", "l", _root + "/none").ExitCode);
        }

        [Theory]
        [InlineData("Unknown command: bogus", "bogus")]
        [InlineData("Unknown type: bogus", "c", "/x", "bogus")]
        [InlineData("Must specify a path", "c")]
        [InlineData("Must specify a type", "u", "/x")]
        [InlineData("Must specify a value", "u", "/x", "d")]
        [InlineData("Badly formed key/value pair in property list: a", "c", "-p:a", "/x", "d")]
        [InlineData("Unknown retention type: Forever", "c", "-r:Forever", "/x", "d")]
        [InlineData("Not a valid double: x", "u", "/x", "d", "x")]
        [InlineData("Not a valid int: 1.5", "u", "/x", "i", "1.5")]
        [InlineData("Not a valid bool: yes", "u", "/x", "b", "yes")]
        [InlineData("Not a valid ulong: -1", "u", "/x", "u64", "-1")]
        [InlineData("Not a valid DateTime: soon", "u", "/x", "dt", "soon")]
        public void BadArgumentsAreReported(string expected, params string[] args)
        {
            var result = RunTagTool(string.Empty, null, args);
            Assert.Contains(expected, result.Output);
            // The errors are expected as plain messages, with no exception text in the output.
            Assert.DoesNotContain("Exception", result.Output);
        }

        [Fact]
        public void UpdateOfMissingTagReportsTheServiceError()
        {
            var result = RunTagTool(string.Empty, null, "u", _root + "/missing", "d", "1");
            Assert.Equal(1, result.ExitCode);
            // The tag service's refusal of an update to a missing tag is expected as "Error: "
            // plus its message, with exit code 1.
            Assert.Contains("Error: No tag at path " + _root + "/missing", result.Output);
        }
    }
}

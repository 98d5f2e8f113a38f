/*
 * Runs the built Wikipedia_Example program as a child process, scripting its menu through standard
 * input and checking what it prints. Each test uses a new temporary folder, so index files written
 * there do not carry over between tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Wikipedia_Example.Tests
{
    public class ProgramTests
    {
        #region Helpers

        private static string NewWorkingFolder(bool withDump)
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            if (withDump)
                File.Copy(Path.Combine(AppContext.BaseDirectory, "sample-pages.xml"), Path.Combine(folder, "sample-pages.xml"));
            return folder;
        }

        private static string Run(string folder, string input)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = folder,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Wikipedia_Example.dll"));

            using (var process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing standard input marks the end of the scripted answers.
                process.StandardInput.Close();
                // Output is read asynchronously before waiting, so a full stdout pipe cannot stall
                // the child while WaitForExit blocks. The child has 60 seconds (60000 ms) to end.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000), "the program did not end");
                return output.Result;
            }
        }

        #endregion

        [Fact]
        public void IndexTwiceThenSearchFindsEachPageOnceByTitleAndUnstoredTextPastABadQuery()
        {
            string folder = NewWorkingFolder(true);
            // The same dump is indexed twice into one folder. The search below still expects one
            // hit, so the second run must not add the page again.
            Run(folder, "1\n\n");
            Run(folder, "1\n\n");

            // The unbalanced title:( is expected to print an error line, while the queries after
            // it must still list Anarchism and Autism.
            string output = Run(folder, "2\npage_title:albedo\ny\ntitle:(\nrev_text:stateless\ny\nAutism\ny\nexit\n\n");

            // Splitting on the prompt leaves, at index 1, only the text between the first and
            // second prompt, which is the answer to the albedo query.
            Assert.Contains("1 documents returned/1 total hits", output.Split("Query> ")[1]);
            Assert.Contains("page_id = 39", output);
            Assert.Contains("page_title = Albedo", output);
            Assert.Contains("Error: ", output);
            Assert.Contains("page_title = Anarchism", output);
            Assert.Contains("page_title = Autism", output);
        }

        [Fact]
        public void MissingDumpPrintsItsSetting()
        {
            string output = Run(NewWorkingFolder(false), "\n");

            Assert.Contains("The 'WikipediaXmlDumpFilePath' application setting", output);
        }

        [Fact]
        public void UnknownMenuAnswerIsRefusedAndNineExits()
        {
            string output = Run(NewWorkingFolder(true), "x\n9\n\n");

            Assert.Contains("Invalid option!", output);
            Assert.Contains("Press any key to exit...", output);
        }
    }
}

/*
 * Tests the rules install utility end to end: each test writes small XML rules files, runs the
 * program on them through Run, and checks both what it prints and what ends up in the custom rules
 * file. Run points the program at the test folder through the environment variable the analyzer
 * reads, and fails the test on any standard error text or a nonzero exit code. CustomRules reads
 * the custom rules file's child elements back as strings in document order, so assertions check
 * order as well as content.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace AnalyzerInstallUtil.Tests
{
    // Each test starts the built program in its own process, in a fresh folder that also holds the custom rules file.
    public class ProgramTests
    {
        private readonly string mFolder = Directory.CreateTempSubdirectory().FullName;

        private string CustomRulesPath
        {
            get { return Path.Combine(mFolder, "CustomRules.tsrules"); }
        }

        private string[] CustomRules()
        {
            return XDocument.Load(CustomRulesPath).Root.Elements().Select(element => element.ToString()).ToArray();
        }

        private string WriteRulesFile(string name, string items)
        {
            File.WriteAllText(Path.Combine(mFolder, name), "<RulesFile>" + items + "</RulesFile>");
            // Returns the bare name, not the full path, so the program must resolve it against its
            // working directory, mFolder.
            return name;
        }

        private string Run(params string[] args)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("dotnet") { WorkingDirectory = mFolder, RedirectStandardOutput = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "AnalyzerInstallUtil.dll"));
            // ArgumentList passes each string as one argument, so no quoting is needed.
            args.ToList().ForEach(startInfo.ArgumentList.Add);
            startInfo.Environment["TESTSTAND_ANALYZER_CUSTOM_RULES_DIR"] = mFolder;
            using Process process = Process.Start(startInfo);
            // Standard output is read to the end before WaitForExit is called.
            string output = process.StandardOutput.ReadToEnd();
            Assert.Equal("", process.StandardError.ReadToEnd());
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            // Carriage returns are stripped so expected text can use \n line endings on any
            // platform.
            return output.Replace("\r", "");
        }

        [Fact]
        public void InstallAddsThenReplacesEachItem()
        {
            // The extra Level attribute on A lets the final check confirm that a replaced rule
            // keeps its attributes.
            string rules = WriteRulesFile("My.tsrules", "<Rule Id=\"A\" Level=\"1\"/><Rule Id=\"B\"/><RuleModule Description=\"M\"/>");

            Assert.Equal("Added rule \"A\".\nAdded rule \"B\".\nAdded rule module \"M\".\n", Run(rules));
            // The second run finds every item already present, so each one is replaced and none is
            // duplicated.
            Assert.Equal("Replaced rule \"A\".\nReplaced rule \"B\".\nReplaced rule module \"M\".\n", Run(rules));
            Assert.Equal(new[] { "<Rule Id=\"A\" Level=\"1\" />", "<Rule Id=\"B\" />", "<RuleModule Description=\"M\" />" }, CustomRules());
        }

        [Fact]
        public void UninstallRemovesInstalledItemsOnly()
        {
            // Two rules files are installed in one run; B, from the second file, must survive the
            // uninstall.
            Run(WriteRulesFile("First.tsrules", "<Rule Id=\"A\"/><RuleModule Description=\"M\"/>"), WriteRulesFile("Second.tsrules", "<Rule Id=\"B\"/>"));
            string removal = WriteRulesFile("Removal.tsrules", "<Rule Id=\"A\"/><Rule Id=\"NotInstalled\"/><RuleModule Description=\"M\"/>");

            // NotInstalled matches nothing, so it produces no output line.
            Assert.Equal("Removed rule \"A\".\nRemoved rule module \"M\".\n", Run("-u", removal));
            Assert.Equal(new[] { "<Rule Id=\"B\" />" }, CustomRules());
        }

        [Fact]
        public void SilentInstallPrintsNothing()
        {
            Assert.Equal("", Run("-S", WriteRulesFile("My.tsrules", "<Rule Id=\"A\"/>")));
            Assert.Equal(new[] { "<Rule Id=\"A\" />" }, CustomRules());
        }

        [Fact]
        public void QuestionMarkPrintsUsage()
        {
            Assert.StartsWith("Usage: ", Run("/?"));
        }

        [Theory]
        [InlineData("Unrecognized option: -x", "-x")]
        [InlineData("Rules file not found: ", "Missing.tsrules")]
        [InlineData("No rules file was specified.")]
        public void CommandLineErrorPrintsMessageAndUsage(string message, params string[] args)
        {
            string output = Run(args);

            Assert.StartsWith(message, output);
            Assert.Contains("\nUsage: ", output);
            // When the command line is rejected, no custom rules file is created.
            Assert.False(File.Exists(CustomRulesPath));
        }

        [Fact]
        public void UnreadableRulesFileIsReportedAndChangesNothing()
        {
            Run(WriteRulesFile("Installed.tsrules", "<Rule Id=\"A\"/>"));
            string installed = File.ReadAllText(CustomRulesPath);
            File.WriteAllText(Path.Combine(mFolder, "Bad.tsrules"), "not xml");

            // Bad.tsrules comes after a valid file, yet the custom rules file stays
            // byte-identical, so nothing is written when any input fails to load.
            string output = Run(WriteRulesFile("New.tsrules", "<Rule Id=\"B\"/>"), "Bad.tsrules");

            Assert.EndsWith("\nData at the root level is invalid. Line 1, position 1.\n", output);
            Assert.Equal(installed, File.ReadAllText(CustomRulesPath));
        }
    }
}

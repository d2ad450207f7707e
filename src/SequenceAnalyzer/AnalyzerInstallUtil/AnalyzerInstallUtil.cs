/*
 * Installs the rules and rule modules from one or more rules files into the analyzer's custom
 * rules file, or removes them when -u is given. Main hands control to MainEntryPoint through a
 * protected launcher. MainEntryPoint parses options and paths, stopping at the first error or
 * usage request. It then reads each file in turn, applies its rules and modules to the in-memory
 * custom rules file, and writes that file once. Status lines go to the console unless -s sets the
 * shared silent flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AnalyzerUI;
using NationalInstruments.TestStand.Interop.SequenceAnalyzer;
using NationalInstruments.TestStand.TSUtils;
using NationalInstruments.TestStand.Utility;

namespace AnalyzerInstallUtil
{
    class Program
    {
        /// <summary>
        /// Set while arguments are parsed and read by ReportStatus. It hides only added, replaced
        /// and removed messages; errors and usage text still print.
        /// </summary>
        private static bool sSilentMode;

        static void Main(string[] args)
        {
            // Passes the program's own path, the first element of GetCommandLineArgs, along with
            // DisplayError as the error callback.
            LaunchTestStandApplicationInNewDomain.LaunchProtected(MainEntryPoint, args, Environment.GetCommandLineArgs()[0], DisplayError, true);
        }

        /// <summary>
        /// Ignores the caption and writes only the message.
        /// </summary>
        private static void DisplayError (string caption, string message)
        {
            Console.WriteLine(message);
        }

        private static void MainEntryPoint(string[] commandLineArguments)
        {
            bool uninstall = false;
            List<string> rulesFilePaths = new List<string>();
            bool commandLineErrorOccurred = false;
            bool displayUsage = false;
            string errorMessage = "";

            Utilities.Initialize();

            // Inspect each argument sequentially and immediately react if there is an error.
            foreach (string argument in commandLineArguments)
            {
                // Matching ignores case and accepts either prefix, so "-U" and "/u" both set
                // uninstall. Repeating an option is not an error.
                if (ArgumentMatchesOption(argument, "u"))
                {
                    uninstall = true;
                }
                else if (ArgumentMatchesOption(argument, "s"))
                {
                    sSilentMode = true;
                }
                else if (ArgumentMatchesOption(argument, "?"))
                {
                    displayUsage = true;
                }
                else if (argument.StartsWith("-", StringComparison.Ordinal) || argument.StartsWith("/", StringComparison.Ordinal))
                {
                    commandLineErrorOccurred = true;
                    errorMessage = LocalizeString("UNRECOGNIZED_OPTION_MESSAGE").Replace("%1", argument);
                }
                else
                {
                    // Relative paths resolve against the current directory. A path given twice is
                    // added twice. On uninstall, the second pass finds nothing and prints nothing.
                    string path = Path.GetFullPath(argument);
                    if (!File.Exists(path))
                    {
                        commandLineErrorOccurred = true;
                        errorMessage = LocalizeString("FILE_NOT_FOUND_MESSAGE").Replace("%1", path);
                    }
                    else
                    {
                        rulesFilePaths.Add(path);
                    }
                }

                // Later arguments are never examined. For example, "/? missing.file" shows usage
                // without checking the file, and "/bogus /?" reports only the bad option.
                if (commandLineErrorOccurred || displayUsage)
                    break;
            }

            // The path requirement is checked only after a clean parse. An argument list of just
            // "-s" or "-u" therefore yields the missing-argument error.
            if (!commandLineErrorOccurred && !displayUsage)
            {
                if (rulesFilePaths.Count == 0)
                {
                    commandLineErrorOccurred = true;
                    errorMessage = LocalizeString("MISSING_ARGUMENT_MESSAGE");
                }
            }

            if (commandLineErrorOccurred)
            {
                ReportCommandLineError(errorMessage);
            }
            else if (displayUsage)
            {
                DisplayCommandLineUsage();
            }
            else
            {
                foreach (string path in rulesFilePaths)
                {
                    // Each argument file is read into its own RulesFile, while all changes
                    // accumulate in CustomRulesFile. Files are applied in argument order, so a
                    // later file's rule with the same Id replaces an earlier one's.
                    RulesFile rulesFile = Utilities.Analyzer.NewRulesFile();
                    rulesFile.Path = path;
                    rulesFile.Read();

                    if (!uninstall)
                    {
                        InstallRulesFile(rulesFile);
                    }
                    else
                    {
                        UninstallRulesFile(rulesFile);
                    }
                }

                // Write to file only once to speed up execution.
                Utilities.Analyzer.CustomRulesFile.Write();
            }

            // Paired with Utilities.Initialize above. It is reached after errors and usage output
            // as well as after a normal run.
            Utilities.Uninitialize();
        }

        private static void ReportCommandLineError(string errorMessage)
        {
            Console.WriteLine(errorMessage);
            DisplayCommandLineUsage();
        }

        private static void DisplayCommandLineUsage()
        {
            Console.WriteLine(
                LocalizeString("COMMAND_LINE_USAGE").Replace("%1", Environment.GetCommandLineArgs()[0]));
        }

        private static bool ArgumentMatchesOption(string argument, string option)
        {
            // The whole argument must equal the option, so "-ux" is not split into flags and is
            // reported as unrecognized.
            return MiscUtil.StringEqualsIgnoreCase("/" + option, argument)
                || MiscUtil.StringEqualsIgnoreCase("-" + option, argument);
        }

        private static void InstallRulesFile(RulesFile rulesFile)
        {
            // Rules are processed before rule modules, which fixes the order of the status lines.
            foreach (Rule rule in rulesFile.Rules)
            {
                InstallRule(rule);
            }

            foreach (RuleModule ruleModule in rulesFile.RuleModules)
            {
                InstallRuleModule(ruleModule);
            }
        }

        private static void UninstallRulesFile(RulesFile rulesFile)
        {
            foreach (Rule rule in rulesFile.Rules)
            {
                RemoveRule(rule);
            }

            foreach (RuleModule ruleModule in rulesFile.RuleModules)
            {
                RemoveRuleModule(ruleModule);
            }
        }

        private static void InstallRule(Rule ruleToAdd)
        {
            // Modify the CustomRulesFile in memory.
            RulesFile rulesFile = Utilities.Analyzer.CustomRulesFile;

            // Rules are matched by Id, and -1 means the Id is absent. An existing rule is removed
            // so that the new clone can take its place rather than duplicate it.
            int indexFound = Utilities.FindRuleIndex(rulesFile, ruleToAdd.Id);
            if (indexFound != -1)
            {
                rulesFile.Rules.Remove(indexFound);
            }
            rulesFile.Rules.Insert(indexFound, ruleToAdd.Clone());

            ReportInstallStatus(indexFound != -1, "RULE", ruleToAdd.Id);
        }

        private static void InstallRuleModule(RuleModule ruleModuleToAdd)
        {
            // Modify the CustomRulesFile in memory.
            RulesFile rulesFile = Utilities.Analyzer.CustomRulesFile;

            // Modules are matched on the Module object itself, but they are reported by its
            // Description.
            int indexFound = Utilities.FindRuleModuleIndex(rulesFile, ruleModuleToAdd.Module);
            if (indexFound != -1)
            {
                rulesFile.RuleModules.Remove(indexFound);
            }
            rulesFile.RuleModules.Insert(indexFound, ruleModuleToAdd.Clone());

            ReportInstallStatus(indexFound != -1, "RULE_MODULE", ruleModuleToAdd.Module.Description);
        }

        private static void RemoveRule(Rule ruleToRemove)
        {
            // Modify the CustomRulesFile in memory.
            RulesFile rulesFile = Utilities.Analyzer.CustomRulesFile;

            int indexFound = Utilities.FindRuleIndex(rulesFile, ruleToRemove.Id);
            // An item missing from the custom file is skipped without any message.
            if (indexFound != -1)
            {
                rulesFile.Rules.Remove(indexFound);

                ReportUninstallStatus("RULE", ruleToRemove.Id);
            }
        }

        private static void RemoveRuleModule(RuleModule ruleModuleToRemove)
        {
            // Modify the CustomRulesFile in memory.
            RulesFile rulesFile = Utilities.Analyzer.CustomRulesFile;

            int indexFound = Utilities.FindRuleModuleIndex(rulesFile, ruleModuleToRemove.Module);
            if (indexFound != -1)
            {
                rulesFile.RuleModules.Remove(indexFound);

                ReportUninstallStatus("RULE_MODULE", ruleModuleToRemove.Module.Description);
            }
        }

        /// <summary>
        /// Every key is looked up in this utility's own string category.
        /// </summary>
        private static string LocalizeString(string text)
        {
            return Utilities.LocalizeString(text, "TESTSTAND_ANALYZER_INSTALL_UTILITY");
        }

        /// <summary>
        /// A found index produces the replaced message; a new entry produces the added message.
        /// </summary>
        private static void ReportInstallStatus(bool replaced, string itemName, string itemId)
        {
            ReportStatus(replaced ? "REPLACED_ITEM_MESSAGE" : "ADDED_ITEM_MESSAGE", itemName, itemId);
        }

        private static void ReportUninstallStatus(string itemName, string itemId)
        {
            ReportStatus("REMOVED_ITEM_MESSAGE", itemName, itemId);
        }

        private static void ReportStatus(string message, string itemName, string itemId)
        {
            if (!sSilentMode)
            {
                // %1 is substituted before %2. Any "%2" inside the localized item name would
                // therefore also be replaced with the id.
                message = LocalizeString(message).Replace("%1", LocalizeString(itemName));
                message = message.Replace("%2", itemId);
                Console.WriteLine(message);
            }
        }
    }
}

using System;
using System.IO;
using NationalInstruments.TestStand.Interop.SequenceAnalyzer;

namespace AnalyzerUI
{
    public static class Utilities
    {
        /// <summary>
        /// Holds null until Initialize runs and again after Uninitialize, so Analyzer gives null
        /// outside that span.
        /// </summary>
        private static Analyzer sAnalyzer;

        public static Analyzer Analyzer
        {
            get { return sAnalyzer; }
        }

        public static void Initialize()
        {
            sAnalyzer = new Analyzer();
        }

        public static void Uninitialize()
        {
            sAnalyzer = null;
        }

        // Returns the index of the rule with the given id, or -1.
        public static int FindRuleIndex(RulesFile rulesFile, string ruleId)
        {
            for (int index = 0; index < rulesFile.Rules.Count; index++)
            {
                if (rulesFile.Rules[index].Id == ruleId)
                    return index;
            }
            return -1;
        }

        // Returns the index of the rule module with the same module (same description), or -1.
        public static int FindRuleModuleIndex(RulesFile rulesFile, Module module)
        {
            for (int index = 0; index < rulesFile.RuleModules.Count; index++)
            {
                // Descriptions are compared ordinally and case-sensitively. With duplicates, the
                // first match wins.
                if (rulesFile.RuleModules[index].Module.Description == module.Description)
                    return index;
            }
            return -1;
        }

        // Returns the string named text in section [category] of AnalyzerStrings.ini, beside the program; \n stands for a line break.
        public static string LocalizeString(string text, string category)
        {
            string section = "";
            // The file is read again on every call. A missing file throws from File.ReadLines.
            foreach (string line in File.ReadLines(Path.Combine(AppContext.BaseDirectory, "AnalyzerStrings.ini")))
            {
                // The key ends at the first '=', so a value may contain '='. A line with no key,
                // or with no '=', is skipped.
                int equalsIndex = line.IndexOf('=');
                if (line.StartsWith("[", StringComparison.Ordinal))
                    section = line.Trim().Trim('[', ']');
                else if (section == category && equalsIndex > 0 && line.Substring(0, equalsIndex).Trim() == text)
                    return line.Substring(equalsIndex + 1).Trim().Replace("\\n", Environment.NewLine);
            }
            // A missing key throws rather than falling back to the text itself.
            throw new InvalidDataException(text + " is missing from [" + category + "] in AnalyzerStrings.ini.");
        }
    }
}

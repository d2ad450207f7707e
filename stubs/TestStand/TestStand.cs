// Stand-in for NI TestStand's assemblies, the host that the Sequence Analyzer runs in:
// only the members that the install utility calls, written from its callers.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NationalInstruments.TestStand.Utility
{
    public static class LaunchTestStandApplicationInNewDomain
    {
        // Runs mainEntryPoint in this process, with no new domain; an exception from it goes to displayError.
        public static void LaunchProtected(Action<string[]> mainEntryPoint, string[] args, string applicationName, Action<string, string> displayError, bool unusedByStandIn)
        {
            try
            {
                mainEntryPoint(args);
            }
            catch (Exception exception)
            {
                displayError(applicationName, exception.Message);
            }
        }
    }
}

namespace NationalInstruments.TestStand.TSUtils
{
    public static class MiscUtil
    {
        public static bool StringEqualsIgnoreCase(string first, string second)
        {
            return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
        }
    }
}

namespace NationalInstruments.TestStand.Interop.SequenceAnalyzer
{
    public class Analyzer
    {
        // Names the folder of the custom rules file; the current folder when unset.
        public const string CustomRulesFolderVariable = "TESTSTAND_ANALYZER_CUSTOM_RULES_DIR";

        private RulesFile mCustomRulesFile;

        public RulesFile NewRulesFile()
        {
            return new RulesFile();
        }

        public RulesFile CustomRulesFile
        {
            get
            {
                if (mCustomRulesFile == null)
                {
                    mCustomRulesFile = new RulesFile();
                    mCustomRulesFile.Path = System.IO.Path.Combine(Environment.GetEnvironmentVariable(CustomRulesFolderVariable) ?? "", "CustomRules.tsrules");
                    if (File.Exists(mCustomRulesFile.Path))
                        mCustomRulesFile.Read();
                }
                return mCustomRulesFile;
            }
        }
    }

    // A rules file as plain XML: <RulesFile> holding <Rule Id="..."/> and <RuleModule Description="..."/> elements.
    public class RulesFile
    {
        public string Path { get; set; }
        public ItemCollection<Rule> Rules { get; private set; } = new ItemCollection<Rule>(new Rule[0]);
        public ItemCollection<RuleModule> RuleModules { get; private set; } = new ItemCollection<RuleModule>(new RuleModule[0]);

        public void Read()
        {
            XElement root = XDocument.Load(Path).Root;
            if (root.Name != "RulesFile")
                throw new InvalidDataException(Path + " is not a rules file.");
            Rules = new ItemCollection<Rule>(root.Elements("Rule").Select(element => new Rule(element)));
            RuleModules = new ItemCollection<RuleModule>(root.Elements("RuleModule").Select(element => new RuleModule(element)));
        }

        public void Write()
        {
            new XElement("RulesFile", Rules.Select(rule => rule.Element), RuleModules.Select(ruleModule => ruleModule.Element)).Save(Path);
        }
    }

    public class ItemCollection<T> : Collection<T>
    {
        internal ItemCollection(IEnumerable<T> items) : base(items.ToList())
        {
        }

        public void Remove(int index)
        {
            RemoveAt(index);
        }

        // An index of -1 appends.
        public new void Insert(int index, T item)
        {
            base.Insert(index == -1 ? Count : index, item);
        }
    }

    public class Rule
    {
        internal readonly XElement Element;

        internal Rule(XElement element)
        {
            Element = element;
        }

        public string Id
        {
            get { return (string)Element.Attribute("Id"); }
        }

        public Rule Clone()
        {
            return new Rule(new XElement(Element));
        }
    }

    public class RuleModule
    {
        internal readonly XElement Element;

        internal RuleModule(XElement element)
        {
            Element = element;
        }

        public Module Module
        {
            get { return new Module((string)Element.Attribute("Description")); }
        }

        public RuleModule Clone()
        {
            return new RuleModule(new XElement(Element));
        }
    }

    public record Module(string Description);
}

// Stand-in for BurnSystems.CommandLine: a command line parser driven by attributes on the
// properties of an options class. Named arguments come as -s or --long (a bool needs no value,
// others take the next argument); the rest are unnamed arguments in order.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BurnSystems.CommandLine
{
    public interface ICommandLineFilter
    {
        void BeforeParsing(Parser evaluator);
        void AfterParsing(Parser evaluator);
    }

    public class Parser
    {
        private readonly string[] _args;
        private readonly ICommandLineFilter[] _filters;
        private readonly List<ByAttributes.NamedArgumentAttribute> _named;
        private readonly List<ByAttributes.UnnamedArgumentAttribute> _unnamed;
        private readonly List<string> _errors = new List<string>();

        /// <summary>The named arguments given, by long name.</summary>
        public Dictionary<string, string> NamedArguments { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<string> UnnamedArguments { get; } = new List<string>();
        public IEnumerable<string> Errors => _errors;

        /// <summary>True when -? or --help asked for the usage text.</summary>
        public bool HelpShown { get; private set; }

        internal Parser(string[] args, ICommandLineFilter[] filters,
            List<ByAttributes.NamedArgumentAttribute> named, List<ByAttributes.UnnamedArgumentAttribute> unnamed)
        {
            _args = args;
            _filters = filters ?? new ICommandLineFilter[0];
            _named = named;
            _unnamed = unnamed;
        }

        public void AddError(string strError) => _errors.Add(strError);

        /// <summary>
        /// Parses; on errors they and the usage text go to stderr and the result is false. Help
        /// prints the usage text to stdout and counts as success.
        /// </summary>
        public bool ParseOrShowUsage()
        {
            foreach (var filter in _filters)
                filter.BeforeParsing(this);
            Parse();
            if (HelpShown)
            {
                Console.Out.WriteLine(Usage());
                return true;
            }
            foreach (var filter in _filters)
                filter.AfterParsing(this);
            if (_errors.Count == 0)
                return true;
            foreach (string strError in _errors)
                Console.Error.WriteLine(strError);
            Console.Error.WriteLine(Usage());
            return false;
        }

        private void Parse()
        {
            for (int i = 0; i < _args.Length; i++)
            {
                string strArg = _args[i];
                if (strArg == "-?" || strArg == "--help")
                {
                    HelpShown = true;
                    return;
                }
                ByAttributes.NamedArgumentAttribute named = null;
                if (strArg.StartsWith("--") && strArg.Length > 2)
                    named = _named.FirstOrDefault(n => string.Equals(n.LongName, strArg.Substring(2), StringComparison.OrdinalIgnoreCase));
                else if (strArg.StartsWith("-") && strArg.Length == 2 && !char.IsDigit(strArg[1]))
                    named = _named.FirstOrDefault(n => n.ShortName == strArg[1]);
                else
                {
                    UnnamedArguments.Add(strArg);
                    continue;
                }

                if (named == null)
                    AddError("Unknown argument: " + strArg);
                else if (named.IsFlag)
                    NamedArguments[named.LongName] = "true";
                else if (i + 1 < _args.Length)
                    NamedArguments[named.LongName] = _args[++i];
                else
                    AddError("Argument " + strArg + " needs a value");
            }

            for (int i = 0; i < _unnamed.Count; i++)
            {
                if (_unnamed[i].IsRequired && UnnamedArguments.Count <= i)
                    AddError("Missing argument: " + _unnamed[i].Name);
            }
            if (UnnamedArguments.Count > _unnamed.Count)
                AddError("Too many arguments: " + string.Join(" ", UnnamedArguments.Skip(_unnamed.Count)));
        }

        public string Usage()
        {
            var lines = new List<string>
            {
                "Usage: " + Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "program") + " [options] "
                    + string.Join(" ", _unnamed.Select(u => u.IsRequired ? u.Name : "[" + u.Name + "]")),
            };
            lines.AddRange(_unnamed.Select(u => "  " + u.Name.PadRight(28) + u.HelpText));
            lines.AddRange(_named.Select(n => ("  -" + n.ShortName + ", --" + n.LongName + (n.IsFlag ? "" : " <value>")).PadRight(30)
                + n.HelpText + (n.DefaultValue != null ? " (" + n.DefaultValue + ")" : "")));
            lines.Add("  -?, --help".PadRight(30) + "this text");
            return string.Join(Environment.NewLine, lines);
        }

        internal static object Convert(string strValue, Type type)
        {
            if (type == typeof(string))
                return strValue;
            if (type == typeof(bool))
                return strValue == null || bool.Parse(strValue);
            if (double.TryParse(strValue, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) || double.TryParse(strValue, out d))
                return System.Convert.ChangeType(d, type, CultureInfo.InvariantCulture);
            throw new FormatException("Not a number: " + strValue);
        }
    }
}

namespace BurnSystems.CommandLine.ByAttributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public class NamedArgumentAttribute : Attribute
    {
        public char ShortName { get; set; }
        public string LongName { get; set; }
        public string DefaultValue { get; set; }
        public string HelpText { get; set; }
        internal bool IsFlag { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class UnnamedArgumentAttribute : Attribute
    {
        public string HelpText { get; set; }
        public bool IsRequired { get; set; }
        internal string Name { get; set; }
    }

    /// <summary>Parses into the properties of T that carry the argument attributes.</summary>
    public class ByAttributeParser<T> where T : new()
    {
        private readonly List<KeyValuePair<PropertyInfo, NamedArgumentAttribute>> _named = new List<KeyValuePair<PropertyInfo, NamedArgumentAttribute>>();
        private readonly List<KeyValuePair<PropertyInfo, UnnamedArgumentAttribute>> _unnamed = new List<KeyValuePair<PropertyInfo, UnnamedArgumentAttribute>>();
        private Parser _parser;

        public ByAttributeParser()
        {
            foreach (PropertyInfo prop in typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var named = prop.GetCustomAttribute<NamedArgumentAttribute>();
                if (named != null)
                {
                    named.LongName = named.LongName ?? prop.Name;
                    named.IsFlag = prop.PropertyType == typeof(bool);
                    _named.Add(new KeyValuePair<PropertyInfo, NamedArgumentAttribute>(prop, named));
                }
                var unnamed = prop.GetCustomAttribute<UnnamedArgumentAttribute>();
                if (unnamed != null)
                {
                    unnamed.Name = prop.Name;
                    _unnamed.Add(new KeyValuePair<PropertyInfo, UnnamedArgumentAttribute>(prop, unnamed));
                }
            }
        }

        public Parser PrepareParser(string[] args, ICommandLineFilter[] filters)
        {
            _parser = new Parser(args, filters, _named.Select(n => n.Value).ToList(), _unnamed.Select(u => u.Value).ToList());
            return _parser;
        }

        /// <summary>The options as parsed, defaults where an argument is missing; null after help.</summary>
        public T FillObject()
        {
            if (_parser == null || _parser.HelpShown)
                return default(T);
            var result = new T();
            foreach (var named in _named)
            {
                string strValue = _parser.NamedArguments.TryGetValue(named.Value.LongName, out string s) ? s : named.Value.DefaultValue;
                if (strValue != null)
                    named.Key.SetValue(result, Parser.Convert(strValue, named.Key.PropertyType));
            }
            for (int i = 0; i < _unnamed.Count && i < _parser.UnnamedArguments.Count; i++)
                _unnamed[i].Key.SetValue(result, Parser.Convert(_parser.UnnamedArguments[i], _unnamed[i].Key.PropertyType));
            return result;
        }
    }
}

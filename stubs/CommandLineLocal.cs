// Stand-in for the host's command-line library: the option attributes that LoggerToolOption
// carries, the parser that fills an options object from the arguments, and its usage text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace CommandLineLocal
{
    [AttributeUsage(AttributeTargets.Property)]
    public class OptionAttribute : Attribute
    {
        public OptionAttribute(char shortName, string longName) : this(longName)
        {
            ShortName = shortName;
        }

        public OptionAttribute(string longName)
        {
            LongName = longName;
        }

        public char? ShortName { get; }
        public string LongName { get; }
        public string HelpText { get; set; }
        public object DefaultValue { get; set; }
        public bool Required { get; set; }
    }

    /// <summary>
    /// An option whose value is split on Separator into a list of strings.
    /// </summary>
    public class OptionListAttribute : OptionAttribute
    {
        public OptionListAttribute(string longName) : base(longName)
        {
        }

        public char Separator { get; set; }
    }

    public static class Parser
    {
        /// <summary>
        /// Fills the options' properties from "--LongName value" and "-s value"; a bool property is a
        /// switch. Absent options take their DefaultValue. Returns false with the reason in error on
        /// an unknown option, a missing or unconvertible value, or a missing Required option.
        /// </summary>
        public static bool ParseArguments(string[] args, object options, out string error)
        {
            var optionProperties = Options(options).ToList();
            var given = new HashSet<PropertyInfo>();
            error = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    var (property, option) = optionProperties.FirstOrDefault(x => args[i] == "--" + x.Option.LongName ||
                                                                                  (x.Option.ShortName != null && args[i] == "-" + x.Option.ShortName));
                    if (option == null)
                    {
                        error = "Unknown option " + args[i];
                        return false;
                    }
                    object value = true;
                    if (property.PropertyType != typeof(bool))
                    {
                        if (i + 1 == args.Length)
                        {
                            error = "Missing value for " + args[i];
                            return false;
                        }
                        i++;
                        value = option is OptionListAttribute list
                                ? args[i].Split(list.Separator).ToList()
                                : ConvertTo(args[i], property.PropertyType);
                    }
                    property.SetValue(options, value);
                    given.Add(property);
                }
                foreach (var (property, option) in optionProperties.Where(x => !given.Contains(x.Property)))
                {
                    if (option.Required)
                    {
                        error = $"Missing required option --{option.LongName}";
                        return false;
                    }
                    if (option.DefaultValue != null)
                    {
                        property.SetValue(options, ConvertTo(option.DefaultValue, property.PropertyType));
                    }
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                error = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// One line per option: its names and its HelpText.
        /// </summary>
        public static string Usage(object options)
        {
            return string.Join(Environment.NewLine,
                               Options(options).Select(x => $"  {(x.Option.ShortName != null ? $"-{x.Option.ShortName}, " : "")}--{x.Option.LongName}\t{x.Option.HelpText}"));
        }

        private static IEnumerable<(PropertyInfo Property, OptionAttribute Option)> Options(object options)
        {
            return options.GetType()
                          .GetProperties()
                          .Select(property => (property, property.GetCustomAttribute<OptionAttribute>()))
                          .Where(x => x.Item2 != null);
        }

        private static object ConvertTo(object value, Type type)
        {
            return Convert.ChangeType(value, Nullable.GetUnderlyingType(type) ?? type, CultureInfo.InvariantCulture);
        }
    }
}

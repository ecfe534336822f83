// Stand-in for PowerShell's runspace (System.Management.Automation.Runspaces): it runs each
// command line for real, finding the cmdlet among the loaded assemblies and those beside the
// program, binding its [Parameter] members and collecting what it writes.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace()
        {
            return new Runspace();
        }
    }

    public class Runspace
    {
        /// <summary>
        /// Open and Close do nothing in this stub, while a PowerShell runspace must be opened
        /// before it runs a pipeline and throws otherwise.
        /// </summary>
        public void Open()
        {
        }

        public void Close()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline();
        }
    }

    // A script or a command is one command line here.
    public class CommandCollection : Collection<string>
    {
        /// <summary>
        /// The script is kept as one command line for Split instead of being parsed as the
        /// PowerShell language, so pipes, semicolons, variables and expressions in it are not
        /// understood.
        /// </summary>
        public void AddScript(string scriptContents)
        {
            Add(scriptContents);
        }
    }

    public class Pipeline
    {
        public CommandCollection Commands { get; private set; }

        public Pipeline()
        {
            Commands = new CommandCollection();
        }

        // Each command gets the output of the one before it.
        public Collection<PSObject> Invoke()
        {
            List<object> output = new List<object>();
            foreach (string line in Commands)
                output = Run(line, output);
            return new Collection<PSObject>(output.Select(o => new PSObject(o)).ToList());
        }

        private static List<object> Run(string line, List<object> input)
        {
            List<string> names = new List<string>();
            List<string> values = Split(line, names);
            string command = values[0];
            values.RemoveAt(0);
            names.RemoveAt(0);
            List<object> output = new List<object>();
            if (command.Equals("Out-String", StringComparison.OrdinalIgnoreCase))
            {
                StringBuilder text = new StringBuilder();
                foreach (object o in input)
                    Format(o, text);
                output.Add(text.ToString());
            }
            else if (command.Equals("Import-Module", StringComparison.OrdinalIgnoreCase))
            {
                // Import-Module only loads the assembly here, and cmdlets are looked up in every
                // loaded assembly and every .dll or .exe beside the program, imported or not;
                // Set-ExecutionPolicy below is accepted and ignored.
                Assembly.LoadFrom(values[0]);
            }
            else if (!command.Equals("Set-ExecutionPolicy", StringComparison.OrdinalIgnoreCase))
            {
                Cmdlet cmdlet = (Cmdlet)Activator.CreateInstance(FindCmdlet(command));
                Bind(cmdlet, names, values);
                cmdlet.ProcessRecord();
                output = cmdlet.Output;
            }
            return output;
        }

        // Splits a line into values; a "-Name" before a value is kept beside it in names (null
        // for a positional value). Quotes: '...' with '' for a quote, and "...".
        private static List<string> Split(string line, List<string> names)
        {
            List<string> values = new List<string>();
            string pendingName = null;
            int i = 0;
            while (i < line.Length)
            {
                if (char.IsWhiteSpace(line[i]))
                {
                    i++;
                    continue;
                }
                StringBuilder token = new StringBuilder();
                bool quoted = line[i] == '\'' || line[i] == '"';
                if (quoted)
                {
                    char quote = line[i++];
                    // Double-quoted text is taken as it stands, without PowerShell's variable
                    // expansion and backtick escapes.
                    while (i < line.Length && (line[i] != quote || (quote == '\'' && i + 1 < line.Length && line[i + 1] == '\'')))
                    {
                        if (line[i] == '\'' && quote == '\'')
                            i++;
                        token.Append(line[i++]);
                    }
                    i++;
                }
                else
                {
                    while (i < line.Length && !char.IsWhiteSpace(line[i]))
                        token.Append(line[i++]);
                }
                string text = token.ToString();
                // A name always takes the next token as its value, so switch parameters, which
                // PowerShell binds without one, are not told apart, and a name at the end of the
                // line is dropped.
                if (!quoted && values.Count > 0 && text.Length > 1 && text[0] == '-' && char.IsLetter(text[1]))
                {
                    pendingName = text.Substring(1);
                    continue;
                }
                values.Add(text);
                names.Add(pendingName);
                pendingName = null;
            }
            return values;
        }

        private static Type FindCmdlet(string command)
        {
            IEnumerable<Assembly> assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            {
                if (file.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) || file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    assemblies = assemblies.Concat(new[] { file }.Select(f => { try { return Assembly.LoadFrom(f); } catch { return null; } }));
            }
            foreach (Assembly assembly in assemblies.Where(a => a != null))
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (Type type in types)
                {
                    CmdletAttribute attribute = type.GetCustomAttributes(typeof(CmdletAttribute), false).FirstOrDefault() as CmdletAttribute;
                    if (attribute != null && command.Equals(attribute.VerbName + "-" + attribute.NounName, StringComparison.OrdinalIgnoreCase))
                        return type;
                }
            }
            throw new InvalidOperationException("The term '" + command + "' is not recognized as the name of a cmdlet.");
        }

        private static void Bind(Cmdlet cmdlet, List<string> names, List<string> values)
        {
            List<MemberInfo> parameters = cmdlet.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.IsDefined(typeof(ParameterAttribute), true)).ToList();
            List<MemberInfo> bound = new List<MemberInfo>();
            List<string> positional = new List<string>();
            for (int n = 0; n < values.Count; n++)
            {
                if (names[n] == null)
                {
                    positional.Add(values[n]);
                    continue;
                }
                // Only whole names match here; PowerShell also accepts a unique prefix of a
                // parameter name.
                MemberInfo member = parameters.FirstOrDefault(m => m.Name.Equals(names[n], StringComparison.OrdinalIgnoreCase));
                if (member == null)
                    throw new ArgumentException("A parameter cannot be found that matches parameter name '" + names[n] + "'.");
                SetValue(cmdlet, member, values[n]);
                bound.Add(member);
            }
            List<MemberInfo> byPosition = parameters.Where(m => !bound.Contains(m) && Attribute(m).Position >= 0)
                .OrderBy(m => Attribute(m).Position).ToList();
            if (positional.Count > byPosition.Count)
                throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + positional[byPosition.Count] + "'.");
            for (int p = 0; p < positional.Count; p++)
            {
                SetValue(cmdlet, byPosition[p], positional[p]);
                bound.Add(byPosition[p]);
            }
            MemberInfo missing = parameters.FirstOrDefault(m => Attribute(m).Mandatory && !bound.Contains(m));
            if (missing != null)
                throw new ArgumentException("Missing mandatory parameter '" + missing.Name + "'.");
        }

        private static ParameterAttribute Attribute(MemberInfo member)
        {
            return (ParameterAttribute)member.GetCustomAttributes(typeof(ParameterAttribute), true)[0];
        }

        private static void SetValue(Cmdlet cmdlet, MemberInfo member, string value)
        {
            FieldInfo field = member as FieldInfo;
            if (field != null)
                field.SetValue(cmdlet, Convert.ChangeType(value, field.FieldType));
            else
                ((PropertyInfo)member).SetValue(cmdlet, Convert.ChangeType(value, ((PropertyInfo)member).PropertyType));
        }

        // A string as it is, a dictionary as "key : value" lines, a collection item by item,
        // another object as "Name : value" lines of its public fields and properties.
        private static void Format(object o, StringBuilder text)
        {
            // PowerShell lays objects out through its format views instead, such as tables with
            // column headers.
            IDictionary dictionary = o as IDictionary;
            if (o == null || o is string || o.GetType().IsPrimitive)
            {
                text.AppendLine(Convert.ToString(o));
            }
            else if (dictionary != null)
            {
                foreach (DictionaryEntry entry in dictionary)
                    text.AppendLine(entry.Key + " : " + entry.Value);
            }
            else if (o is IEnumerable)
            {
                foreach (object item in (IEnumerable)o)
                    Format(item, text);
            }
            else
            {
                foreach (MemberInfo member in o.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (member is FieldInfo)
                        text.AppendLine(member.Name + " : " + ((FieldInfo)member).GetValue(o));
                    else if (member is PropertyInfo && ((PropertyInfo)member).GetIndexParameters().Length == 0)
                        text.AppendLine(member.Name + " : " + ((PropertyInfo)member).GetValue(o));
                }
                text.AppendLine();
            }
        }
    }
}

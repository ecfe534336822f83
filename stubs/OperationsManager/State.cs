// Stand-in for the SCOM SDK: the management group's state (packs, classes, objects, connectors)
// that SCOM keeps in its database, kept here in one JSON file under $SCOM_STANDIN_DIR.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Microsoft.EnterpriseManagement
{
    internal class ClassData
    {
        public string Name;
        public string Pack;
        public string Key;
        public List<string> Properties = new List<string>();
    }

    internal class ObjectData
    {
        public string Class;
        public Guid Id;
        public Dictionary<string, string> Values = new Dictionary<string, string>();
    }

    internal class ConnectorData
    {
        public Guid Id;
        public string Name;
        public string DisplayName;
        public string Description;
        public bool Initialized;
    }

    internal class State
    {
        public List<string> Packs = new List<string>();
        public List<ClassData> Classes = new List<ClassData>();
        public List<ObjectData> Objects = new List<ObjectData>();
        public List<ConnectorData> Connectors = new List<ConnectorData>();

        const string ComputerClass = "Microsoft.Windows.Computer";

        static string FilePath()
        {
            string dir = Environment.GetEnvironmentVariable("SCOM_STANDIN_DIR");
            if (string.IsNullOrEmpty(dir))
                dir = Path.GetTempPath();
            return Path.Combine(dir, "scom-standin-state.json");
        }

        // Reads the state; SCOM's own discovery always knows this computer.
        public static State Load()
        {
            string path = FilePath();
            State state = File.Exists(path)
                ? new JavaScriptSerializer().Deserialize<State>(File.ReadAllText(path))
                : new State();
            string host = System.Net.Dns.GetHostEntry("LocalHost").HostName;
            if (state.FindClass(ComputerClass) == null)
            {
                ClassData computer = new ClassData { Name = ComputerClass, Key = "PrincipalName" };
                computer.Properties.Add("PrincipalName");
                state.Classes.Add(computer);
            }
            if (state.FindObject(ComputerClass, "PrincipalName", host) == null)
            {
                ObjectData obj = new ObjectData { Class = ComputerClass, Id = Guid.NewGuid() };
                obj.Values["PrincipalName"] = host;
                state.Objects.Add(obj);
                state.Save();
            }
            return state;
        }

        public void Save()
        {
            string path = FilePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
        }

        public ClassData FindClass(string name)
        {
            return Classes.Find(c => Matches(c.Name, name));
        }

        public ObjectData FindObject(string className, string key, string value)
        {
            return Objects.Find(o => o.Class == className && o.Values.ContainsKey(key) && o.Values[key] == value);
        }

        public ConnectorData FindConnector(Guid id)
        {
            ConnectorData connector = Connectors.Find(c => c.Id == id);
            if (connector == null)
                throw new Common.ObjectNotFoundException("No connector with id " + id);
            return connector;
        }

        // Removes a pack, its classes and their objects.
        public void RemovePack(string name)
        {
            Packs.RemoveAll(p => p == name);
            foreach (ClassData cls in Classes.FindAll(c => c.Pack == name))
            {
                Classes.Remove(cls);
                Objects.RemoveAll(o => o.Class == cls.Name);
            }
        }

        // Names compare without case, as in SCOM's database.
        public static bool Matches(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        // Reads the name out of a criteria "Name = 'X'".
        public static string CriteriaName(string criteria)
        {
            // SCOM criteria also allow other properties, LIKE and AND/OR; this stub understands
            // only a single Name equality, and any other criteria throws.
            Match m = Regex.Match(criteria, @"^\s*Name\s*=\s*'(.*)'\s*$", RegexOptions.IgnoreCase);
            if (!m.Success)
                throw new ArgumentException("Unsupported criteria: " + criteria);
            return m.Groups[1].Value.Replace("''", "'");
        }
    }
}

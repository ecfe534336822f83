// Stand-in for the SCOM PowerShell module's Import-SCOMManagementPack cmdlet: reads a management
// pack file (Manifest/Identity/ID and the ClassType elements) and installs it in the state file.
using System.Linq;
using System.Management.Automation;
using System.Xml.Linq;

namespace Microsoft.EnterpriseManagement
{
    [Cmdlet("Import", "SCOMManagementPack")]
    public class ImportSCOMManagementPackCommand : PSCmdlet
    {
        [Parameter(Position = 0, Mandatory = true)]
        public string Fullname;

        // Importing a pack again replaces its classes; objects of classes it still has stay.
        protected override void ProcessRecord()
        {
            XElement mp = XDocument.Load(Fullname).Root;
            string pack = mp.Element("Manifest").Element("Identity").Element("ID").Value;
            State state = State.Load();
            state.Packs.Remove(pack);
            state.Classes.RemoveAll(c => c.Pack == pack);
            state.Packs.Add(pack);
            foreach (XElement type in mp.Descendants("ClassType"))
            {
                ClassData cls = new ClassData { Name = (string)type.Attribute("ID"), Pack = pack };
                foreach (XElement property in type.Elements("Property"))
                {
                    cls.Properties.Add((string)property.Attribute("ID"));
                    if ((bool?)property.Attribute("Key") == true)
                        cls.Key = (string)property.Attribute("ID");
                }
                state.Classes.Add(cls);
            }
            state.Objects.RemoveAll(o => !state.Classes.Any(c => c.Name == o.Class));
            state.Save();
        }
    }
}

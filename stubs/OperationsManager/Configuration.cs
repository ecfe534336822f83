// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.Configuration): management packs,
// their classes and properties, and the "Name = 'X'" criteria that select them.
using Microsoft.EnterpriseManagement;

namespace Microsoft.EnterpriseManagement.Configuration
{
    public class ManagementPack
    {
        internal ManagementPack(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class ManagementPackClass
    {
        internal ClassData Data;

        internal ManagementPackClass(ClassData data)
        {
            Data = data;
        }

        public string Name
        {
            get { return Data.Name; }
        }
    }

    public class ManagementPackProperty
    {
        internal ManagementPackProperty(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public override string ToString()
        {
            return Name;
        }
    }

    public class ManagementPackCriteria
    {
        internal string Name;

        public ManagementPackCriteria(string criteria)
        {
            // Only Name = 'X' is accepted here; SCOM criteria also allow LIKE, AND and OR.
            Name = State.CriteriaName(criteria);
        }
    }

    public class ManagementPackClassCriteria
    {
        internal string Name;

        public ManagementPackClassCriteria(string criteria)
        {
            Name = State.CriteriaName(criteria);
        }
    }
}

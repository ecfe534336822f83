// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement): the connection to a management
// group and its services for packs, classes and objects, working on the state file (State.cs).
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;
using Microsoft.EnterpriseManagement.Configuration;
using Microsoft.EnterpriseManagement.ConnectorFramework;

namespace Microsoft.EnterpriseManagement
{
    public class EnterpriseManagementGroup
    {
        /// <summary>
        /// The server name is ignored and no connection is made, while SCOM's
        /// EnterpriseManagementGroup connects to the named management server and throws when it
        /// cannot reach it.
        /// </summary>
        public EnterpriseManagementGroup(string serverName)
        {
            EntityObjects = new EntityObjectsManagement();
        }

        public EntityObjectsManagement EntityObjects { get; private set; }
    }

    public class ManagementGroup : EnterpriseManagementGroup
    {
        public ManagementGroup(string serverName) : base(serverName)
        {
            ConnectorFramework = new ConnectorFrameworkManagement();
            ManagementPacks = new ManagementPackManagement();
            EntityTypes = new EntityTypesManagement();
        }

        public IConnectorFrameworkManagement ConnectorFramework { get; private set; }
        public ManagementPackManagement ManagementPacks { get; private set; }
        public EntityTypesManagement EntityTypes { get; private set; }
    }

    public class EntityObjectsManagement
    {
        // A snapshot of the objects of exactly this class.
        public IObjectReader<T> GetObjectReader<T>(ManagementPackClass managementPackClass, ObjectQueryOptions queryOptions) where T : EnterpriseManagementObject
        {
            ObjectReader<T> reader = new ObjectReader<T>();
            foreach (ObjectData obj in State.Load().Objects.FindAll(o => o.Class == managementPackClass.Name))
                reader.Add((T)new EnterpriseManagementObject(managementPackClass.Data, obj));
            return reader;
        }
    }

    public class ManagementPackManagement
    {
        public IList<ManagementPack> GetManagementPacks(ManagementPackCriteria criteria)
        {
            List<ManagementPack> packs = new List<ManagementPack>();
            foreach (string name in State.Load().Packs)
            {
                if (State.Matches(name, criteria.Name))
                    packs.Add(new ManagementPack(name));
            }
            return packs;
        }

        public void UninstallManagementPack(ManagementPack managementPack)
        {
            State state = State.Load();
            state.RemovePack(managementPack.Name);
            state.Save();
        }
    }

    public class EntityTypesManagement
    {
        public IList<ManagementPackClass> GetClasses(ManagementPackClassCriteria criteria)
        {
            List<ManagementPackClass> classes = new List<ManagementPackClass>();
            foreach (ClassData cls in State.Load().Classes)
            {
                if (State.Matches(cls.Name, criteria.Name))
                    classes.Add(new ManagementPackClass(cls));
            }
            return classes;
        }
    }
}

// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.ConnectorFramework): connectors,
// kept in the state file, and the discovery data through which a connector writes objects.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Common;

namespace Microsoft.EnterpriseManagement.ConnectorFramework
{
    public interface IConnectorFrameworkManagement
    {
        MonitoringConnector GetConnector(Guid id);
        MonitoringConnector Setup(ConnectorInfo info, Guid id);
        void Cleanup(MonitoringConnector connector);
    }

    internal class ConnectorFrameworkManagement : IConnectorFrameworkManagement
    {
        public MonitoringConnector GetConnector(Guid id)
        {
            State.Load().FindConnector(id);
            return new MonitoringConnector(id);
        }

        public MonitoringConnector Setup(ConnectorInfo info, Guid id)
        {
            State state = State.Load();
            state.Connectors.RemoveAll(c => c.Id == id);
            state.Connectors.Add(new ConnectorData { Id = id, Name = info.Name, DisplayName = info.DisplayName, Description = info.Description });
            state.Save();
            return new MonitoringConnector(id);
        }

        public void Cleanup(MonitoringConnector connector)
        {
            State state = State.Load();
            state.Connectors.Remove(state.FindConnector(connector.Id));
            state.Save();
        }
    }

    public class ConnectorInfo
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
    }

    public class MonitoringConnector
    {
        internal Guid Id;

        internal MonitoringConnector(Guid id)
        {
            Id = id;
        }

        public bool Initialized
        {
            get { return State.Load().FindConnector(Id).Initialized; }
        }

        public void Initialize()
        {
            SetInitialized(true);
        }

        public void Uninitialize()
        {
            SetInitialized(false);
        }

        void SetInitialized(bool initialized)
        {
            State state = State.Load();
            state.FindConnector(Id).Initialized = initialized;
            state.Save();
        }
    }

    public class IncrementalDiscoveryData
    {
        List<EnterpriseManagementObject> objects = new List<EnterpriseManagementObject>();

        public void Add(EnterpriseManagementObject obj)
        {
            objects.Add(obj);
        }

        // Inserts each object, or updates the one of its class with the same key value (keeping
        // its Id); only the values set on the object are written.
        public void Commit(EnterpriseManagementGroup managementGroup)
        {
            // The management group argument is ignored in this stub, and every commit goes to the
            // one state file. The SCOM SDK writes the discovery data to the given management
            // group.
            State state = State.Load();
            foreach (EnterpriseManagementObject obj in objects)
            {
                ClassData cls = state.FindClass(obj.Class.Name);
                if (cls == null)
                    throw new ObjectNotFoundException("No class " + obj.Class.Name);
                string key = obj.Name;
                if (key == null)
                    throw new InvalidOperationException("Key property " + cls.Key + " of " + cls.Name + " is not set");
                ObjectData stored = state.FindObject(cls.Name, cls.Key, key);
                if (stored == null)
                {
                    stored = new ObjectData { Class = cls.Name, Id = Guid.NewGuid() };
                    state.Objects.Add(stored);
                }
                foreach (KeyValuePair<string, string> value in obj.Data.Values)
                    stored.Values[value.Key] = value.Value;
                obj.Data.Id = stored.Id;
            }
            state.Save();
        }
    }
}

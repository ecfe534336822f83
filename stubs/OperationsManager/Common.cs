// Stand-in for the SCOM SDK (Microsoft.EnterpriseManagement.Common): the objects (instances of
// a class) with their property values, the reader that lists them, and the not-found error.
using System;
using System.Collections.Generic;
using Microsoft.EnterpriseManagement.Configuration;

namespace Microsoft.EnterpriseManagement.Common
{
    public class EnterpriseManagementObject
    {
        internal ClassData Class;
        internal ObjectData Data;

        internal EnterpriseManagementObject(ClassData cls, ObjectData data)
        {
            Class = cls;
            Data = data;
        }

        public Guid Id
        {
            get { return Data.Id; }
        }

        // The value of the class's key property.
        public string Name
        {
            get { return (string)new EnterpriseManagementSimpleObject(Data.Values, Class.Key).Value; }
        }

        public EnterpriseManagementSimpleObject this[ManagementPackClass managementPackClass, string propertyName]
        {
            get
            {
                if (!managementPackClass.Data.Properties.Contains(propertyName))
                    throw new ArgumentException("Class " + managementPackClass.Name + " has no property " + propertyName);
                return new EnterpriseManagementSimpleObject(Data.Values, propertyName);
            }
        }

        public IList<ManagementPackProperty> GetProperties()
        {
            return Class.Properties.ConvertAll(p => new ManagementPackProperty(p));
        }

        public IList<EnterpriseManagementSimpleObject> Values
        {
            get { return Class.Properties.ConvertAll(p => new EnterpriseManagementSimpleObject(Data.Values, p)); }
        }
    }

    public class CreatableEnterpriseManagementObject : EnterpriseManagementObject
    {
        /// <summary>
        /// The management group argument is ignored in this stub, and the new object holds only its
        /// class name and an empty value set until a commit. The SCOM SDK instead creates the
        /// object for the given management group.
        /// </summary>
        public CreatableEnterpriseManagementObject(EnterpriseManagementGroup managementGroup, ManagementPackClass managementPackClass)
            : base(managementPackClass.Data, new ObjectData { Class = managementPackClass.Name })
        {
        }
    }

    // One property value of an object; all values are strings, an unset one is null.
    public class EnterpriseManagementSimpleObject
    {
        Dictionary<string, string> values;
        string property;

        internal EnterpriseManagementSimpleObject(Dictionary<string, string> values, string property)
        {
            this.values = values;
            this.property = property;
        }

        public object Value
        {
            get
            {
                string value;
                values.TryGetValue(property, out value);
                return value;
            }
            set { values[property] = value == null ? null : value.ToString(); }
        }

        public override string ToString()
        {
            return (string)Value ?? "";
        }
    }

    public interface IObjectReader<T> : IEnumerable<T>
    {
        int MaxCount { get; }
    }

    internal class ObjectReader<T> : List<T>, IObjectReader<T>
    {
        public int MaxCount
        {
            get { return Count; }
        }
    }

    public class ObjectQueryOptions
    {
        public static readonly ObjectQueryOptions Default = new ObjectQueryOptions();
    }

    public class ObjectNotFoundException : Exception
    {
        public ObjectNotFoundException(string message) : base(message)
        {
        }
    }
}

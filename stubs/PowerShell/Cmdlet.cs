// Stand-in for PowerShell's System.Management.Automation (no PowerShell that loads net48
// WinForms code runs here): the cmdlet base classes and attributes that the project calls.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management.Automation
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }
        public string NounName { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class ParameterAttribute : Attribute
    {
        public ParameterAttribute()
        {
            Position = int.MinValue;
        }

        public int Position { get; set; }
        public bool Mandatory { get; set; }
    }

    public static class VerbsCommon
    {
        /// <summary>
        /// Only Get is defined in this stub; PowerShell's VerbsCommon holds many more verb names.
        /// </summary>
        public const string Get = "Get";
    }

    public abstract class Cmdlet
    {
        internal List<object> Output = new List<object>();

        protected internal virtual void ProcessRecord()
        {
        }

        // As in PowerShell, a string or a dictionary is one object, another collection its items.
        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            IEnumerable items = sendToPipeline as IEnumerable;
            if (enumerateCollection && items != null && !(sendToPipeline is string) && !(sendToPipeline is IDictionary))
            {
                foreach (object item in items)
                    Output.Add(item);
            }
            else
            {
                Output.Add(sendToPipeline);
            }
        }
    }

    public abstract class PSCmdlet : Cmdlet
    {
    }

    public class PSObject
    {
        /// <summary>
        /// PowerShell's PSObject constructor throws on a null object, while this one keeps null,
        /// which prints as empty text.
        /// </summary>
        public PSObject(object obj)
        {
            BaseObject = obj;
        }

        public object BaseObject { get; private set; }

        public override string ToString()
        {
            return BaseObject == null ? "" : BaseObject.ToString();
        }
    }
}

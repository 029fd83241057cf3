/*
 * Sends each type lookup during deserialization to the executing assembly and ignores the stored
 * assembly name, so stored type names resolve against the current assembly's types.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace BelvaNia
{
    sealed class Version1ToVersion2DeserializationBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly().ToString();
            assemblyName = currentAssembly;

            return Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
        }
    }
}

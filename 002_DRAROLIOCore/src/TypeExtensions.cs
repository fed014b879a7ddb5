using System;

namespace DRAROLIO.Core
{
    public static class TypeExtensions
    {
        /// <summary>
        /// "Namespace.Type, Assembly": a name that Type.GetType resolves whatever the version.
        /// </summary>
        public static string GetAssemblyQualifiedNameWithoutVersion(this Type type)
        {
            return type.FullName + ", " + type.Assembly.GetName().Name;
        }
    }
}

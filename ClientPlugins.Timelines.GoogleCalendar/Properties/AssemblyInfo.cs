using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("SimpleTestWpfApp")]

namespace AssemblyMetadata
{
    internal class AssemblyInfoAttribute : System.Attribute
    {
        public AssemblyInfoAttribute(string str) { }
    }
}

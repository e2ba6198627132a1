/*
 * Names a type and its assembly, with a version string.
 */
namespace PineCone.Model
{
    public class Assembly
    {
        public string AssemblyName { get; set; }
        public string TypeName { get; set; }
        public string Version { get; set; }
    }
 
}

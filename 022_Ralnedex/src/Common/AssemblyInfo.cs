using System.Reflection;

[assembly: System.CLSCompliant(true)]
[assembly: AssemblyTitle("MelleTix//Ralnedex.Image")]

namespace Ralnedex.Common
{
    public class AssemblyInfo
    {
    }
}

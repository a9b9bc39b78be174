// Stand-in for the DllExport package's attribute. On Windows that package exports each method so marked
// from the DLL by name, for the host program to call; here the mark exports nothing, and callers reach
// PBEx as .NET code.
namespace System.Runtime.InteropServices
{
	[AttributeUsage(AttributeTargets.Method)]
	internal class DllExportAttribute : Attribute
	{
	}
}

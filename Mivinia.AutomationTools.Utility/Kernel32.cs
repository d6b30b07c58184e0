using System.Runtime.InteropServices;

namespace Mivinia.AutomationTools.Utility
{
	/// <summary>
	/// The kernel32.dll functions that set where native libraries are searched for.
	/// </summary>
	internal static class Kernel32
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetDllDirectory(string lpPathName);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool SetDefaultDllDirectories(uint directoryFlags);

		/// <summary>
		/// Returns a cookie that is non-zero on success, read here as a BOOL.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		public static extern bool AddDllDirectory(string newDirectory);
	}
}

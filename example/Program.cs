// Does the host program's part: fills the WMI stand-in, then calls PBEx with native buffers.
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// Each process instance goes into the static repository under root\cimv2 with Handle stored as the
/// string "100" or "101", so the path Handle="101" used below finds notepad.exe.
/// </summary>
class Program
{
	static void Main()
	{
		string[] names = { "explorer.exe", "notepad.exe" };
		for (int i = 0; i < names.Length; i++)
		{
			ManagementObject process = WmiRepository.Add("root\\cimv2", "Win32_Process");
			process["Handle"] = (100 + i).ToString();
			process["Name"] = names[i];
			process["Priority"] = 8u;
			process["ThreadIds"] = new uint[] { 10u + (uint)i, 20u + (uint)i };
		}
		// The body parses Priority from a string because PBEx passes each parameter value as text,
		// and it writes the result onto the bound instance.
		WmiRepository.AddMethod("Win32_Process", "SetPriority", (ManagementObject process, ManagementBaseObject inParams) =>
		{
			process["Priority"] = UInt32.Parse((string)inParams["Priority"]);
			return 0;
		});

		Query("SELECT * FROM Win32_Process");
		// This is a one-entry native array of pointers, and its entry points to the UTF-16 text
		// "Priority=13", which matches the count of 1 passed below.
		IntPtr parameters = Marshal.AllocHGlobal(IntPtr.Size);
		Marshal.WriteIntPtr(parameters, Marshal.StringToHGlobalUni("Priority=13"));
		Console.WriteLine("ExecuteWMIMethod: " + PBEx.ExecuteWMIMethod("root\\cimv2", "Win32_Process.Handle=\"101\"", "SetPriority", parameters, 1));
		// After SetPriority runs, notepad.exe reads Priority 13 instead of its initial 8.
		Query("SELECT Name, Priority FROM Win32_Process WHERE Handle = '101'");

		// This thread raises the event about 200 ms into the 5000 ms wait, so the wait returns
		// early; nothing raises the stop trace, so the second wait times out.
		new Thread(() => { Thread.Sleep(200); WmiRepository.Raise("Win32_ProcessStartTrace"); }).Start();
		Console.WriteLine("WaitWMIEvent, raised while waiting: " + PBEx.WaitWMIEvent("SELECT * FROM Win32_ProcessStartTrace", 5000));
		Console.WriteLine("WaitWMIEvent, none in 300 ms: " + PBEx.WaitWMIEvent("SELECT * FROM Win32_ProcessStopTrace", 300));
	}

	static void Query(string query)
	{
		IntPtr output = Marshal.AllocHGlobal(65536);
		int result = PBEx.ExecuteWMIQuery("root\\cimv2", query, output);
		Console.WriteLine("ExecuteWMIQuery(" + query + "): " + result);
		if (result == 0)
		{
			Console.WriteLine(Marshal.PtrToStringUni(output));
		}
	}
}

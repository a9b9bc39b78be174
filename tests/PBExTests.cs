// Calls PBEx as its host does. The tests share WmiRepository, so each has a namespace and classes of its own.
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

public class PBExTests
{
	static string Query(string scope, string query)
	{
		IntPtr output = Marshal.AllocHGlobal(65536);
		// A result of 0 means PBEx left its XML in the buffer, which is read as NUL-terminated
		// UTF-16; any other result gives null.
		string xml = PBEx.ExecuteWMIQuery(scope, query, output) == 0 ? Marshal.PtrToStringUni(output) : null;
		Marshal.FreeHGlobal(output);
		return xml;
	}

	static int Method(string scope, string path, string method, params string[] parameters)
	{
		// The helper builds a native array of pointers to UTF-16 "Name=Value" strings, where a
		// null entry becomes a zero pointer, and it passes the array length as the count.
		IntPtr array = Marshal.AllocHGlobal(IntPtr.Size * parameters.Length);
		for (int i = 0; i < parameters.Length; i++)
		{
			Marshal.WriteIntPtr(array, i * IntPtr.Size, parameters[i] == null ? IntPtr.Zero : Marshal.StringToHGlobalUni(parameters[i]));
		}
		return PBEx.ExecuteWMIMethod(scope, path, method, array, parameters.Length);
	}

	[Fact]
	public void QueryWritesEachInstanceAsXml()
	{
		// The first Disk has only Name and the second has Name and Size, so the expected XML shows
		// that each instance writes only its own properties, in the order they were set.
		WmiRepository.Add("root\\query", "Disk")["Name"] = "C:";
		ManagementObject disk = WmiRepository.Add("root\\query", "Disk");
		disk["Name"] = "D:";
		disk["Size"] = 512u;

		Assert.Equal("<Results><Result><Name>C:</Name></Result><Result><Name>D:</Name><Size>512</Size></Result></Results>", Query("root\\query", "SELECT * FROM Disk"));
	}

	[Fact]
	public void MethodReturnsItsReturnValueAndChangesItsInstance()
	{
		WmiRepository.Add("root\\method", "Service")["Name"] = "spooler";
		WmiRepository.AddMethod("Service", "Change", (ManagementObject service, ManagementBaseObject inParams) =>
		{
			service["StartMode"] = inParams["StartMode"];
			return 21;
		});

		// The path quotes the key in double quotes, and Same strips them before comparing, so
		// "spooler" matches; the 21 returned by the body comes back as ReturnValue.
		Assert.Equal(21, Method("root\\method", "Service.Name=\"spooler\"", "Change", "StartMode=Manual"));
		// StartMode exists only because the method body wrote it onto the bound instance, so this
		// query proves the change reached the repository.
		Assert.Equal("<Results><Result><StartMode>Manual</StartMode></Result></Results>", Query("root\\method", "SELECT StartMode FROM Service"));
	}

	[Fact]
	public void WaitReturnsWhenTheEventIsRaisedWhileWaiting()
	{
		new Thread(() => { Thread.Sleep(200); WmiRepository.Raise("DiskArrival"); }).Start();

		// The stub's event watcher reads only the class after FROM, so WITHIN 1 has no effect
		// here.
		Assert.Equal(0, PBEx.WaitWMIEvent("SELECT * FROM DiskArrival WITHIN 1", 10000));
	}

	[Fact]
	public void QueryRepeatsArrayElementsAndWritesNullAsEmpty()
	{
		ManagementObject item = WmiRepository.Add("root\\arrays", "Item");
		item["Bytes"] = new byte[] { 1, 255 };
		item["Longs"] = new long[] { -5 };
		item["Flags"] = new bool[] { true, false };
		item["Names"] = new string[] { "a", "<b&c>" };
		item["Chars"] = new char[] { '>' };
		item["Objects"] = new object[] { null, 3 };
		item["Missing"] = null;
		item["Command"] = "a.exe > b";
		item["Dates"] = new string[] { "20261219120000.000000+060" };
		item["Refs"] = new string[] { "Disk.Name=\"C:\"" };
		// Properties keep insertion order, so index 8 is Dates and index 9 is Refs; declaring them
		// DateTime and Reference checks that such values are written as plain text.
		item.Properties[8].Declared = CimType.DateTime;
		item.Properties[9].Declared = CimType.Reference;

		// Each array becomes an element wrapping one same-named child per item, null becomes an
		// empty element, booleans appear as True and False, and the characters <, >, & and " are
		// escaped.
		Assert.Equal("<Results><Result><Bytes><Bytes>1</Bytes><Bytes>255</Bytes></Bytes><Longs><Longs>-5</Longs></Longs>"
			+ "<Flags><Flags>True</Flags><Flags>False</Flags></Flags><Names><Names>a</Names><Names>&lt;b&amp;c&gt;</Names></Names>"
			+ "<Chars><Chars>&gt;</Chars></Chars><Objects><Objects></Objects><Objects>3</Objects></Objects><Missing></Missing><Command>a.exe &gt; b</Command>"
			+ "<Dates><Dates>20261219120000.000000+060</Dates></Dates><Refs><Refs>Disk.Name=&quot;C:&quot;</Refs></Refs></Result></Results>",
			Query("root\\arrays", "SELECT * FROM Item"));
	}

	[Fact]
	public void MethodSkipsNamelessParametersAndStopsAtANullPointer()
	{
		ManagementBaseObject received = null;
		WmiRepository.Add("root\\parameters", "Share")["Name"] = "data";
		WmiRepository.AddMethod("Share", "SetShareInfo", (ManagementObject share, ManagementBaseObject inParams) =>
		{
			received = inParams;
			return 0;
		});

		// The empty name in "=nameless" gets skipped, and the null pointer ends the list, so
		// MaximumAllowed=5 never arrives even though the count is 4.
		Assert.Equal(0, Method("root\\parameters", "Share.Name='data'", "SetShareInfo", "=nameless", "Description=shared", null, "MaximumAllowed=5"));
		Assert.Equal("Description", Assert.Single(received.Properties).Name);
		Assert.Equal("shared", received["Description"]);
	}

	[Fact]
	public void FailuresReturnMinusOne()
	{
		WmiRepository.Add("root\\failures", "Printer")["Name"] = "laser";

		// The query has no FROM, so it fails to parse; then PBEx gives -1 for the path with no
		// inkjet instance and for a wait on an event never raised.
		Assert.Null(Query("root\\failures", "SELECT Name Printer"));
		Assert.Equal(-1, Method("root\\failures", "Printer.Name='inkjet'", "Pause"));
		Assert.Equal(-1, PBEx.WaitWMIEvent("SELECT * FROM PrinterJam", 100));
	}
}

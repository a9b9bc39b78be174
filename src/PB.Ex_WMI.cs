/*
 * Exposes three WMI operations to unmanaged callers as exported static functions that take UTF-16
 * strings and return an Int32 status. ExecuteWMIQuery runs a query and writes every returned
 * object's properties as XML-like UTF-16 text into a caller-supplied buffer. ExecuteWMIMethod
 * invokes one method on one object with name=value string arguments and returns the method's
 * ReturnValue. WaitWMIEvent blocks until an event matching a query arrives or a timeout passes.
 * The functions share no state, and each turns any exception into -1.
 */
using System;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;

class PBEx
{
	/// <summary>
	/// Returns 0 after writing the text to Output, or -1 if the query, the casts or the copy throw.
	/// </summary>
	[DllExport]
	[return: MarshalAs(UnmanagedType.I4)]
	public static Int32 ExecuteWMIQuery(
		[In, MarshalAs(UnmanagedType.LPWStr)] String Namespace,
		[In, MarshalAs(UnmanagedType.LPWStr)] String Query,
		[In] IntPtr Output
	)
	{
		string result;
		byte[] resultBytes;

		try
		{
			// The text is built by repeated concatenation, so every result object and property is
			// added in the order WMI enumerates them.
			result = "";
			ManagementObjectSearcher searcher = new ManagementObjectSearcher(Namespace, Query);
			result += "<Results>";
			foreach (ManagementObject mgmtObj in searcher.Get())
			{
				result += "<Result>";
				foreach (PropertyData prop in mgmtObj.Properties)
				{
					// An array property becomes a wrapper element with one child per item, both
					// named after the property. For example, a UInt16 array named Codes holding
					// {3, 7} gives <Codes><Codes>3</Codes><Codes>7</Codes></Codes>.
					if (prop.Value is Array)
					{
						result += "<" + prop.Name + ">";
						// Each case casts to the CLR array type that matches the CIM type. A type
						// with no case falls through the switch and leaves only the empty wrapper
						// element.
						switch (prop.Type)
						{
							case CimType.UInt8:
								byte[] uint8Array = (byte[])prop.Value;
								for (int i = 0; i < uint8Array.Length; i++)
								{
									byte uint8Elem = uint8Array[i];
									result += "<" + prop.Name + ">" + uint8Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.SInt8:
								sbyte[] int8Array = (sbyte[])prop.Value;
								for (int i = 0; i < int8Array.Length; i++)
								{
									sbyte int8Elem = int8Array[i];
									result += "<" + prop.Name + ">" + int8Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.UInt16:
								ushort[] uint16Array = (ushort[])prop.Value;
								for (int i = 0; i < uint16Array.Length; i++)
								{
									ushort uint16Elem = uint16Array[i];
									result += "<" + prop.Name + ">" + uint16Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.SInt16:
								short[] int16Array = (short[])prop.Value;
								for (int i = 0; i < int16Array.Length; i++)
								{
									short int16Elem = int16Array[i];
									result += "<" + prop.Name + ">" + int16Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.UInt32:
								uint[] uint32Array = (uint[])prop.Value;
								for (int i = 0; i < uint32Array.Length; i++)
								{
									uint uint32Elem = uint32Array[i];
									result += "<" + prop.Name + ">" + uint32Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.SInt32:
								int[] int32Array = (int[])prop.Value;
								for (int i = 0; i < int32Array.Length; i++)
								{
									int int32Elem = int32Array[i];
									result += "<" + prop.Name + ">" + int32Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.UInt64:
								ulong[] uint64Array = (ulong[])prop.Value;
								for (int i = 0; i < uint64Array.Length; i++)
								{
									ulong uint64Elem = uint64Array[i];
									result += "<" + prop.Name + ">" + uint64Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.SInt64:
								long[] int64Array = (long[])prop.Value;
								for (int i = 0; i < int64Array.Length; i++)
								{
									long int64Elem = int64Array[i];
									result += "<" + prop.Name + ">" + int64Elem.ToString() + "</" + prop.Name + ">";
								}
								break;
							// Floating-point items are formatted with ToString(), which uses the
							// current culture.
							case CimType.Real32:
								float[] realArray = (float[])prop.Value;
								for (int i = 0; i < realArray.Length; i++)
								{
									float realElem = realArray[i];
									result += "<" + prop.Name + ">" + realElem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.Real64:
								double[] realDoubleArray = (double[])prop.Value;
								for (int i = 0; i < realDoubleArray.Length; i++)
								{
									double realDoubleElem = realDoubleArray[i];
									result += "<" + prop.Name + ">" + realDoubleElem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.Boolean:
								bool[] boolArray = (bool[])prop.Value;
								for (int i = 0; i < boolArray.Length; i++)
								{
									bool boolElem = boolArray[i];
									result += "<" + prop.Name + ">" + boolElem.ToString() + "</" + prop.Name + ">";
								}
								break;
							// String, reference, char and object items go through
							// SecurityElement.Escape, so characters such as < and & become
							// entities. Numeric and boolean text is written unescaped.
							case CimType.String:
								string[] stringArray = (string[])prop.Value;
								for (int i = 0; i < stringArray.Length; i++)
								{
									string stringElem = stringArray[i];
									result += "<" + prop.Name + ">" + SecurityElement.Escape(stringElem) + "</" + prop.Name + ">";
								}
								break;
							// CIM datetimes arrive as strings in WMI's own datetime text form and
							// are written as they are.
							case CimType.DateTime:
								string[] datetimeArray = (string[])prop.Value;
								for (int i = 0; i < datetimeArray.Length; i++)
								{
									string datetimeElem = datetimeArray[i];
									result += "<" + prop.Name + ">" + datetimeElem.ToString() + "</" + prop.Name + ">";
								}
								break;
							case CimType.Reference:
								string[] refArray = (string[])prop.Value;
								for (int i = 0; i < refArray.Length; i++)
								{
									string refElem = refArray[i];
									result += "<" + prop.Name + ">" + SecurityElement.Escape(refElem.ToString()) + "</" + prop.Name + ">";
								}
								break;
							case CimType.Char16:
								char[] chararray = (char[])prop.Value;
								for (int i = 0; i < chararray.Length; i++)
								{
									char chr = chararray[i];
									result += "<" + prop.Name + ">" + SecurityElement.Escape(chr.ToString()) + "</" + prop.Name + ">";
								}
								break;
							case CimType.Object:
								object[] objarray = (object[])prop.Value;
								for (int i = 0; i < objarray.Length; i++)
								{
									object obj = objarray[i];
									result += "<" + prop.Name + ">" + SecurityElement.Escape(obj?.ToString()) + "</" + prop.Name + ">";
								}
								break;
						}
						result += "</" + prop.Name + ">";
					}
					else
					{
						// A scalar property becomes one element. The null-conditional ToString
						// passes null for a property without a value instead of throwing.
						result += "<" + prop.Name + ">" + SecurityElement.Escape(prop.Value?.ToString()) + "</" + prop.Name + ">";
					}
				}
				result += "</Result>";
			}
			result += "</Results>";
			// The appended "\0" terminates the UTF-16 string, so the caller can read it as a
			// null-terminated wide string. The byte count is twice the character count plus two.
			resultBytes = System.Text.Encoding.Unicode.GetBytes(result + "\0");
			// Copies the whole text to the address in Output, which the caller allocates.
			Marshal.Copy(resultBytes, 0, Output, resultBytes.Length);
			return 0;
		}
		catch (System.Exception)
		{
			return -1;
		}
	}

	[DllExport]
	[return: MarshalAs(UnmanagedType.I4)]
	public static Int32 ExecuteWMIMethod(
		[In, MarshalAs(UnmanagedType.LPWStr)] String Namespace,
		[In, MarshalAs(UnmanagedType.LPWStr)] String ObjectPath,
		[In, MarshalAs(UnmanagedType.LPWStr)] String Method,
		[In] IntPtr ParameterArray,
		[In, MarshalAs(UnmanagedType.I4)] Int32 ParameterArraySize
	)
	{
		try
		{
			// Binds to the object at ObjectPath inside Namespace. GetMethodParameters then gives
			// the input parameter object that the loop fills.
			ManagementObject mgmtObj = new ManagementObject(Namespace, ObjectPath, null);
			ManagementBaseObject inParams = mgmtObj.GetMethodParameters(Method);
			int nameEnd = -1;
			string param = "";
			string paramName = "";
			string paramValue = "";
			// ParameterArray points to an array of pointers to UTF-16 strings. Reading stops at
			// ParameterArraySize entries or at the first null pointer, whichever comes first.
			for (int i = 0; i < ParameterArraySize; i++)
			{
				IntPtr pStr = (IntPtr)Marshal.PtrToStructure(ParameterArray, typeof(IntPtr));
				if (pStr == IntPtr.Zero)
				{
					break;
				}
				param = Marshal.PtrToStringUni(pStr);
				// The string is split at the first '=', so the value may itself contain '='. For
				// example, "Path=a=b" sets Path to "a=b". Entries with no '=', or with '=' at
				// position 0, are skipped.
				nameEnd = param.IndexOf("=");
				if (nameEnd > 0)
				{
					paramName = param.Substring(0, nameEnd);
					paramValue = param.Substring(nameEnd + 1);
					// Values are always assigned as strings.
					inParams[paramName] = paramValue;
				}
				// Steps to the next pointer slot, which is 8 bytes on a 64-bit process.
				ParameterArray = new IntPtr((ParameterArray.ToInt64() + IntPtr.Size));
			}
			ManagementBaseObject outParams = mgmtObj.InvokeMethod(Method, inParams, null);
			// The method's ReturnValue is parsed as an Int32. A missing ReturnValue or a
			// non-numeric one throws and is reported as -1.
			return Int32.Parse(outParams["ReturnValue"].ToString());
		}
		catch (System.Exception)
		{
			return -1;
		}
	}

	[DllExport]
	[return: MarshalAs(UnmanagedType.I4)]
	public static Int32 WaitWMIEvent(
		[In, MarshalAs(UnmanagedType.LPWStr)] String Query,
		[In, MarshalAs(UnmanagedType.I4)] Int32 Timeout
	)
	{
		try
		{
			ManagementEventWatcher watcher = new ManagementEventWatcher(new WqlEventQuery(Query));
			if (Timeout > 0)
			{
				// Timeout is in milliseconds. Zero or a negative number leaves the watcher's
				// default timeout.
				watcher.Options.Timeout = new System.TimeSpan(0, 0, 0, 0, Timeout);
			}
			try
			{
				// Only the arrival of an event is reported. The event object itself is discarded.
				watcher.WaitForNextEvent();
			}
			catch (System.Exception)
			{
				// A timeout or other wait failure throws, and the watcher is stopped before -1 is
				// returned, just as it is stopped before 0 on success.
				watcher.Stop();
				return -1;
			}
			watcher.Stop();
			return 0;
		}
		catch (System.Exception)
		{
			return -1;
		}
	}
}

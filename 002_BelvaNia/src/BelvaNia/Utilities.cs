using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Reflection;
using Microsoft.Win32;
using System.IO;
using System.Management;
using System.Collections.Generic;

namespace BelvaNia
{
    /// <summary>
    /// Common stuff such as converting from byte arrays and such
    /// </summary>
    internal static class Utilities
    {
        private static CashUnitPosition[] cassPositions = new CashUnitPosition[] { CashUnitPosition.Cassette1, CashUnitPosition.Cassette2,
            CashUnitPosition.Cassette3, CashUnitPosition.Cassette4, CashUnitPosition.Cassette5, CashUnitPosition.Cassette6, CashUnitPosition.Cassette7,
            CashUnitPosition.Cassette8, CashUnitPosition.CassetteA};

        private static CashUnitPosition[] cboxPositions = new CashUnitPosition[] { CashUnitPosition.CashBox, CashUnitPosition.CashBox1, CashUnitPosition.CashBox2,
            CashUnitPosition.CashBox3, CashUnitPosition.Collection };

        public static string GetCOMPath(string comName)
        {
            string executableLocation = string.Empty;
            try
            {
                executableLocation = (string)Registry.ClassesRoot.OpenSubKey(@"TypeLib\" + ("{" + comName + "}") + @"\6.f\0\win32").GetValue("");
                if (!string.IsNullOrWhiteSpace(executableLocation))
                    executableLocation = Path.GetDirectoryName(executableLocation);
            }
            catch { }

            return executableLocation;
        }

        /// <summary>
        /// Is as a Linux OS or not.
        /// </summary>
        public static bool IsLinux
        {
            get
            {
                int bit = (int)Environment.OSVersion.Platform;
                return (bit == 4) || (bit == 6) || (bit == 128);
            }
        }

        /// <summary>
        /// Converts a byte array into the structure format passed in
        /// </summary>
        /// <typeparam name="T">The type to build</typeparam>
        /// <param name="arrayData">The array of data</param>
        /// <param name="iOffset">The offset inside the array of data to start from</param>
        /// <returns></returns>
        public static T BytesToStructure<T>(byte[] arrayData, int iOffset = 0)
        {
            T info = default(T);
            GCHandle handle = default(GCHandle);
            try
            {
                //use the offset and size to grab a subset of the array data
                //then build the structure
                byte[] readData = arrayData;
                if (iOffset > 0 && (arrayData.Length > iOffset))
                {
                    readData = new byte[Marshal.SizeOf(typeof(T))];
                    Buffer.BlockCopy(arrayData, iOffset, readData, 0, readData.Length);
                }

                handle = GCHandle.Alloc(readData, GCHandleType.Pinned);

                info = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));

                handle.Free();
            }
            catch
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            return info;
        }

        /// <summary>
        /// Converts a byte array into an array of the given structures
        /// </summary>
        /// <typeparam name="T">The type of the array to build</typeparam>
        /// <param name="arrayData">The array of data</param>
        /// <param name="iOffset">The offset to start at</param>
        /// <param name="iCount">The maximum number of items we want</param>
        /// <returns></returns>
        public static T[] BytesToStructureArray<T>(byte[] arrayData, int iOffset, int iCount)
        {
            List<T> builtList = new List<T>();
            GCHandle handle = default(GCHandle);
            try
            {
                //strings are not built here, only structures of the data provided
                if (typeof(T) != typeof(string))
                {
                    //each element is split into the size of the structure, so the size is how we know where to start and where to end
                    int structSize = Marshal.SizeOf(typeof(T));
                    for (int iPos = iOffset; (iPos + structSize) <= arrayData.Length; iPos += structSize)
                    {
                        //quit once we have the max amount of acceptable items
                        if (builtList.Count >= iCount)
                            break;

                        byte[] partData = new byte[structSize];

                        //copy the data into a sub-array
                        Buffer.BlockCopy(arrayData, iPos, partData, 0, structSize);

                        //convert the sub-array into the structure data
                        handle = GCHandle.Alloc(partData, GCHandleType.Pinned);

                        T info = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));

                        handle.Free();

                        //add the structure to the built list, and then do it all again until the data is exhausted
                        builtList.Add(info);
                    }
                }
            }
            catch
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            return builtList.ToArray();
        }

        /// <summary>
        /// Converts a byte array into an array of strings
        /// </summary>
        /// <param name="arrayData">The array of data</param>
        /// <param name="iOffset">The offset to start at</param>
        /// <param name="iCount">The number of items we want; not used</param>
        /// <returns></returns>
        public static string[] BytesToStringArray(byte[] arrayData, int iOffset, int iCount)
        {
            string[] strList = null;
            GCHandle handle = default(GCHandle);
            try
            {

                int dataLen = arrayData.Length - iOffset;
                if (dataLen > 0)
                {
                    //build the data set from the subarray & convert to strings
                    byte[] sizedData = new byte[arrayData.Length - iOffset];
                    Buffer.BlockCopy(arrayData, iOffset, sizedData, 0, sizedData.Length);
                    handle = GCHandle.Alloc(sizedData, GCHandleType.Pinned);
                    strList = PtrExtraToArrayWithNulls(handle.AddrOfPinnedObject());

                    handle.Free();
                }
            }
            catch
            {
                if (handle.IsAllocated)
                    handle.Free();
            }
            return strList;
        }

        /// <summary>
        /// Converts a pointer value out as an array of the block size of the pointers.  Call this method when the ptr is in array format already.
        /// </summary>
        /// <typeparam name="T">The structure type to convert to</typeparam>
        /// <param name="iElements">The number of entries to extract</param>
        /// <param name="ipBuffer">The pointer</param>
        /// <returns>An array of structures</returns>
        public static T[] PtrToArray<T>(int iElements, IntPtr ipBuffer)
        {
            T[] structArray = (T[])Array.CreateInstance(typeof(T), iElements);
            try
            {
                if (ipBuffer != IntPtr.Zero)
                {
                    int blockSize = Marshal.SizeOf(typeof(IntPtr));
                    for (int i = 0; i < iElements; i++)
                    {
                        //the array will never have a null pointer, so just read them back
                        IntPtr ptr = Marshal.ReadIntPtr(new IntPtr(ipBuffer.ToInt64() + (blockSize * i)));
                        if (ptr != IntPtr.Zero)
                            structArray[i] = (T)Marshal.PtrToStructure(ptr, typeof(T));
                    }
                }
            }
            catch
            { }
            return structArray;
        }

        /// <summary>
        /// Converts a series of pointers to structures to a legit array, the array is terminated with a null.  Call this method when the
        /// pointer to structure pointers is in a legit array format, like the format from SetupDiEnumDeviceInfo.
        /// </summary>
        /// <typeparam name="T">The structure type to convert to</typeparam>
        /// <param name="ipBuffer">The pointer</param>
        /// <returns>An array of structures</returns>
        public static T[] PtrToArray<T>(IntPtr ipBuffer)
        {
            List<T> structArray = new List<T>();
            try
            {
                if (ipBuffer != IntPtr.Zero)
                {
                    //array is formatted like <pointer>-><pointer list> [loop until no pointer] -><structure struct>, so copy the structure pointer for each structure
                    int blockSize = Marshal.SizeOf(typeof(IntPtr));
                    int step = 0;
                    IntPtr firstAddr = new IntPtr(ipBuffer.ToInt64() + (blockSize * step));
                    IntPtr contentAddr = Marshal.ReadIntPtr(firstAddr);

                    //the char array is terminated with a null, so loop until the last pointer sent back is null
                    while (firstAddr != IntPtr.Zero && contentAddr != IntPtr.Zero)
                    {
                        //the array will never have a null in the middle, so just read them back
                        structArray.Add((T)Marshal.PtrToStructure(contentAddr, typeof(T)));

                        //increment to next step and pull out the next marshalled second order pointer
                        step++;

                        firstAddr = new IntPtr(ipBuffer.ToInt64() + (blockSize * step));
                        if (firstAddr != IntPtr.Zero)
                            contentAddr = Marshal.ReadIntPtr(firstAddr);
                    }
                }
            }
            catch
            { }
            return structArray.ToArray();
        }

        /// <summary>
        /// Shortcut converts when the next step of the pointer is the actual array data
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="iElements"></param>
        /// <param name="ipBuffer"></param>
        /// <returns></returns>
        public static T[] PtrToArrayStraight<T>(int iElements, IntPtr ipBuffer)
        {
            T[] structArray = (T[])Array.CreateInstance(typeof(T), iElements);
            try
            {
                if (ipBuffer != IntPtr.Zero)
                {
                    int blockSize = Marshal.SizeOf(typeof(T));
                    for (int i = 0; i < iElements; i++)
                    {
                        //the array will never have a null pointer, so just read them back
                        IntPtr ptr = new IntPtr(ipBuffer.ToInt64() + (blockSize * i));
                        if (ptr != IntPtr.Zero)
                            structArray[i] = (T)Marshal.PtrToStructure(ptr, typeof(T));
                    }
                }
            }
            catch
            { }
            return structArray;
        }

        /// <summary>
        /// Converts a pointer to a string into an array of strings
        /// </summary>
        /// <param name="ipExtra">The buffer</param>
        /// <returns>The array</returns>
        public static string[] PtrExtraToArray(IntPtr ipExtra)
        {
            string[] strList = null;
            try
            {
                if (ipExtra != IntPtr.Zero)
                {
                    strList = Marshal.PtrToStringAnsi(ipExtra).Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch
            { }
            return strList;
        }

        /// <summary>
        /// Converts a pointer to a string into an array of strings
        /// </summary>
        /// <param name="ipExtra">The buffer</param>
        /// <returns>The array</returns>
        public static string[] PtrExtraToArrayWithNulls(IntPtr ipExtra)
        {
            List<string> strList = new List<string>();
            int iOffset = 0;
            try
            {
                if (ipExtra != IntPtr.Zero)
                {
                    while (true)
                    {
                        string szNext = Marshal.PtrToStringAnsi(ipExtra + iOffset);
                        if (String.IsNullOrEmpty(szNext))
                            break;

                        strList.Add(szNext);
                        iOffset += (szNext.Length + 1);
                    }
                }
            }
            catch
            { }
            return strList.ToArray();
        }

        /// <summary>
        /// Interprets a list of name value pairs (name = value)
        /// </summary>
        /// <param name="props">A string array of properties with equals sign between the name and value.</param>
        /// <returns>The decoded properties as a list of KeyValuePairs.</returns>
        public static List<KeyValuePair<string, string>> DecodeProperties(string[] props)
        {
            List<KeyValuePair<string, string>> objProps = new List<KeyValuePair<string, string>>();
            if (props != null)
            {
                foreach (string s in props)
                {
                    //only add properties that have a value assigned
                    if (s.Contains("="))
                    {
                        int index = s.IndexOf('=');
                        string name = s.Substring(0, index).Trim();
                        string value = s.Substring(index + 1).TrimStart();
                        objProps.Add(new KeyValuePair<string, string>(name, value));
                    }
                }
            }
            return objProps;
        }

        /// <summary>
        /// Reads a property after its been decoded by DecodeProperties
        /// </summary>
        /// <param name="props">The string data</param>
        /// <param name="propName">The name of the property we want</param>
        /// <returns>The value of the property</returns>
        public static string ReadProperty(string[] props, string propName)
        {
            string propVal = string.Empty;
            List<KeyValuePair<string, string>> decoded = DecodeProperties(props);
            foreach (KeyValuePair<string, string> prop in decoded)
            {
                if (prop.Key.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                {
                    propVal = prop.Value;
                    break;
                }
            }
            return propVal;
        }

        /// <summary>
        /// Reads a property's value into its hex byte values
        /// </summary>
        /// <param name="props">The string data</param>
        /// <param name="propName">The name of the property we want</param>
        /// <returns>The value of the property in hex bytes</returns>
        public static byte[] ReadPropertyToBytes(string[] props, string propName)
        {
            List<byte> byteVal = new List<byte>();
            string propVal = string.Empty;
            List<KeyValuePair<string, string>> decoded = DecodeProperties(props);
            foreach (KeyValuePair<string, string> prop in decoded)
            {
                if (prop.Key.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                {
                    propVal = prop.Value.Replace(" ", string.Empty);
                    break;
                }
            }
            if (!string.IsNullOrEmpty(propVal))
                byteVal.AddRange(Enumerable.Range(0, propVal.Length / 2).Select(i => Convert.ToByte(propVal.Substring(i * 2, 2), 16)));

            return byteVal.ToArray();
        }

        /// <summary>
        /// Reads a property after its been decoded by DecodeProperties
        /// </summary>
        /// <param name="props">The string data</param>
        /// <param name="propName">The name of the property we want</param>
        /// <returns>The value of the property</returns>
        public static string ReadProperty(List<KeyValuePair<string, string>> props, string propName)
        {
            string propVal = string.Empty;
            foreach (KeyValuePair<string, string> prop in props)
            {
                if (prop.Key.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
                {
                    propVal = prop.Value;
                    break;
                }
            }
            return propVal;
        }

        /// <summary>
        /// Gets a property by iterating through structures and classes to find the right object and so on
        /// </summary>
        /// <typeparam name="T">The expected return type of the property</typeparam>
        /// <param name="source">The source object to iterate</param>
        /// <param name="fieldName">The name of the property to look for</param>
        /// <param name="parentName">If valid, estabilished the field name or parent of the property after the method has completed</param>
        /// <param name="type">If valid, the type of object we should be looking for</param>
        /// <returns>Null on failure, else the value of the property</returns>
        public static T GetPropertyValue<T>(object source, string fieldName, ref string parentName, Type type = null)
        {
            T propInfo = default(T);
            try
            {
                //source must not be null, and we must have the name of a field
                if (source != null && fieldName != null)
                {
                    //reflect the object to find the property information
                    PropertyInfo pInfo = source.GetType().GetProperty(fieldName);
                    Type matchingType = type == null ? typeof(T) : type;

                    if (pInfo == null)
                    {
                        //if we found no info, this is probably an embedded structure, enumerate through all the properties and try to find a
                        //structure that has it first.
                        //NOTE: THIS IS ONLY 1 LEVEL DEEP, WE WILL NOT EXAMINE EMBEDDED PROPERTIES BELOW THIS LEVEL.
                        var props = from pi in source.GetType().GetProperties()
                                    where pi.GetGetMethod() != null
                                    select new { Name = pi.Name, Value = (object)(pi.GetGetMethod().Invoke(source, null)) };

                        foreach (var prop in props)
                        {
                            if (prop.Value == null)
                                continue;
                            var found = (from searchType in prop.Value.GetType().GetProperties()
                                        where (searchType.PropertyType == matchingType) &&
                                                (searchType.Name == fieldName || prop.Name + "."  + searchType.Name == fieldName) &&
                                                searchType.GetGetMethod() != null
                                        select (T)(searchType.GetGetMethod().Invoke(prop.Value, null))).ToArray();
                            if (found.Count() > 0)
                            {
                                propInfo = found[0];
                                if (parentName != null)
                                    parentName = prop.Name;
                                break;
                            }
                        }
                    }
                    else
                    {
                        //if we found the information on the first go, grab the data
                        propInfo = (T)pInfo.GetGetMethod().Invoke(source, null);
                    }
                }
            }
            catch { }

            return propInfo;
        }

        /// <summary>
        /// Reads a structure value inside a source object, there is no recursion here.
        /// </summary>
        /// <param name="source">The source object</param>
        /// <param name="fieldName">The field name</param>
        /// <returns>The value requested, or null if not found</returns>
        public static T GetStructureMemberValue<T>(object source, string fieldName)
        {
            T structInfo = default(T);
            try
            {
                //source must not be null, and we must have the name of a field
                if (source != null && fieldName != null)
                {
                    FieldInfo pInfo = (from f in source.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                                       where f.Name.Equals(fieldName)
                                       select f).FirstOrDefault();
                    if (pInfo != null && !string.IsNullOrEmpty(pInfo.Name))
                    {
                        structInfo = (T)pInfo.GetValue(source);
                    }
                }
            }
            catch { }

            return structInfo;
        }

        /// <summary>
        /// Enumerates all of the properties and their string values inside the readonly structures
        /// </summary>
        /// <param name="source">The source object to retreive properties from</param>
        /// <returns>The properties</returns>
        public static List<KeyValuePair<string, string>> GetAllProperties(object source)
        {
            List<KeyValuePair<string, string>> readonlyProps = new List<KeyValuePair<string, string>>();

            try
            {
                if (source != null)
                {
                    if (source.GetType().IsClass == true)
                    {
                        //get the properties as properties
                        foreach (PropertyInfo pInfo in source.GetType().GetProperties())
                        {
                            if (pInfo.GetGetMethod() != null)
                                readonlyProps.Add(new KeyValuePair<string, string>(pInfo.Name, Convert.ToString(pInfo.GetGetMethod().Invoke(source, null))));
                        }
                    }
                    else
                    {
                        //read each field of the structure and convert its value to a string
                        foreach (FieldInfo fInfo in source.GetType().GetFields())
                        {
                            object fieldValue = fInfo.GetValue(source);
                            string finalValue = string.Empty;
                            if (fieldValue != null)
                            {
                                if (fieldValue.GetType().IsArray && fieldValue.GetType().UnderlyingSystemType == typeof(byte[]))
                                {
                                    finalValue = Encoding.ASCII.GetString((byte[])fieldValue);
                                }
                                else if (fieldValue.GetType().Name.Equals("IntPtr"))
                                {
                                    //if we have a property that is called "name" or something with name in it, we assume its a string for display purposes
                                    if (fInfo.Name.Contains("Name") == true)
                                    {
                                        finalValue = Marshal.PtrToStringAnsi((IntPtr)fieldValue);
                                    }
                                    else
                                    {
                                        finalValue = Convert.ToString(fieldValue);
                                    }
                                }
                                else
                                {
                                    finalValue = Convert.ToString(fieldValue);
                                }
                            }
                            readonlyProps.Add(new KeyValuePair<string, string>(fInfo.Name, finalValue));
                        }
                    }
                }
            }
            catch { }
            return readonlyProps;
        }

        /// <summary>
        /// Gets the low byte from an int: 0xHHLL -> 0xLL
        /// </summary>
        /// <param name="number">The number</param>
        /// <returns>The low byte</returns>
        public static byte GetLowByte(this int number)
        {
            return (byte)(number & 0xFF);
        }

        /// <summary>
        /// Gets the high byte from an int: 0xHHLL -> 0xHH
        /// </summary>
        /// <param name="number">The number</param>
        /// <returns>The high byte</returns>
        public static byte GetHighByte(this int number)
        {
            return (byte)((number >> 8));
        }

        public static UInt16 ReverseNumber(UInt16 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToUInt16(data, 0);
        }

        public static UInt32 ReverseNumber(UInt32 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToUInt32(data, 0);
        }

        public static UInt64 ReverseNumber(UInt64 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToUInt64(data, 0);
        }

        public static Int16 ReverseNumber(Int16 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToInt16(data, 0);
        }

        public static Int32 ReverseNumber(Int32 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToInt32(data, 0);
        }

        public static Int64 ReverseNumber(Int64 input)
        {
            byte[] data = BitConverter.GetBytes(input);
            Array.Reverse(data);
            return BitConverter.ToInt64(data, 0);
        }

        public static int DoubleToInt(double input)
        {
            int val = 0;
            int.TryParse(new string((input.ToString("0.00", new CultureInfo("en-US"))).Where(c => char.IsDigit(c)).ToArray()), NumberStyles.None, new CultureInfo("en-US"), out val);
            return val;
        }

        public static double StringToDouble(string input)
        {
            double val = 0;
            double.TryParse(input, NumberStyles.AllowDecimalPoint, new CultureInfo("en-US"), out val);
            return val;
        }

        internal static bool IsCassette(CashUnitPosition pos)
        {
            return cassPositions.Contains(pos);
        }

        internal static bool IsCashBox(CashUnitPosition pos)
        {
            return cboxPositions.Contains(pos);
        }

        internal static bool HasBills(object[] args)
        {
            bool bHasBills = false;
            try
            {
                if (args != null && args[0] != null)
                {
                    if (args[0].GetType().Equals(typeof(string)))
                    {
                        bHasBills = (int)(double)args[1] > 0;
                    }
                    else if (args[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                    {
                        bHasBills = ((NoteDenominationAmount[])args[0]).Where(s => s.CashType.Equals(ControllerDeviceType.Bill) || s.CashType == 0).Count() > 0;
                    }
                    else if (args[0].GetType().Equals(typeof(List<NoteDenominationAmount>)))
                    {
                        bHasBills = ((List<NoteDenominationAmount>)args[0]).Where(s => s.CashType.Equals(ControllerDeviceType.Bill) || s.CashType == 0).Count() > 0;
                    }
                    else if (args[0].GetType().Equals(typeof(CashUnit[])))
                    {
                        bHasBills = ((CashUnit[])args[0]).Where(s => s.CashUnitDeviceType.Equals(ControllerDeviceType.Bill) || s.CashUnitDeviceType == 0).Count() > 0;
                    }
                }
            }
            catch { }
            return bHasBills;
        }

        internal static bool HasCoins(object[] args, List<Currency> supported = null)
        {
            bool bHasCoins = false;
            try
            {
                if (args != null && args[0] != null)
                {
                    if (args[0].GetType().Equals(typeof(string)))
                    {
                        bHasCoins = ((double)args[1] - (int)(double)args[1]) != 0;
                        if (!bHasCoins && supported != null)
                        {
                            bHasCoins = supported.Where(s => s.CurrencyCode.Equals((string)args[0]) && s.Denomination >= 1).Count() > 0;
                        }
                    }
                    else if (args[0].GetType().Equals(typeof(NoteDenominationAmount[])))
                    {
                        bHasCoins = ((NoteDenominationAmount[])args[0]).Where(s => s.CashType.Equals(ControllerDeviceType.Coin)).Count() > 0;
                    }
                    else if (args[0].GetType().Equals(typeof(List<NoteDenominationAmount>)))
                    {
                        bHasCoins = ((List<NoteDenominationAmount>)args[0]).Where(s => s.CashType.Equals(ControllerDeviceType.Coin)).Count() > 0;
                    }
                    else if (args[0].GetType().Equals(typeof(CashUnit[])))
                    {
                        bHasCoins = ((CashUnit[])args[0]).Where(s => s.CashUnitDeviceType.Equals(ControllerDeviceType.Coin)).Count() > 0;
                    }
                }
            }
            catch { }
            return bHasCoins;
        }

        public static string GetEveryoneGroupName()
        {
            string LocalisedGroupName = "Everyone";
            try
            {
                ManagementObjectSearcher query = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_SystemAccount");
                foreach (ManagementObject envVar in query.Get())
                {
                    if ((string)envVar["SID"] == "S-1-1-0")
                    {
                        LocalisedGroupName = (string)envVar["Name"];
                        break;
                    }
                }
            }
            catch { }
            return LocalisedGroupName;
        }

        public static string[] FindComPort(string manuName)
        {
            List<string> ports = new List<string>();
            ManagementObjectSearcher query = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE ClassGuid='{4d36e978-e325-11ce-bfc1-08002be10318}'");

            foreach (ManagementObject envVar in query.Get())
            {
                var manufacturerValueProp = envVar.Properties["Manufacturer"];
                if (manufacturerValueProp != null &&
                    manufacturerValueProp.Name.Equals("Manufacturer") && manufacturerValueProp.Value != null &&
                    manufacturerValueProp.Value.ToString().ToUpper().Equals(manuName.ToUpper()))
                {
                    manufacturerValueProp = envVar.Properties["Caption"]; //with the manufacturer value also grab the caption
                    if (manufacturerValueProp != null)
                    {
                        string result = manufacturerValueProp.Value.ToString();
                        if (result.LastIndexOf("(COM") >= 0)
                            ports.Add(result.Substring(result.LastIndexOf("(COM")).Replace("(", string.Empty).
                            Replace(")", string.Empty)); //from the caption, we can copy the name of the com port from the string, and remove (COM)'s
                    }
                }
            }

            return ports.ToArray();
        }
    }
}

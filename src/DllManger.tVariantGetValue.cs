/*
 * Converts one or more 48-byte native variant records into managed values. tVariantGetValue walks
 * the records, reads a 16-bit type code at offset 44 of each, and reads the payload at offset 0
 * according to that code. It may release a string's native buffer through FreeMemory unless that
 * pointer is in ListPtr. Every pointer in ListPtr is then released with FreeCoTaskMem and the list
 * is emptied, so the caller gives up those buffers on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Security.Principal;

using NordeTo;
using System.Windows.Forms;
using System.IO.Ports;

namespace NordeTo
{
    public partial class DllManger : IDisposable
    {
        /// <summary>
        /// Returns a single value when TParams is null, otherwise an object array with one entry
        /// per record; a non-null TParams that is not an object[] gives a one-element array.
        /// </summary>
        public object tVariantGetValue(IntPtr tParVariant, List<IntPtr> ListPtr, bool FreeString = true, dynamic TParams = null)
        {
            var paramsCount = 1;

            // Only an object[] changes the count; three parameters means records at offsets 0, 48
            // and 96.
            if (TParams != null && TParams.GetType() == typeof(object[]))
            {
                paramsCount = ((object[])TParams).Count();
            }

            var ResultArray = new object[paramsCount];

            for (var j = 0; j < paramsCount; j++)
            {
                // Record j starts j*48 bytes past tParVariant, so j=2 gives +96.
                IntPtr CurPtr = new IntPtr(tParVariant.ToInt32() + (j * 48));

                var vt = System.Runtime.InteropServices.Marshal.ReadInt16(new IntPtr(CurPtr.ToInt64() + 44));

                dynamic Result = null;

                switch (vt)
                {

                    // Codes 0 and 1 both yield null.
                    case 0:
                        Result = null;
                        break;
                    case 1:
                        Result = null;
                        break;
                    // Codes 2, 3 and 21 all read a 32-bit integer from the payload.
                    case 2:
                        Result = Marshal.ReadInt32(CurPtr);
                        break;
                    case 3:
                        Result = Marshal.ReadInt32(CurPtr);
                        break;
                    case 21:
                        Result = Marshal.ReadInt32(CurPtr);
                        break;
                    case 17:
                        // Code 17 reads 64 bits instead.
                        Result = Marshal.ReadInt64(CurPtr);
                        break;
                    // Codes 4 and 5 both read an 8-byte double.
                    case 4:
                        double[] Dt = new double[1];
                        Marshal.Copy(CurPtr, Dt, 0, 1);
                        Result = Dt[0];
                        break;
                    case 5:
                        double[] Cr = new double[1];
                        Marshal.Copy(CurPtr, Cr, 0, 1);
                        Result = Cr[0];
                        break;
                    case 6:
                        double[] dbl_dt = new double[1];
                        Marshal.Copy(CurPtr, dbl_dt, 0, 1);
                        // The double is taken as an OLE Automation date, so 0.0 becomes midnight,
                        // 30 December 1899.
                        Result = DateTime.FromOADate(dbl_dt[0]);
                        break;
                    case 11:
                        var ResultBoolByte = Marshal.ReadByte(CurPtr);
                        // Only the exact byte 1 gives true; any other value, including 2, gives
                        // false.
                        if (ResultBoolByte == 0x01)
                        {
                            Result = true;
                        }
                        else
                        {
                            Result = false;
                        }
                        break;
                    case 8:
                        // The length sits at offset 4 and the data pointer at offset 0; a zero
                        // length gives an empty string without reading the pointer.
                        Int32 StrLen = Marshal.ReadInt32(CurPtr, 4);
                        if (StrLen != 0)
                        {
                            Result = Marshal.PtrToStringAnsi(new IntPtr(Marshal.ReadInt32(CurPtr)), StrLen);

                            if (Result == null)
                            {
                                Result = "";
                            }

                        }
                        else
                        {
                            Result = "";
                        }
                        break;
                    case 22:

                        // Same layout as code 8, but the length counts UTF-16 characters.
                        int StrLenW = Marshal.ReadInt32(CurPtr, 4);

                        if (StrLenW != 0)
                        {
                            Result = Marshal.PtrToStringUni(new IntPtr(Marshal.ReadInt32(CurPtr)), StrLenW);

                            if (Result == null)
                            {
                                Result = "";
                            }
                            int i = 0;
                            while (i < ((string)Result).Length)
                            {
                                if (((string)Result).Substring(i, 1).ToCharArray()[0] > 65000)
                                {
                                    Result = ((string)Result).Substring(0, i);
                                }
                                i++;
                            }
                        }
                        else
                        {
                            Result = "";
                        }
                        break;
                    default:
                        // An unknown code aborts the whole call, so the ListPtr buffers are not
                        // freed below.
                        throw new ArgumentException(string.Format("Ошибка маршалинга tVariant, vt = '{0}'.", vt));
                }


                // Only non-empty strings have their buffer freed; null, non-string and empty
                // results skip this.
                if (Result != null && Result.GetType() == typeof(string) && FreeString && Result != "") {
                    IntPtr StrPtr = new IntPtr(Marshal.ReadInt32(CurPtr));

                    // Pointers listed in ListPtr are skipped here because the loop below frees
                    // them, avoiding a second release.
                    if (!ListPtr.Exists(x => x.ToInt32() == StrPtr.ToInt32()))
                    {
                        FreeMemory(new IntPtr(Marshal.ReadInt32(CurPtr)));
                    }
                }


                ResultArray[j] = Result;

            }

            foreach(var ListPtrElement in ListPtr)
            {
                // Every listed buffer is freed whether or not any record pointed at it.
                Marshal.FreeCoTaskMem(ListPtrElement);
            }

            // Clearing stops the caller's list from holding freed pointers.
            ListPtr.Clear();

            if (TParams != null)
            {
                return ResultArray;
            }
            else
            {
                return ResultArray[0];
            }
        }
    }
}

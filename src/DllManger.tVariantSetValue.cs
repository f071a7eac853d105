/*
 * Converts a managed value into fixed 48-byte slots of unmanaged memory, with the payload starting
 * at offset 0 and a short type code at offset 44. A top-level call allocates and zero-fills the
 * block itself and returns it, while a call with Pos writes into the caller's block at Pos*48.
 * Object arrays recurse, one slot per element. Each string buffer it allocates is appended to
 * ListPtr so the caller can release it along with the returned block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Net;

using System.Drawing;
using System.Net.WebSockets;
using System.Net.Http;
using System.Security.Cryptography;
using PointF = System.Drawing.PointF;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Principal;
using static System.Net.WebRequestMethods;
using System.Linq.Expressions;
using System.Web;

namespace NordeTo
{
    public partial class DllManger : IDisposable
    {
        public nint tVariantSetValue(dynamic Value, List<IntPtr> ListPtr, IntPtr Mem = default, int Pos = -1)
        {
            // A null Value keeps typeof(byte) here, but the null check below runs first, so null
            // still gets type code 0 and an all-zero payload.
            Type oValue = typeof(byte);
            if (Value != null)
            {
                oValue = Value.GetType();
            }
            IntPtr k;
            if (Pos == -1 && oValue == typeof(object[]))
            {
                // Zero-filling leaves unused payload bytes clean, and an array of 3 gets 144
                // bytes, one slot per element.
                k = Marshal.AllocHGlobal(48 * ((object[])Value).Count());
                for (int j = 0; j < 48 * ((object[])Value).Count(); j++)
                    Marshal.WriteByte(k, j, 0);
            }
            else if (Pos == -1)
            {
                k = Marshal.AllocHGlobal(48);
                for (int j = 0; j < 48; j++)
                    Marshal.WriteByte(k, j, 0);
            }
            else
            {
                // Nothing is allocated here because the slot lies inside Mem, so Mem must hold at
                // least Pos+1 slots.
                k = new System.IntPtr(Mem.ToInt64() + Pos * 48);
            }

            short t = 0;
            if (Value == null)
            {
                t = 0;
            }
            else if (oValue == typeof(object[]))
            {
                int i = 0;
                foreach (dynamic v in (object[])Value)
                {
                    // Element i lands at k + i*48 and writes its own type code.
                    tVariantSetValue(v, ListPtr, k, i);
                    i++;
                }
                // This value only marks the array case so the tag write at the end is skipped,
                // since the element slots already carry their own tags.
                t = 8192;
            }
            else if (oValue == typeof(byte) || oValue == typeof(short) || oValue == typeof(int))
            {
                t = 3;
                Marshal.WriteInt32(k, Value);
            }
            else if (oValue == typeof(byte) || oValue == typeof(ushort) || oValue == typeof(uint))
            {
                t = 3;
                Marshal.WriteInt32(k, (int)Value);
            }
            else if (oValue == typeof(float) || oValue == typeof(double))
            {
                // Whole numbers within int range are written as integers: 2.0 becomes type 3 with
                // payload 2, while 2.5 or 3e10 stay doubles with type 5.
                if (Value >= int.MinValue && Value <= int.MaxValue && Math.Round(Value) == Value)
                {
                    t = 3;
                    // All eight payload bytes are cleared before four are written, because a slot
                    // reached through Pos is not zeroed by this method.
                    Marshal.WriteInt64(k, 0);
                    Marshal.WriteInt32(k, (int)Value);
                }
                else
                {
                    t = 5;
                    double[] m = { (double)Value };
                    Marshal.Copy(m, 0, k, 1);
                }
            }
            else if (oValue == typeof(DateTime))
            {
                t = 6;
                // DateTime is stored as its OLE Automation date double.
                double[] m = { ((DateTime)Value).ToOADate() };
                Marshal.Copy(m, 0, k, 1);
            }
            else if (oValue == typeof(bool)) // Логическое значение
            {
                t = 11;
                byte mm = 0;
                if (Value == true) mm = 1;
                Marshal.WriteByte(k, mm);
            }
            else if (oValue == typeof(string))
            {
                t = 22;
                // A value equal to NullStr gets a zero pointer but still records its length at
                // offset 4.
                if (Value == NullStr)
                {
                    int mm = 0;
                    Marshal.WriteInt32(k, mm);
                    Marshal.WriteInt32(k, 4, Value.Length);
                }
                else
                {
                    IntPtr mm = Marshal.StringToCoTaskMemUni(Value + "\0");
                    ListPtr.Add(mm);
                    Marshal.WriteInt32(k, mm.ToInt32());
                    Marshal.WriteInt32(k, 4, Value.Length);
                }
            }
            if (t != 8192)
            {
                Marshal.WriteInt16(k, 44, t);
            }
            return k;
        }
    }
}

/*
 * Connects an external add-in to its host-side state by two routes that both update the same
 * per-class DllManger.DllClass record. I1cCom is a COM-visible object bound to one record through
 * its DllClass field. Add-ins reach it through the IUnknown-based interfaces declared in i1cC, and
 * it stores errors, event-buffer depth and the status line on that record. The static i1c class
 * offers plain callbacks keyed by ClassId instead, and each one first finds the record with
 * FindDllClass across every loaded DLL in Global.DllManger. Both routes enqueue and then trim,
 * while other members just return a fixed status.
 */
using System;
using System.Collections.Generic;
using static NordeTo.i1cC;

namespace NordeTo
{
    /// <summary>
    /// Groups the COM callback object with the interface and struct declarations it implements; the
    /// using static above brings these nested types into scope without the i1cC prefix.
    /// </summary>
    public class i1cC
    {
        #region COM In Object

        /// <summary>
        /// AutoDispatch with ComVisible gives COM clients a generated dispatch interface, while the
        /// explicit implementations below are reached through QueryInterface on the listed IUnknown
        /// interfaces.
        /// </summary>
        [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDispatch)]
        [System.Runtime.InteropServices.ComVisible(true)]
        public class I1cCom : IErrorLog, IPropertyProfile, IMsgBox, IPlatformInfo, IAsyncEvent, IStatusLine
        {
            /// <summary>
            /// Record that every stateful callback writes into; it must be assigned before
            /// AddError, the event-depth members or the status-line members run, or they throw
            /// NullReferenceException.
            /// </summary>
            public DllManger.DllClass DllClass;
            /// <summary>
            /// Holds the last name passed to RegisterProfileAs; it starts empty and nothing else in
            /// this class reads it.
            /// </summary>
            public string PropName = "";

            int IErrorLog.AddError(string pszPropName, IntPtr pExcepInfo)
            {

                // pExcepInfo is read as a raw block: a 16-bit code at offset 0, then 32-bit
                // pointers at offsets 4 and 8 taken as BSTR source and description. The UInt16
                // cast keeps high codes from turning negative, so a raw 0xFFFF gives 65535, not
                // -1.
                UInt16 wcode = (UInt16)System.Runtime.InteropServices.Marshal.ReadInt16(pExcepInfo);
                IntPtr source = new IntPtr(System.Runtime.InteropServices.Marshal.ReadInt32(pExcepInfo, 4));
                IntPtr descr = new IntPtr(System.Runtime.InteropServices.Marshal.ReadInt32(pExcepInfo, 8));
                IntPtr scode = new IntPtr(System.Runtime.InteropServices.Marshal.ReadInt32(pExcepInfo, 12));

                string source_str = "";
                // A zero pointer leaves the empty string and PtrToStringBSTR is not called, so
                // Source and Descr are never null on this route.
                if (source.ToInt32() != 0)
                {
                    source_str = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(source);
                }

                string descr_str = "";
                if (descr.ToInt32() != 0)
                {
                    descr_str = System.Runtime.InteropServices.Marshal.PtrToStringBSTR(descr);
                }

                DllManger.DllClass.Error d = new DllManger.DllClass.Error();
                d.ReportingCode = wcode;
                d.Source = source_str;
                d.Descr = descr_str;
                // This route stores 0 as ErrorCode; i1c.AddError is the one that forwards a
                // caller-supplied code.
                d.ErrorCode = 0;
                DllClass.Errors.Enqueue(d);
                // Trimming runs after the enqueue, so the new error is already counted when the
                // queue is checked.
                DllClass.TrimErrors();
                // With PreserveSig the int goes back to the caller unchanged, and 0 is the success
                // HRESULT.
                return 0;
            }

            int IPropertyProfile.Read(string pszPropName, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] IntPtr pVar, IErrorLog pErrorLog)
            {
                // Returns 1, which is S_FALSE as an HRESULT, and writes nothing to pVar, so no
                // name ever yields a stored value.
                return 1;
            }

            int IPropertyProfile.Write(string pszPropName, IntPtr pVar)
            {
                // Accepts any write and discards the value.
                return 0;
            }

            int IPropertyProfile.RegisterProfileAs(string bstrProfileName)
            {
                // Only this member changes PropName; a later call replaces the earlier name.
                PropName = bstrProfileName;
                return 0;
            }

            int IMsgBox.QueryBox(string queryText, IntPtr buttons, int sizeButtons, IntPtr retVal, int timeout, int defButton, string caption, int timeoutButton)
            {
                // Reports success without showing anything or writing through retVal, so the
                // caller's slot keeps whatever it held.
                return 0;
            }

            int IMsgBox.MessageBox(string text, IntPtr retVal, int timeout, string caption)
            {
                return 0;
            }

            int IPlatformInfo.GetPlatformInfo(IntPtr info)
            {
                // Hands back the pointer from Global.DllManger.GetAppInfo by writing it into the
                // caller's slot as a 32-bit integer; info must point to writable memory.
                IntPtr ptr = Global.DllManger.GetAppInfo();
                System.Runtime.InteropServices.Marshal.WriteInt32(info, ptr.ToInt32());
                return 0;
            }

            int IAsyncEvent.SetEventBufferDepth(int lDepth)
            {
                // The depth is stored before TrimEvents runs, so that call sees the new value.
                // There is no range check, so 0 or a negative depth is stored as given.
                DllClass.SizeEvents = lDepth;
                DllClass.TrimEvents();
                return 0;
            }

            int IAsyncEvent.GetEventBufferDepth(IntPtr plDepth)
            {
                // Writes SizeEvents into the caller's 32-bit slot; the HRESULT is 0 whatever the
                // depth is.
                System.Runtime.InteropServices.Marshal.WriteInt32(plDepth,DllClass.SizeEvents);
                return 0;
            }

            int IAsyncEvent.ExternalEvent(string bstrSource, string bstrMessage, string bstrData)
            {
                // Returns success without touching DllClass; in this document the event queue is
                // filled only by i1c.AddExternalEvent.
                return 0;
            }

            int IAsyncEvent.CleanBuffer()
            {
                // Leaves Events untouched; i1c.AddCleanEventBuffer is the callback that empties
                // the queue.
                return 0;
            }

            int IStatusLine.SetStatusLine(string bstrStatusLine)
            {
                // A null string from the caller is stored as null, whereas ResetStatusLine below
                // stores the empty string.
                DllClass.StatusLine = bstrStatusLine;
                return 0;
            }

            int IStatusLine.ResetStatusLine()
            {
                DllClass.StatusLine = "";
                return 0;
            }
        }

        #endregion

        #region COM interface definitions

        /// <summary>
        /// ComImport with an IUnknown base maps an existing vtable, so slots are assigned by
        /// position and the method order inside each interface must stay as written.
        /// </summary>
        [System.Runtime.InteropServices.ComImport,
         System.Runtime.InteropServices.Guid("3127CA40-446E-11CE-8135-00AA004BB851"),
         System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IErrorLog
        {
            /// <summary>
            /// PreserveSig returns the int as the raw HRESULT instead of letting the runtime turn
            /// failure codes into exceptions; every method below uses it.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int AddError(string pszPropName, IntPtr pExcepInfo);
        }

        [System.Runtime.InteropServices.ComImport,
        System.Runtime.InteropServices.Guid("ab634004-f13d-11d0-a459-004095e1daea"),
        System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IAsyncEvent
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int SetEventBufferDepth(int lDepth);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int GetEventBufferDepth(IntPtr plDepth);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int ExternalEvent(string bstrSource, string bstrMessage, string bstrData);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int CleanBuffer();
        }

        /// <summary>
        /// Has the same Read and Write shapes as the first two IPropertyProfile members; I1cCom
        /// does not list it among its interfaces.
        /// </summary>
        [System.Runtime.InteropServices.ComImport,
         System.Runtime.InteropServices.Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
         System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)
        ]
        public interface IPropertyBag
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Read(string pszPropName, IntPtr pVar, IErrorLog pErrorLog);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Write(string pszPropName, IntPtr pVar);
        }

        [System.Runtime.InteropServices.ComImport,
        System.Runtime.InteropServices.Guid("AB634002-F13D-11d0-A459-004095E1DAEA"),
        System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPropertyProfile
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Read(string pszPropName, IntPtr pVar, IErrorLog pErrorLog);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int Write(string pszPropName, IntPtr pVar);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int RegisterProfileAs(string bstrProfileName);
        }

        [System.Runtime.InteropServices.ComImport,
            System.Runtime.InteropServices.Guid("3C2136B5-B35A-4FAC-9AC3-F77F361E9467"),
            System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IMsgBox
        {
            /// <summary>
            /// The default parameter values help only managed callers; a native caller always
            /// passes all eight arguments.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int QueryBox(string queryText, IntPtr buttons, int sizeButtons, IntPtr retVal, int timeout = 0, int defButton = 0, string caption = "", int timeoutButton = 0);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int MessageBox(string text, IntPtr retVal, int timeout = 0, string caption = "");
        }

        [System.Runtime.InteropServices.ComImport,
         System.Runtime.InteropServices.Guid("AAABE126-2230-4a7d-9DDA-8987FD2A62BA"),
         System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IPlatformInfo
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int GetPlatformInfo(IntPtr info);
        }

        [System.Runtime.InteropServices.ComImport,
         System.Runtime.InteropServices.Guid("ab634005-f13d-11d0-a459-004095e1daea"),
         System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        public interface IStatusLine
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int SetStatusLine(string bstrStatusLine);

            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
            int ResetStatusLine();
        }

        /// <summary>
        /// Plain data holder of two strings and an int; as a C# struct it gets sequential field
        /// layout by default.
        /// </summary>
        public struct AppInfo
        {
            public string AppVersion;
            public string UserAgentInformation;
            public int Application;
        }
        #endregion
    }

    /// <summary>
    /// Static callbacks addressed by ClassId; each delegate type fixes a signature, and the method
    /// right after it, where there is one, supplies the behavior.
    /// </summary>
    public static class i1c
    {
        #region 1C Add-in interface definitions

        //Internal
        public static DllManger.DllClass FindDllClass(int ClassId)
        {
            // Linear search over every DLL and every class in it that returns the first ClassId
            // match. With 3 DLLs of 4 classes each, a miss checks all 12 before returning null. If
            // two classes shared an id, dictionary enumeration order would decide which one is
            // returned.
            foreach (KeyValuePair<int, DllManger.Dll> item_dll in Global.DllManger.ListDll)
            {
                foreach (KeyValuePair<int, DllManger.DllClass> item_class in item_dll.Value.ListDllClass)
                {
                    DllManger.DllClass Class = item_class.Value;
                    if (Class.ClassId == ClassId)
                    {
                        return Class;
                    }
                }
            }
            return null;
        }

        // Callbacks
        public delegate bool AddInAddError(int ClassId, UInt16 wcode, IntPtr source, IntPtr descr, int scode);
        public static bool AddError(int ClassId, UInt16 wcode, IntPtr source, IntPtr descr, int scode)
        {
            // An unknown ClassId returns false and stores nothing; otherwise the error is queued
            // and true is returned.
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                DllManger.DllClass.Error d = new DllManger.DllClass.Error();
                d.ReportingCode = wcode;
                // source and descr are read as null-terminated UTF-16 strings, and a zero pointer
                // yields null here, unlike the COM route, which substitutes the empty string.
                d.Source = System.Runtime.InteropServices.Marshal.PtrToStringUni(source);
                d.Descr = System.Runtime.InteropServices.Marshal.PtrToStringUni(descr);
                // The caller's scode is kept, unlike in I1cCom.AddError.
                d.ErrorCode = scode;
                Class.Errors.Enqueue(d);
                Class.TrimErrors();
            }
            else
            {
                return false;
            }
            return true;
        }

        public delegate bool AddInRegisterProfileAs(int ClassId, IntPtr wszProfileName);
        public static bool AddRegisterProfileAs(int ClassId, IntPtr wszProfileName)
        {
            // Returns true without reading its arguments, so no profile name is recorded on this
            // route.
            return true;
        }

        public delegate bool AddInRead(int ClassId, IntPtr wszPropName, IntPtr pVal, IntPtr pErrCode, IntPtr errDescriptor);
        public static bool AddRead(int ClassId, IntPtr wszPropName, IntPtr pVal, IntPtr pErrCode, IntPtr errDescriptor)
        {
            // Reports success without reading the name or writing through pVal, pErrCode or
            // errDescriptor.
            return true;
        }

        public delegate bool AddInWrite(int ClassId, IntPtr wszPropName, IntPtr pVar);
        public static bool AddWrite(int ClassId, IntPtr wszPropName, IntPtr pVar)
        {
            return true;
        }

        public delegate bool AddInSetEventBufferDepth(int ClassId, int lDepth);
        public static bool AddSetEventBufferDepth(int ClassId, int lDepth)
        {
            // Uses the same store-then-trim order as I1cCom.SetEventBufferDepth; it returns false
            // only for an unknown ClassId.
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                Class.SizeEvents = lDepth;
                Class.TrimEvents();
            }
            else
            {
                return false;
            }
            return true;
        }

        public delegate int AddInGetEventBufferDepth(int ClassId);
        public static int AddGetEventBufferDepth(int ClassId)
        {
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                return Class.SizeEvents;
            }
            else
            {
                // An unknown ClassId gives 0, which callers cannot tell apart from a class whose
                // depth was set to 0.
                return 0;
            }
        }

        public delegate bool AddInExternalEvent(int ClassId, IntPtr wszSource, IntPtr wszMessage, IntPtr wszData);
        public static bool AddExternalEvent(int ClassId, IntPtr wszSource, IntPtr wszMessage, IntPtr wszData)
        {
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                DllManger.DllClass.Event e = new DllManger.DllClass.Event();
                // Each string is copied into a managed string before the enqueue, so the stored
                // event does not depend on the caller's buffers afterwards; zero pointers become
                // null fields.
                e.Source = System.Runtime.InteropServices.Marshal.PtrToStringUni(wszSource);
                e.Message = System.Runtime.InteropServices.Marshal.PtrToStringUni(wszMessage);
                e.Data = System.Runtime.InteropServices.Marshal.PtrToStringUni(wszData);
                Class.Events.Enqueue(e);
                // Trimming follows the enqueue, as with errors, so the new event is counted at
                // once.
                Class.TrimEvents();
            }
            else
            {
                return false;
            }
            return true;
        }

        public delegate void AddInCleanEventBuffer(int ClassId);
        public static void AddCleanEventBuffer(int ClassId)
        {
            // With no return value, an unknown ClassId is silently ignored; otherwise every queued
            // event is dropped, whatever SizeEvents is.
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                Class.Events.Clear();
            }
        }

        public delegate bool AddInSetStatusLine(int ClassId, IntPtr wszStatusLine);
        public static bool AddSetStatusLine(int ClassId, IntPtr wszStatusLine)
        {
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                // A zero wszStatusLine stores null rather than the empty string that
                // AddResetStatusLine writes.
                Class.StatusLine = System.Runtime.InteropServices.Marshal.PtrToStringUni(wszStatusLine);
            }
            else
            {
                return false;
            }
            return true;
        }

        public delegate void AddInResetStatusLine(int ClassId);
        public static void AddResetStatusLine(int ClassId)
        {
            DllManger.DllClass Class = FindDllClass(ClassId);
            if (Class != null)
            {
                Class.StatusLine = "";
            }
        }

        public delegate bool AddInConfirm(IntPtr queryText, IntPtr retVal);
        public static bool Confirm(IntPtr queryText, IntPtr retVal)
        {
            // Returns false without reading queryText or writing through retVal; Alert below does
            // the same with its text.
            return false;
        }

        public delegate bool AddInAlert(IntPtr text);
        public static bool Alert(IntPtr text)
        {
            return false;
        }

        /// <summary>
        /// Takes no ClassId and returns a bare native pointer.
        /// </summary>
        public delegate IntPtr AddInGetPlatformInfo();

        /// <summary>
        /// Takes an integer interface selector and returns a native pointer.
        /// </summary>
        public delegate IntPtr AddInGetInterface(int iface);

        public delegate bool FPtr(int value);
        
        public delegate bool AddInSetScanData(int Data);
        
        /// <summary>
        /// This delegate and the next take no arguments and return a managed string, unlike the
        /// callbacks above, which pass text as raw IntPtr.
        /// </summary>
        public delegate string AddInScanEvent();
        
        public delegate string AddInScanData();
        
        #endregion
    }
}

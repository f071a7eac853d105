/*
 * Defines the records that track loaded native libraries and the objects created from them, plus
 * the delegate signatures used to call native entry points. A Dll holds a library handle and an
 * int-keyed map of DllClass entries, and each DllClass links back to its Dll. Each DllClass keeps
 * a native object pointer and short histories of errors and events. The private delegates all use
 * the cdecl calling convention and pass strings as UTF-16. FreetVariant releases unmanaged buffers
 * allocated with the global heap.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI;
using static NordeTo.DllManger;
using JsonSerializer = Newtonsoft.Json.JsonSerializer;

namespace NordeTo
{
    public partial class DllManger : IDisposable
    {
        /// <summary>
        /// Releases memory with Marshal.FreeHGlobal, so it only fits blocks allocated by
        /// Marshal.AllocHGlobal; IntPtr.Zero is ignored by FreeHGlobal.
        /// </summary>
        public void FreetVariant(IntPtr tVariant)
        {
            Marshal.FreeHGlobal(tVariant);
        }
        /// <summary>
        /// Класс DLL
        /// </summary>
        public class Dll
        {
            /// <summary>
            /// порядковый номер
            /// </summary>
            public int Number { get; set; } = 0;
            /// <summary>
            /// Тип COM-объекта
            /// </summary>
            public bool ComObject = false;
            /// <summary>
            /// Handle of DLL
            /// </summary>
            public long Hi { get; set; } = 0;
            /// <summary>
            /// Created together with each Dll instance, so it starts empty rather than null; the
            /// int key is chosen by whoever inserts the entry.
            /// </summary>
            public Dictionary<int, DllClass> ListDllClass = new Dictionary<int, DllClass>();
            /// <summary>
            /// Загружена ли Dll 
            /// </summary>
            public bool IsLoaded { get; set; } = false;
            /// <summary>
            /// Количество гружиков
            /// </summary>
            public int NumClass { get; set; } = 0;
        }

        /// <summary>
        /// Per-object state: PtrClass is stored as a long, while the call delegates below take
        /// IntPtr, so it has to be converted to IntPtr before those calls.
        /// </summary>
        public class DllClass
        {
            public i1cC.I1cCom I1cCom = null;
            /// <summary>
            /// Имя объекта
            /// </summary>
            public string Name { get; set; } = null;

            /// <summary>
            /// Класс объекта
            /// </summary>
            public long PtrClass { get; set; } = 0;

            /// <summary>
            /// ссылка на класс DLL
            /// </summary>
            public Dll Dll { get; set; }

            /// <summary>
            /// Идентификатор класса (присваивается автоматом)
            /// </summary>
            public int ClassId { get; set; } = 0;
            /// <summary>
            /// Последнии ошибки классов
            /// </summary>
            public Queue<Error> Errors { get; set; } = new Queue<Error>(20);
            /// <summary>
            /// Последнии Событи классов
            /// </summary>
            public Queue<Event> Events { get; set; } = new Queue<Event>(20);
            /// <summary>
            /// Upper bound applied by TrimEvents; errors instead use a fixed limit of 20 inside
            /// TrimErrors.
            /// </summary>
            public int SizeEvents = 20;

            /// <summary>
            /// Source and Descr start as empty strings rather than null; the two numeric codes
            /// default to 0.
            /// </summary>
            public class Error
            {
                public string Source = "";
                public string Descr = "";
                public ushort ReportingCode;
                public int ErrorCode;
            }
            /// <summary>
            /// All three text fields default to empty strings, so readers never see null unless a
            /// value is assigned.
            /// </summary>
            public class Event
            {
                public string Source = "";
                public string Message = "";
                public string Data = "";
            }
            /// <summary>
            /// Queue does not enforce a size limit, and the 20 passed to its constructor is only
            /// the initial capacity, so this loop is what keeps the limit. With 23 entries, the
            /// three oldest are dequeued, leaving 20.
            /// </summary>
            public void TrimErrors()
            {
                while (Errors.Count > 20)
                    Errors.Dequeue();
            }
            /// <summary>
            /// Keeps the newest SizeEvents entries by dropping from the front. If SizeEvents is
            /// lowered from 20 to 5 while 12 events are queued, the 7 oldest are removed. With
            /// SizeEvents set to 0, the queue is emptied.
            /// </summary>
            public void TrimEvents()
            {
                while (Events.Count > SizeEvents)
                    Events.Dequeue();
            }

            /// <summary>
            /// Строка статуса
            /// </summary>
            public string StatusLine { get; set; } = "";
            /// <summary>
            /// Строка расширения
            /// </summary>
            public string ExtName { get; set; } = "";
        }
        /// <summary>
        /// Типы функции
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate long RunGetClassObjectDll(
            long hi, string NameClass, string GuidClass, bool Native, int NumberObject,
           [MarshalAs(UnmanagedType.IDispatch)] object I1cCom);

        /// <summary>
        /// The return value and the parameter array are passed as raw pointers, with lSizeArray
        /// giving the element count; the int result is returned as-is.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunCallAsFunc(IntPtr PtrClass, string MethodName, IntPtr pvarRetValue, IntPtr paParams, int lSizeArray);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunSetPropVal(IntPtr PtrClass, string PropName, IntPtr pvarPropVal);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunGetPropVal(IntPtr PtrClass, string PropName, IntPtr paParams);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunFreeMemory(IntPtr pMemory);


        /// <summary>
        /// Takes twelve callback pointers by position, so their order must match the native side
        /// exactly.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate void RunIninSettings(
            IntPtr pAddError,
            IntPtr pRead,
            IntPtr pWrite,
            IntPtr pRegisterProfileAs,
            IntPtr pSetEventBufferDepth,
            IntPtr pGetEventBufferDepth,
            IntPtr pExternalEvent,
            IntPtr pCleanEventBuffer,
            IntPtr pSetStatusLine,
            IntPtr pResetStatusLine,
            IntPtr pConfirm,
            IntPtr pAlert);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunGetInfo(IntPtr PtrClass);

        /// <summary>
        /// Returns the library handle as a long, the same type as Dll.Hi.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate long HiInitL(string DllName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr RunGetGuidClass(string ClassName, string DllName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr RunGetAppInfo();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr RunGetPropName(IntPtr PtrClass, int wsPropId);
        /// <summary>
        /// Flags which application capability level is in use, with -1 marking an unsupported
        /// level.
        /// </summary>
        public enum AppCapabilities
        {
            /// <summary>
            /// Неподдерживаемые возможности.
            /// </summary>
            eAppCapabilitiesInvalid = -1,
            /// <summary>
            /// Для свойств [ТекущийРежимРаботы], [ВозможностьЧтенияИмени], [ИмяРежимаРаботы],
            /// [КонфигурацияПодключенияПротокола], [НастройкиПротокола].
            /// </summary>
            eAppCapabilities1 = 1,
            /// <summary>
            /// Shares the value 1 with eAppCapabilities1, so a check such as value &lt;=
            /// eAppCapabilitiesLast accepts exactly 1, and converting 1 back to a name is ambiguous
            /// between these two.
            /// </summary>
            eAppCapabilitiesLast = 1,
        }
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr RunRegisterExtensionAs(IntPtr PtrClass);
        /// <summary>
        /// Takes the same long handle that HiInitL returns.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int HiFreeAssembly(long hi);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate IntPtr RunGetTsdParser(IntPtr Ptr);
        /// <summary>
        /// With default marshaling, a delegate's bool return is read as a 4-byte Win32 BOOL, so any
        /// nonzero value counts as true.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate bool RunGetLicense(int Command);
        /// <summary>
        /// Needs both the library handle and the object pointer, which matches how DllClass keeps
        /// Dll.Hi and PtrClass side by side.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int RunDestroyObjectDll(long hi, IntPtr PtrClass);
    }
}

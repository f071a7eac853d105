/*
 * Loads a native manager library, hands it a set of managed callbacks, and then drives device
 * drivers through the manager's exported functions. Load must run first, because every other
 * method resolves exports from ptrDll. InitDll asks the manager to load a per-device driver and
 * caches its handle in ListDll, keyed by device number. GetClassObject creates a driver object
 * registered in that entry's ListDllClass, and DestroyObject, GetInfo and RegisterExtensionAs work
 * on such an object. Free destroys every registered object and then unloads the manager; wherever
 * both are held, a Dll entry is locked before its DllClass.
 */
using static NordeTo.Global;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace NordeTo
{
	public partial class DllManger : IDisposable
	{
		public const string NullStr = "NullStr";
		[DllImport("kernel32.dll")]
		static extern IntPtr LoadLibrary(string lpFileName);
		[DllImport("kernel32.dll")]
		static extern bool FreeLibrary(IntPtr hModule);
		[DllImport("kernel32.dll")]
		static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
		[DllImport("kernel32.dll")]
		static extern uint GetLastError();
		/// <summary>
		/// LoadLibrary is given this name as is, so a bare file name is resolved through the normal
		/// DLL search path; change it before Load is called.
		/// </summary>
		public string NameDll { get; set; } = "ManagerDriver.dll";
		public IntPtr ptrDll { get; set; }
		public bool isLoad { get; set; }
		/// <summary>
		/// The callback delegates are kept in instance fields so they stay reachable while native
		/// code holds the function pointers made from them in Load; a collected delegate would
		/// leave those pointers dangling.
		/// </summary>
		public i1c.AddInAddError cbAddError = i1c.AddError;
		public i1c.AddInRead cbAddRead = i1c.AddRead;
		public i1c.AddInWrite cbAddWrite = i1c.AddWrite;
		public i1c.AddInRegisterProfileAs cbAddRegisterProfileAs = i1c.AddRegisterProfileAs;
		public i1c.AddInSetEventBufferDepth cbAddSetEventBufferDepth = i1c.AddSetEventBufferDepth;
		public i1c.AddInGetEventBufferDepth cbAddGetEventBufferDepth = i1c.AddGetEventBufferDepth;
		public i1c.AddInExternalEvent cbAddExternalEvent = i1c.AddExternalEvent;
		public i1c.AddInCleanEventBuffer cbAddCleanEventBuffer = i1c.AddCleanEventBuffer;
		public i1c.AddInSetStatusLine cbAddSetStatusLine = i1c.AddSetStatusLine;
		public i1c.AddInResetStatusLine cbAddResetStatusLine = i1c.AddResetStatusLine;
		public i1c.AddInConfirm cbConfirm = i1c.Confirm;
		public i1c.AddInAlert cbAlert = i1c.Alert;

		/// <summary>
		/// Driver entries keyed by device number; InitDll adds them and FreeDll removes them, both
		/// while locking the dictionary itself.
		/// </summary>
		public Dictionary<int, Dll> ListDll = new Dictionary<int, Dll>();

		/// <summary>
		/// Source of class ids: Interlocked.Increment makes the first id 1 and keeps ids unique
		/// across threads.
		/// </summary>
		public int CurrentClassId = 0;

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				Free();
			}
		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public void Load()
		{
			IntPtr ptr = LoadLibrary(NameDll);
			if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка загрузки dll '{0}', Error # {1}.", NameDll, GetLastError())));
			// isLoad is set before IninSettings runs, so Free will still unload the library if
			// that call throws.
			isLoad = true; ptrDll = ptr;
			RunIninSettings fn = (RunIninSettings)Marshal.GetDelegateForFunctionPointer(GetProcAddress(ptrDll, "IninSettings"), typeof(RunIninSettings));
			// The pointers are positional arguments, so their order here decides which callback
			// the native side invokes for each slot.
			fn(
				Marshal.GetFunctionPointerForDelegate(cbAddError),
				Marshal.GetFunctionPointerForDelegate(cbAddRead),
				Marshal.GetFunctionPointerForDelegate(cbAddWrite),
				Marshal.GetFunctionPointerForDelegate(cbAddRegisterProfileAs),
				Marshal.GetFunctionPointerForDelegate(cbAddSetEventBufferDepth),
				Marshal.GetFunctionPointerForDelegate(cbAddGetEventBufferDepth),
				Marshal.GetFunctionPointerForDelegate(cbAddExternalEvent),
				Marshal.GetFunctionPointerForDelegate(cbAddCleanEventBuffer),
				Marshal.GetFunctionPointerForDelegate(cbAddSetStatusLine),
				Marshal.GetFunctionPointerForDelegate(cbAddResetStatusLine),
				Marshal.GetFunctionPointerForDelegate(cbConfirm),
				Marshal.GetFunctionPointerForDelegate(cbAlert)
				);
		}

		public void Free()
		{
			//Если есть класы удаляем их
			foreach (var D in ListDll)
			{
				Dll Dll = D.Value;
				lock (Dll)
				{
					// DestroyObject removes the object from ListDllClass, so taking First on each
					// pass drains the collection without changing it under an enumerator. Monitor
					// locks are reentrant, so DestroyObject's own locks on the same Dll and CC
					// succeed. An exception from DestroyObject leaves Free before the library is
					// unloaded.
					while (Dll.ListDllClass.Count > 0)
					{
						DllClass CC = Dll.ListDllClass.Values.First();
						lock (CC)
						{
							DestroyObject(CC);
						}
					}
				}
			}
			if (isLoad)
			{
				// FreeLibrary runs on a task so a library that hangs while unloading blocks the
				// caller for at most 3 seconds; the task records its thread so that thread can be
				// aborted afterwards.
				Thread ThreadFree = null;
				//Если зависла библиотека не позволяем её выгрузиь без запуска в отдельном задании
				Task TaskFree = new Task(() =>
				{
					ThreadFree = Thread.CurrentThread;
					FreeLibrary(ptrDll);
				});
				TaskFree.Start();
				TaskFree.Wait(3000);
				try
				{
					// ThreadFree is still null if the task never started within the wait; any
					// exception from Abort is ignored.
					if (ThreadFree != null && ThreadFree.IsAlive)
					{
						ThreadFree.Abort();
					}
				}
				catch
				{
				}
				// isLoad is cleared even when the unload timed out.
				isLoad = false;
			}
		}
		public IntPtr GetAppInfo()
		{
			IntPtr ptr = GetProcAddress(ptrDll, "GetAppInfo");
			if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "GetAppInfo", NameDll)));
			RunGetAppInfo Fn;
			try
			{
				Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunGetAppInfo)) as RunGetAppInfo;
			}
			catch (Exception ex)
			{
				throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetAppInfo", NameDll, ex.Message)));
			}
			IntPtr s;
			try
			{
				s = Fn();
			}
			catch (Exception ex)
			{
				throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetAppInfo", NameDll, ex.Message)));
			}
			return s;
		}


		//Загружаем Dll , если не загружена
		protected Dll InitDll(Global.DeviceSettings SettDr)
		{
			Dll Dll;
			// The dictionary lock covers both the lookup and the native InitL call, so two
			// requests for one device cannot load its driver twice.
			lock (ListDll)
			{
				if (ListDll.ContainsKey(SettDr.NumDevice))
				{
					Dll = ListDll[SettDr.NumDevice];
				}
				else
				{
					Dll = new Dll();
					Dll.Number = SettDr.NumDevice;
					ListDll.Add(SettDr.NumDevice, Dll);
				}
				// An entry whose driver is already loaded is returned unchanged, so repeated
				// requests for a device load it only once.
				if (Dll.IsLoaded) return Dll;
				// Driver paths are relative: NameDll "X.dll" gives "Dll/X.dll". An empty name
				// skips the InitL call and leaves Hi at 0.
				string DllName = SettDr.TypeDevice.NameDll == "" ? "" : @"Dll/" + SettDr.TypeDevice.NameDll;
				IntPtr ptr = GetProcAddress(ptrDll, "InitL");
				if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "InitL", DllName)));
				HiInitL Fn;
				try
				{
					Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(HiInitL)) as HiInitL;
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "InitL", DllName, ex.Message)));
				}
				long Hi;
				if (DllName != "")
				{
					try
					{
						Hi = Fn(DllName);
					}
					catch (Exception ex)
					{
						throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "InitL", DllName, ex.Message)));
					}
				}
				else Hi = 0;
				// A handle of 0 is accepted only for non-native types. For a native type this
				// throws and leaves the entry in ListDll with IsLoaded false, so a later request
				// tries again.
				if (Hi == 0 && SettDr.TypeDevice.Native) throw (new ArgumentException(string.Format("Ошибка загрузки '{0}' dll", DllName)));
				Dll.Hi = Hi;
				Dll.IsLoaded = true;
			}
			return Dll;
		}

		protected bool FreeDll(Dll Dll)
		{
			// Releases the driver handle through the manager's FreeAssembly export, then marks the
			// entry unloaded and drops it from ListDll.
			lock (Dll)
			{
				IntPtr ptr = GetProcAddress(ptrDll, "FreeAssembly");
				if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "FreeAssembly", NameDll)));
				HiFreeAssembly Fn;
				try
				{
					Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(HiFreeAssembly)) as HiFreeAssembly;
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "FreeAssembly", NameDll, ex.Message)));
				}
				int Result = 1;
				try
				{
					Result = Fn(Dll.Hi);
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "FreeAssembly", NameDll, ex.Message)));
				}
				Dll.IsLoaded = false;
				lock (ListDll) ListDll.Remove(Dll.Number);
			}
			return true;
		}

		//Запрашиваем создание объекта из dll
		public DllClass GetClassObject(Global.DeviceSettings SettDr)
		{
			DllClass Result = null;
			Dll Dll = InitDll(SettDr);
			TypeDevice TD = SettDr.TypeDevice;
			// NameClass may list alternative class names separated by '|'.
			string[] Names = TD.NameClass.Split('|');
			lock (Dll)
			{
				Result = new DllClass();
				Result.Dll = Dll;
				// The object is registered in ListDllClass before any native call, and later
				// failures remove it again.
				Result.ClassId = Interlocked.Increment(ref CurrentClassId);
				Dll.ListDllClass.Add(Result.ClassId, Result);
				Result.I1cCom = new i1cC.I1cCom();
				Result.I1cCom.DllClass = Result;
				// Types whose NameClass contains UnitServer get a managed-only object: no native
				// object is created and PtrClass is left unset.
				if (TD.NameClass.IndexOf("UnitServer") >= 0)
				{
					Dll.NumClass++;
					return Result;
				}
				IntPtr ptr = GetProcAddress(ptrDll, "GetClassObjectDll");
				if (ptr == IntPtr.Zero)
				{
					Dll.ListDllClass.Remove(Result.ClassId);
					throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "GetClassObjectDll", NameDll)));
				}
				RunGetClassObjectDll Fn;
				try
				{
					Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunGetClassObjectDll)) as RunGetClassObjectDll;
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetClassObjectDll", NameDll, ex.Message)));
				}
				//Для v2 нужно пробовать подключить класс из v3 и обратный вариант , если не подключается идем дальше
				for (int i = 0; i < Names.Count(); i++)
				{
					// Names are tried in order until one yields a nonzero handle. For "A|B", B is
					// tried only when A returns 0, and the call throws if B also returns 0.
					string Name = Names[i];
					bool isLast = false;
					if (i == Names.Count() - 1) isLast = true;
					long Cls;
					try
					{
						// The GUID is sent wrapped in braces, and the class id and I1cCom go to
						// the native side with every attempt.
						Cls = Fn(Dll.Hi, Name, "{" + TD.GuidClass + "}", TD.Native, Result.ClassId, Result.I1cCom);
					}
					catch (Exception ex)
					{
						// On an exception the object is unregistered, and if the driver holds no
						// other objects its handle is released through FreeDll.
						Result.Dll.ListDllClass.Remove(Result.ClassId);
						if (Result.Dll.NumClass == 0 && Result.Dll.IsLoaded) FreeDll(Result.Dll);
						throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetClassObjectDll", NameDll, ex.Message)));
					}
					if (Cls == 0)
					{
						if (isLast)
						{

							Dll.ListDllClass.Remove(Result.ClassId);
							throw (new ArgumentException(string.Format("Ошибка получения объекта '{0}' в dll '{1}'", SettDr.NumDevice, NameDll)));
						}
					}
					else
					{

						// A return of 3 is treated as a driver that is not installed rather than
						// as an object handle.
						if (Cls == 3)
						{
							Dll.ListDllClass.Remove(Result.ClassId);
							throw (new ArgumentException(string.Format("Драйвер устройства не установлен'", SettDr.NumDevice, NameDll)));
						}
						else Result.PtrClass = Cls;
						break;
					}
				}
				// NumClass counts live objects per driver; DestroyObject decrements it.
				Dll.NumClass++;
			}
			return Result;
		}
		public bool DestroyObject(DllClass DllClass)
		{
			// A null object is a no-op that reports success.
			if (DllClass == null) return true;
			lock (DllClass.Dll)
			{
				lock (DllClass)
				{
					// A driver with Hi of 0 has no native objects, so the object is only
					// unregistered and no export is called.
					if (DllClass.Dll.Hi == 0)
					{
						DllClass.I1cCom = null;
						DllClass.Dll.NumClass--;
						DllClass.Dll.ListDllClass.Remove(DllClass.ClassId);
						return true;
					}
					IntPtr ptr = GetProcAddress(ptrDll, "DestroyObjectDll");
					if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "DestroyObjectDll", NameDll)));
					RunDestroyObjectDll Fn;
					try
					{
						Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunDestroyObjectDll)) as RunDestroyObjectDll;
					}
					catch (Exception ex)
					{
						throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "DestroyObjectDll", NameDll, ex.Message)));
					}
					int Result;
					try
					{
						Result = Fn(DllClass.Dll.Hi, new IntPtr(DllClass.PtrClass));
					}
					catch (Exception ex)
					{
						throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "DestroyObjectDll", NameDll, ex.Message)));
					}
					// A nonzero result from DestroyObjectDll throws and leaves the object
					// registered and counted.
					if (Result != 0) throw (new ArgumentException(string.Format("Ошибка удаления класса '{0}' в dll '{1}'", DllClass.Name, NameDll)));
					DllClass.I1cCom = null;
					DllClass.Dll.NumClass--;
					DllClass.Dll.ListDllClass.Remove(DllClass.ClassId);
				}
				return true;
			}
		}

		//Вернет информацию из компонентов
		public int GetInfo(DllClass DllClass)
		{
			// Only the object is locked, so calls on different objects of one driver are not
			// serialized against each other.
			lock (DllClass)
			{
				IntPtr ptr = GetProcAddress(ptrDll, "GetInfo");
				if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "GetInfo", NameDll)));
				RunGetInfo Fn;
				try
				{
					Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunGetInfo)) as RunGetInfo;
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetInfo", NameDll, ex.Message)));
				}
				int Result;
				try
				{
					Result = Fn(new IntPtr(DllClass.PtrClass));
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetInfo", NameDll, ex.Message)));
				}
				return Result;
			}
		}
		//Подготоввка каждого объекта класса, проведем регистрацию его свойств
		protected string RegisterExtensionAs(DllClass DllClass)
		{
			// Returns the name the native object registers, copied as a UTF-16 string; a null
			// pointer yields the literal string "null".
			lock (DllClass)
			{
				IntPtr ptr = GetProcAddress(ptrDll, "RegisterExtensionAs");
				if (ptr == IntPtr.Zero) throw (new ArgumentException(string.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "RegisterExtensionAs", NameDll)));
				RunRegisterExtensionAs Fn;
				try
				{
					Fn = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunRegisterExtensionAs)) as RunRegisterExtensionAs;
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "RegisterExtensionAs", NameDll, ex.Message)));
				}
				IntPtr Result;
				try
				{
					Result = Fn(new IntPtr(DllClass.PtrClass));
				}
				catch (Exception ex)
				{
					throw (new ArgumentException(string.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "RegisterExtensionAs", NameDll, ex.Message)));
				}
				if (Result.ToInt64() != 0)
				{
					// The string is copied before FreeMemory releases the native buffer, since the
					// pointer cannot be read after that release.
					string S = Marshal.PtrToStringUni(Result);
					FreeMemory(Result);
					return S;
				}
				else return "null";
			}
		}
	}
}

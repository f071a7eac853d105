/*
 * Wraps a native library's exported property and helper functions behind managed calls on DllClass
 * handles. Each call looks up its export in ptrDll by name and marshals it to a delegate. It then
 * turns any failure, from lookup, from marshalling or from the call itself, into an
 * ArgumentException that names the export and NameDll. Property values cross the boundary as
 * native variants built by tVariantSetValue, read back by tVariantGetValue and released by
 * FreetVariant. The ExecuteMethod overloads here only pack arguments into an object array and pass
 * it by ref to the main ExecuteMethod overload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.CSharp.RuntimeBinder;
using System.Threading;

namespace NordeTo
{
    public partial class DllManger : IDisposable
    {

        
        
        /// <summary>
        /// Reads a property through the GetPropVal export. A return of 0 yields the converted
        /// value, 1 or 3 throws ArgumentException, and any other code falls through to return null.
        /// </summary>
        public dynamic GetProperty(DllManger.DllClass DllClass, string PropName)
        {
            object Value = null;
            // Locking on the DllClass instance serializes property access per object; calls on
            // different DllClass instances still run concurrently.
            lock (DllClass)  
            {
                IntPtr ptr = GetProcAddress(ptrDll, "GetPropVal");
                if (ptr == IntPtr.Zero)
                {
                    throw new System.ArgumentException(String.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "GetPropVal", this.NameDll));
                }


                RunGetPropVal runGetPropVal;
                try
                {
                    runGetPropVal = (Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunGetPropVal)) as RunGetPropVal);
                }
                catch (Exception e2)
                {
                    throw new System.ArgumentException(String.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetPropVal", this.NameDll, e2.Message));
                }


                

                List<IntPtr> ppInts = new List<IntPtr>();

                // An empty variant is created up front so the native side has storage to fill;
                // ppInts collects pointers for the later read and free calls.
                IntPtr PtrVariant = tVariantSetValue(null, ppInts, IntPtr.Zero);

                unsafe
                {
                    IntPtr ptr2;
                    // The native function receives the address of the local PtrVariant, a pointer
                    // to the variant pointer, so it can write through it before the value is read
                    // back below.
                    ptr2 = (IntPtr)(&PtrVariant);

                    Int32 Ret;
                    try
                    {
                        Ret = runGetPropVal((IntPtr)DllClass.PtrClass, PropName, ptr2);
                    }
                    catch (Exception e1)
                    {
                        throw new System.ArgumentException(String.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetPropVal", this.NameDll, e1.Message));
                    }
                    finally
                    {
                        // This runs even when the call throws, so the variant is always read and
                        // then freed; reading must come before FreetVariant because the freed
                        // memory cannot be read afterwards.
                        Value = tVariantGetValue(PtrVariant, ppInts, true);
                        FreetVariant(PtrVariant);
                    }

                    if (Ret == 0)
                    {
                        return Value;
                    }
                    else if (Ret == 1)
                    {
                        throw new System.ArgumentException(String.Format("Свойство '{0}' не доступно для чтения в dll '{1},", PropName, this.NameDll));
                    }
                    else if (Ret == 3)
                    {
                        throw new System.ArgumentException(String.Format("Свойство '{0}' не удалось прочитать в dll '{1},", PropName, this.NameDll));
                    }
                }
                // Reached only for return codes other than 0, 1 and 3, which the caller sees as a
                // null value.
                return null;
            }
        }











        /// <summary>
        /// Writes a property through the SetPropVal export. Return 0 returns normally, 1 or 3
        /// throws ArgumentException, and any other code also returns without an error.
        /// </summary>
        public void SetProperty(DllManger.DllClass DllClass, string PropName, Object Value)
        {
            lock (DllClass)
            {
                IntPtr ptr = GetProcAddress(ptrDll, "SetPropVal");
                if (ptr == IntPtr.Zero)
                {
                    throw new System.ArgumentException(String.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "SetPropVal", this.NameDll));
                }


                RunSetPropVal runSetPropVal;
                try
                {
                    runSetPropVal = (Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunSetPropVal)) as RunSetPropVal);
                }
                catch (Exception e2)
                {
                    throw new System.ArgumentException(String.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "SetPropVal", this.NameDll, e2.Message));
                }


                List<IntPtr> ppInts = new List<IntPtr>();

                Int32 Ret;
                // The managed value is cast to dynamic so the tVariantSetValue overload is chosen
                // from its runtime type rather than from object.
                IntPtr PtrVariant = tVariantSetValue((dynamic)Value, ppInts);
                {
                    try
                    {
                        Ret = runSetPropVal((IntPtr)DllClass.PtrClass, PropName, PtrVariant);
                    }
                    catch (Exception e1)
                    {
                        throw new System.ArgumentException(String.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "SetPropVal", this.NameDll, e1.Message));
                    }

                    finally
                    {
                        // The variant is read back only so that ppInts is processed with the same
                        // flag as in GetProperty before the variant is freed; the returned value
                        // is discarded.
                        tVariantGetValue(PtrVariant, ppInts, true);
                        FreetVariant(PtrVariant);
                    }


                    if (Ret == 0)
                    {
                        return;

                    }
                    else if (Ret == 1)
                    {
                        throw new System.ArgumentException(String.Format("Свойство '{0}' не доступно для чтения в dll '{1},", PropName, this.NameDll));
                    }
                    else if (Ret == 3)
                    {
                        throw new System.ArgumentException(String.Format("Свойство '{0}' не удалось прочитать в dll '{1},", PropName, this.NameDll));
                    }
                }
            }
        }




        /// <summary>
        /// Returns the name of the property at index NumProp from the GetPropName export, copying
        /// the native UTF-16 string and freeing its buffer.
        /// </summary>
        public string GetPropName(DllManger.DllClass DllClass, int NumProp)
        {
            lock (DllClass)
            {
                unsafe
                {
                    IntPtr ptr1;
                    ptr1 = GetProcAddress(ptrDll, "GetPropName");
                    if (ptr1 == IntPtr.Zero)
                    {
                        throw new System.ArgumentException(String.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "GetPropName", this.NameDll));
                    }


                    RunGetPropName runGetPropName;
                    try
                    {
                        runGetPropName = (Marshal.GetDelegateForFunctionPointer(ptr1, typeof(RunGetPropName)) as RunGetPropName);
                    }
                    catch (Exception e2)
                    {
                        throw new System.ArgumentException(String.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetPropName", this.NameDll, e2.Message));
                    }


                    IntPtr pRet;
                    try
                    {
                        pRet = runGetPropName((IntPtr)DllClass.PtrClass, NumProp);
                    }
                    catch (Exception e1)
                    {
                        throw new System.ArgumentException(String.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetPropName", this.NameDll, e1.Message));
                    }





                    long LRet = pRet.ToInt64();
                    // A zero pointer means no name was returned; the caller then receives the
                    // four-character string "null", not a null reference.
                    if (LRet != 0)
                    {
                        // The string is copied into managed memory before FreeMemory releases the
                        // native buffer; swapping these two lines would read freed memory.
                        string PropName = Marshal.PtrToStringUni(pRet);
                        FreeMemory(pRet);
                        return PropName;
                    }
                    return "null";

                }
            }
        }

        /// <summary>
        /// Calls the library's GetLastError method through ExecuteMethod with a single slot seeded
        /// with an empty string and returns whatever that slot holds after the call.
        /// </summary>
        public dynamic GetLastError(DllManger.DllClass DllClass)
        {

            object[] Params = new object[1];
            Params[0] = "";
            ExecuteMethod(DllClass, "GetLastError", ref Params);
            return Params[0];

        }

        /// <summary>
        /// Releases native memory handed out by the library through its own FreeMemory export,
        /// resolving the export on every call and taking no lock.
        /// </summary>
        protected void FreeMemory(IntPtr pMemory)
        {
            IntPtr ptr = GetProcAddress(this.ptrDll, "FreeMemory");
            if (ptr == IntPtr.Zero)
            {
                throw new System.ArgumentException(String.Format("Ошибка получения адреса функции '{0}' в dll '{1}", "FreeMemory", this.NameDll));
            }


            RunFreeMemory runFreeMemory;
            try
            {
                runFreeMemory = (Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunFreeMemory)) as RunFreeMemory);
            }
            catch (Exception e2)
            {
                throw new System.ArgumentException(String.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "FreeMemory", this.NameDll, e2.Message));
            }


            try
            {
                runFreeMemory(pMemory);
            }
            catch (Exception e1)
            {
                throw new System.ArgumentException(String.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "FreeMemory", this.NameDll, e1.Message));
            }
        }

        #region Обработчик сообщений


        /// <summary>
        /// Lets callers build an argument array inline: CreateParams(1, "a") returns { 1, "a" },
        /// ready to pass by ref to ExecuteMethod.
        /// </summary>
        public object[] CreateParams(params object[] Params)
        {
            return Params;
        }

        /// <summary>
        /// The order of the array follows the dictionary's enumeration order, which UnpackParams
        /// relies on to map the values back to their keys.
        /// </summary>
        protected object[] CreateParams(System.Collections.Generic.Dictionary<string, object> oParams)
        {
            // An empty dictionary yields an empty array, which reaches ExecuteMethod as a call
            // with no arguments.
            object[] Params = new object[oParams.Count()];

            int i = 0;
            foreach (var item in oParams)
            {
                Params[i] = oParams[item.Key];
                i++;
            }
            return Params;
        }

        /// <summary>
        /// Writes the values back by position, so Params must not be longer than the dictionary, or
        /// indexing oParamsKeys throws.
        /// </summary>
        protected void UnpackParams(System.Collections.Generic.Dictionary<string, object> oParams, object[] Params)
        {

            int i = 0;
            // The keys are copied to a list so they can be indexed by position, matching the order
            // used by CreateParams.
            var oParamsKeys = oParams.Keys.ToList();
            foreach (var item in Params)
            {
                // For example, with { "a": 1, "b": 2 } and Params { 5, 2 } after the call, "a"
                // becomes 5 and "b" stays 2.
                oParams[oParamsKeys[i]] = Params[i];
                i++;
            }
        }

        /// <summary>
        /// Passes named arguments through the by-ref overload and then copies every slot back into
        /// oParams, so values the method writes into its arguments show up in the caller's
        /// dictionary.
        /// </summary>
        public dynamic ExecuteMethod(DllManger.DllClass DllClass, string MethodName, System.Collections.Generic.Dictionary<string, object> oParams)
        {
            object[] Params = CreateParams(oParams);

            object Res = ExecuteMethod(DllClass, MethodName, ref Params);

            UnpackParams(oParams, Params);
            return Res;
        }

        /// <summary>
        /// Calls a method with no arguments using a fresh empty array; nothing is written back to
        /// the caller.
        /// </summary>
        public object ExecuteMethod(DllManger.DllClass DllClass, string MethodName)
        {
            object[] Params = new object[0];
            return ExecuteMethod(DllClass, MethodName, ref Params);
        }

        /// <summary>
        /// Wraps one argument in a single-element array; any value written back to that slot is not
        /// returned to the caller.
        /// </summary>
        public object ExecuteMethod(DllManger.DllClass DllClass, string MethodName, object Parameter)
        {
            object[] Params = new object[1] { Parameter };
            return ExecuteMethod(DllClass, MethodName, ref Params);
        }

        #endregion



        /// <summary>
        /// Asks the library's GetGuidClass export for the identifier string of ClassName in
        /// DllName, after an unconditional one-second pause on the calling thread. No lock is
        /// taken.
        /// </summary>
        public object GetGuidClass(string ClassName, string DllName)
        {
            Thread.Sleep(1000);

            IntPtr ptr = GetProcAddress(ptrDll, "GetGuidClass");
            if (ptr == IntPtr.Zero)
            {
                throw new System.ArgumentException(String.Format("Ошибка получения адреса функции '{0}' в dll '{1},", "GetGuidClass", NameDll));
            }


            RunGetGuidClass runGetGuidClass;
            try
            {
                runGetGuidClass = (Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunGetGuidClass)) as RunGetGuidClass);
            }
            catch (Exception e2)
            {
                throw new System.ArgumentException(String.Format("Ошибка маршалинга адреса функции '{0}' в dll '{1}, Error # {2}.", "GetGuidClass", NameDll, e2.Message));
            }


            IntPtr pRet;
            try
            {
                pRet = runGetGuidClass(ClassName, DllName);
            }
            catch (Exception e1)
            {

                throw new System.ArgumentException(String.Format("Ошибка вызова функции '{0}' в dll '{1}, Error # {2}.", "GetGuidClass", NameDll, e1.Message));

            }
            // The pointer is read as a UTF-16 string; Marshal.PtrToStringUni returns null for a
            // zero pointer, and the buffer is not passed to FreeMemory here.
            return Marshal.PtrToStringUni(pRet);





        }

        /// <summary>
        /// Finds the unit that owns the given DllClass by scanning every entry of
        /// Global.UnitManager.Units and returns the first match, or null when none matches.
        /// </summary>
        public Unit GetUnit(DllManger.DllClass DllClass)
        {
            foreach (var unit in Global.UnitManager.Units)
            {
                // IsSubclassOf is strict, so a unit whose exact runtime type is Unit1c is skipped;
                // only types derived from it are compared.
                if (unit.Value.GetType().IsSubclassOf(typeof(Unit1c)))
                {
                    if (((Unit1c)unit.Value).DllClass == DllClass)
                        return unit.Value;
                }
            }
            return null;
        }
    }
}

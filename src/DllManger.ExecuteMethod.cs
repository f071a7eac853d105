/*
 * Invokes one named method on a native driver object by resolving the library's exported
 * CallAsFunc entry and calling it with native copies of the return slot and the parameter array.
 * The flow is to log the call, lock on the driver object, convert the values with
 * tVariantSetValue, call the driver and possibly retry under a paired English or Russian method
 * name, then read the values back and free them with tVariantGetValue and FreetVariant. The list
 * autoClear is shared by every conversion call in one invocation. The driver's integer result
 * picks between returning the value, returning null and throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace NordeTo
{
    public partial class DllManger : IDisposable
    {
        /// <summary>
        /// Calls one method of a native driver object through its exported CallAsFunc entry.
        /// Parameters is passed by ref because the driver may write back into the array, and the
        /// caller sees the updated values after the call.
        /// </summary>
        public unsafe object ExecuteMethod(DllClass DllClass, string MethodName, ref object[] Parameters)
        {
                        // RetValue is what the caller gets back. ResRetValue holds the value read
                        // in the finally block, which is used only when the driver reports 0.
                        object RetValue = default(object);
            object ResRetValue = null;
            // Each row pairs an English method name with a Russian one. The search below accepts
            // either column, and the first matching row wins, so a name listed twice always
            // resolves to the same partner.
            string[][] dublDriversMethods =
{
                new string[]{"GetVersion", "ПолучитьНомерВерсии" },
                new string[]{ "GetDescription", "ПолучитьОписание"},
                new string[]{"GetLastError", "ПолучитьОшибку"},
                new string[]{ "GetParameters", "ПолучитьПараметры"},
                new string[]{ "SetParameter", "УстановитьПараметр" },
                new string[]{ "Open", "Подключить" },
                new string[]{"Close", "Отключить" },
                new string[]{"DeviceTest", "ТестУстройства" },
                new string[]{"GetAdditionalActions", "ПолучитьДополнительныеДействия" },
                new string[]{ "DoAdditionalAction", "ВыполнитьДополнительноеДействие" },
                new string[]{ "OpenShift", "ОткрытьСмену" },
                new string[]{"OpenCheck", "ОткрытьЧек" },
                new string[]{"PrintFiscalString", "НапечататьФискСтроку" },
                new string[]{"PrintNonFiscalString", "НапечататьНефискСтроку" },
                new string[]{"PrintBarCode", "НапечататьШтрихКод" },
                new string[]{"CloseCheck", "ЗакрытьЧек" },
                new string[]{"CancelCheck", "ОтменитьЧек" },
                new string[]{"CashInOutcome", "НапечататьЧекВнесенияВыемки" },
                new string[]{"PrintXReport", "НапечататьОтчетБезГашения" },
                new string[]{"PrintZReport", "НапечататьОтчетСГашением" },
                new string[]{"OpenCashDrawer", "ОткрытьДенежныйЯщик" },
                new string[]{"GetLineLength", "ПолучитьШиринуСтроки" },
                new string[]{"GetDataKKT", "ПолучитьПараметрыККТ" },
                new string[]{"OperationFN", "ОперацияФН" },
                new string[]{"ProcessCheck", "СформироватьЧек" },
                new string[]{"ProcessCorrectionCheck", "СформироватьЧекКоррекции" },
                new string[]{"PrintTextDocument", "НапечататьТекстовыйДокумент" },
                new string[]{"GetCurrentStatus", "ПолучитьТекущееСостояние" },
                new string[]{"ReportCurrentStatusOfSettlements", "ОтчетОТекущемСостоянииРасчетов" },
                new string[]{"PrintTextDocument", "НапечататьТекстовыйДокумент" },
                new string[]{"InitializePrinter", "ИнициализацияПринтера" },
                new string[]{"PrintLabels", "ПечатьЭтикеток" },
                new string[]{"Calibrate", "УстановитьВесТары" },
                new string[]{"GetWeight", "ПолучитьВес" },
                new string[]{"UploadGoods", "ВыгрузитьТовары" },
                new string[]{"ClearGoods", "ОчиститьТовары" },
                new string[]{"StringOutputOnCustomerDisplay", "ВывестиСтрокуНаДисплейПокупателя" },
                new string[]{"ClearCustomerDisplay", "ОчиститьДисплейПокупателя" },
                new string[]{"GetOutputOptions", "ПолучитьПараметрыВывода" },
                new string[]{"PayByPaymentCard", "ОплатитьПлатежнойКартой" },
                new string[]{"ReturnPaymentByPaymentCard", "ВернутьПлатежПоПлатежнойКарте" },
                new string[]{"CancelPaymentByPaymentCard", "ОтменитьПлатежПоПлатежнойКарте" },
                new string[]{"AuthorisationByPaymentCard", "ПреавторизацияПоПлатежнойКарте" },
                new string[]{"AuthConfirmationByPaymentCard", "ЗавершитьПреавторизациюПоПлатежнойКарте" },
                new string[]{"CancelAuthorisationByPaymentCard", "ОтменитьПреавторизациюПоПлатежнойКарте" },
                new string[]{"EmergencyReversal", "АварийнаяОтменаОперации" },
                new string[]{"Settlement", "ИтогиДняПоКартам" },
                new string[]{"PrintSlipOnTerminal", "ПечатьКвитанцийНаТерминале" },
                new string[]{"UploadTable", "ВыгрузитьТаблицу" },
                new string[]{"DownloadTable", "ЗагрузитьТаблицу" },
                new string[]{"ClearTable", "ОчиститьТаблицу" },
};
            // Logging happens only when GetUnit finds a unit for this driver object. With no unit,
            // the call still runs but nothing is recorded.
            Unit unit = GetUnit(DllClass);
            if (unit != null)
            {
                unit.NetLogs.AppendLine($"< function {MethodName} () :");
                // Each argument is logged as its type name and its ToString text. For example, the
                // int 5 is written as - Int32 : "5", and a null entry as - null : null.
                foreach (var i in Parameters)
                {
                    if (i == null) unit.NetLogs.AppendLine("- null : null");
                    else unit.NetLogs.AppendLine("- " + i.GetType().Name + " : \"" + i.ToString() + "\"");
                }
            }
            // Concurrent calls on the same DllClass instance wait here for each other, so two
            // threads never pass one driver object's native pointers at the same time.
            lock (DllClass)
            {
                // The entry point is looked up again on every call. A missing export is reported
                // as an ArgumentException before any native memory is allocated.
                IntPtr ptr = GetProcAddress(ptrDll, "CallAsFunc");
                if (ptr == IntPtr.Zero) {
                    throw new ArgumentException(
                        $"Ошибка получения адреса функции '{"CallAsFunc"}' в dll '{NameDll},");
                }
                RunCallAsFunc deleg;
                try {
                    deleg = Marshal.GetDelegateForFunctionPointer(ptr, typeof(RunCallAsFunc)) as RunCallAsFunc;
                } catch (Exception ex) {
                    throw new ArgumentException(
                        $"Ошибка маршалинга адреса функции '{"CallAsFunc"}' в dll '{NameDll}, Error # {ex.Message}.");
                }

                // Both tVariantSetValue calls and both tVariantGetValue calls receive this same
                // list, so every conversion in one invocation shares it.
                List<IntPtr> autoClear = new List<IntPtr>();
                var RetPtr = tVariantSetValue(null, autoClear, IntPtr.Zero, -1);
                // The driver receives the address of the local RetPtr, not RetPtr itself. Any
                // pointer the driver stores through that address is what the finally block later
                // reads and frees, and the same holds for ParametersPtr.
                var PtrRetPtr = new IntPtr(&RetPtr);
                var ParametersPtr = tVariantSetValue(Parameters, autoClear, IntPtr.Zero, -1);
                var PtrParametersPtr = new IntPtr(&ParametersPtr);
                int res;
                
                try {
                    // The argument count comes from the managed array, so it must match the number
                    // of values converted into ParametersPtr.
                    res = deleg(new IntPtr(DllClass.PtrClass), MethodName, PtrRetPtr, PtrParametersPtr, Parameters.Count());
                    // A result of 1 makes the code retry once under the paired name. For example,
                    // "Open" is retried as "Подключить", and "Отключить" is retried as "Close".
                    if (res == 1) {
                        string altName = "";
                        foreach (var i in dublDriversMethods) {
                            if (i[0] == MethodName) {
                                altName = i[1];
                                break;
                            }
                            if (i[1] == MethodName) {
                                altName = i[0];
                                break;
                            }
                        }
                        // altName stays empty when the name is in neither column. In that case res
                        // remains 1 and the call ends with a null result.
                        if (altName != "") {
                            res = deleg(new IntPtr(DllClass.PtrClass), altName, PtrRetPtr, PtrParametersPtr, Parameters.Count());
                        }
                    }
                } 
                catch (Exception ex)
                {
                    // An exception thrown while calling the driver is rethrown as an
                    // ArgumentException that carries only the original message. The finally block
                    // still runs before it leaves the method.
                    throw new ArgumentException($"Ошибка вызова функции '{"CallAsFunc"}' в dll '{NameDll}, Error # {ex.Message}.");
                }
                finally {
                    // Read-back and release run even when the call throws, so driver output is
                    // copied into Parameters and the native memory is freed on every path. The
                    // parameter array is passed in as the template that the values are read into.
                    Parameters = (object[])tVariantGetValue(ParametersPtr, autoClear, true, Parameters);
                    // The return value is read with a null template, unlike the parameters, which
                    // are read into the caller's array.
                    ResRetValue = tVariantGetValue(RetPtr, autoClear, true, null);
                    FreetVariant(RetPtr);
                    FreetVariant(ParametersPtr);
                }

                // Only a result of 0 hands the driver's return value back to the caller. The value
                // read for any other result is dropped.
                if (res == 0) {
                    RetValue = ResRetValue;
                } else if (res == 1) {
                    // Reaching this branch means the retry also returned 1, or no alternate name
                    // existed.
                    RetValue = null;
                } else if (res == 2) {
                    // A result of 2 throws, but only after the finally block has already copied
                    // the driver's output into Parameters. The caller's array is therefore updated
                    // even on this failure.
                    throw new ArgumentException(
                        $"Не правильное количество параметров в методе '{MethodName}' в dll '{NameDll},");
                } else {
                    // Every other result, such as 3 or -1, also yields null without raising an
                    // error.
                    RetValue = null;
                }

                if (unit != null)
                {
                    if (RetValue == null) unit.NetLogs.AppendLine("> return: null");
                    else unit.NetLogs.AppendLine("> return: " + RetValue.GetType().Name + " : \"" + RetValue.ToString() + "\"");
                    // Logging the parameters again after the call shows any values the driver
                    // wrote back, in the same format as the input log.
                    foreach (var i in Parameters)
                    {
                        if (i == null) unit.NetLogs.AppendLine("- null : null");
                        else unit.NetLogs.AppendLine("- " + i.GetType().Name + " : \"" + i.ToString() + "\"");
                    }
                }

                // The return is inside the lock, so the lock is released only after logging and
                // read-back have finished.
                return RetValue;
            }
        }
    }
}

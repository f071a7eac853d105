/*
 * Sends cash-register commands to a driver through DllManger, turning each command into a series
 * of named driver calls. Every command method except GetDataKKT runs in the same order:
 * WriteParametsToUnits, an opening call that returns the device identifier in a by-ref array, the
 * operation's own calls keyed by that DeviceID, then Close. Data goes in and out through
 * dictionaries: output entries are seeded with 0 and read back after the call. After each call
 * CheckError decides whether to stop, and RezultCommand.Status is set to Ok only when the method
 * reaches its end. The print width is cached in Kkm.PrintingWidth, which RegisterCheck reads and
 * GetLineLength refreshes.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Linq;
using static NordeTo.Global;
using Microsoft.CSharp.RuntimeBinder;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace NordeTo
{
	/// <summary> работа с драйвером 1с </summary>
	public class Kkm_1c : Unit1c
	{
		/// <summary>
		/// Passes the settings and unit number straight to the base unit and adds no state of its
		/// own.
		/// </summary>
		public Kkm_1c(DeviceSettings SettDr, int NumUnit) : base(SettDr, NumUnit) { }

		/// <summary> инициализация оборудования </summary>
		/// <param name="FullInit"> полная инициализация со сбросом предыдущих настроек </param>
		/// <param name="Program"> включить или отключить режим программирования </param>
		/// <returns></returns>
		public override bool InitDevice(bool FullInit = false, bool Program = false)
		{
			if (IsInit) return true;  //если устройство уже инициализировано, то выходим с положительным результатом
			// The base result is ignored here. Readiness is decided only by the
			// driver-installation check that follows.
			base.InitDevice(FullInit, Program);
			// IsInit stays false on this path, so the next call repeats the whole check instead of
			// taking the early return.
			if (UnitIntegrationLibrary && !UnitMainDriverInstalled) return false;//если устройтсво работает через АТОЛ 10 и он не установлен, то выходим с негативным результатом

			IsInit = true; //если проверка пройдена, то значит устройство внутри готово к работе
			return true;
		}

		/// <summary> роспечатать чек кассы </summary>
		/// <param name="DataCommand"> структура команды </param>
		/// <param name="RezultCommand"> структура результатов команды </param>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization), Obfuscation(Feature = "virtualization", Exclude = false)]
		public override void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			// Fiscal checks are limited to Sale and Return. Non-fiscal checks pass with any type.
			// On refusal only Error is set, and Status is left unchanged.
			if (DataCommand.IsFiscalCheck && DataCommand.TypeCheck != Kkm.TypeCheckEnum.Sale && DataCommand.TypeCheck != Kkm.TypeCheckEnum.Return) { Error = "Данный тип чека не поддерживается на этом типе оборудования."; return; }//проверка на поддерживаемые типы документов
			WriteParametsToUnits();

			// The one-element array is passed by ref. The driver puts the device identifier in
			// slot 0, and every later call in this method uses it.
			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			// When CheckError reports a failure, the method returns at once. The steps after that
			// point, including Close, do not run.
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			// The width is queried only while it is still 0. After the first successful query the
			// cached value is reused by later checks and by GetLineLength.
			if (Kkm.PrintingWidth == 0)
			{
				//устанавливаем ширину строки для шрифта по умолчанию
				Dictionary<string, dynamic> DataOut1 = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
														{ "LineLength",0 } };
				Result = DllManger.ExecuteMethod(DllClass, "GetLineLength", DataOut1);
				if (CheckError(Result, RezultCommand, "Ошибка получения ширины строки")) return;
				// The driver writes the width back into the dictionary entry seeded with 0. For
				// example, a reply of 48 makes every later text line get formatted to 48
				// characters.
				Kkm.PrintingWidth = (int)DataOut1["LineLength"];
			}

			// CheckNumber and SessionNumber are placeholders that the driver fills in.
			// IsReturnCheck is true only for TypeCheck Return, so a fiscal Sale opens as a sale
			// check.
			Dictionary<string, dynamic> DataOut = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
														{ "IsFiscalCheck", DataCommand.IsFiscalCheck },
														{ "IsReturnCheck", DataCommand.TypeCheck == Kkm.TypeCheckEnum.Return },
														{ "CancelOpenedCheck",DataCommand.CancelOpenedCheck },
														{ "CheckNumber",0 },
														{ "SessionNumber",0 } 	};
			Result = DllManger.ExecuteMethod(DllClass, "OpenCheck", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка открытия чека")) return;
			// The driver values are copied into the result right after the check opens. They are
			// kept even if a later step fails.
			RezultCommand.CheckNumber = (int)DataOut["CheckNumber"];
			RezultCommand.SessionNumber = (int)DataOut["SessionNumber"];

			// Runs before any line is sent, with this unit and all three flags false, so it sees
			// the command before its strings are printed.
			ComDevice.PostCheck(DataCommand, this, false, false, false);

			// Each line can carry up to three parts: text, a fiscal registration and a barcode.
			// They are sent in that order. Null entries in the list are skipped.
			foreach (DataCommand.CheckString CheckString in DataCommand.CheckStrings)
			{
				if (CheckString != null)
				{
					// Text is printed only when printing is enabled and the line has a PrintText.
					if (!DataCommand.NotPrint && CheckString.PrintText != null)
					if (!DataCommand.NotPrint)
					{
						// The text goes through GetPrintString with the cached width, so it is
						// formatted to the device line length before it is sent.
						DataOut = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
                                                        { "TextString", GetPrintString(CheckString.PrintText.Text, Kkm.PrintingWidth) } };
						Result = DllManger.ExecuteMethod(DllClass, "PrintNonFiscalString", DataOut);
						if (CheckError(Result, RezultCommand, "Ошибка печати не фискальной строки")) return;
					}

					// Registrations are sent only for fiscal checks. Lines with no Register or
					// with Quantity 0 print nothing fiscal, so a zero-quantity item is left out of
					// the totals.
					if (DataCommand.IsFiscalCheck)
						if (CheckString.Register != null && CheckString.Register.Quantity != 0)
						{
							// All numeric fields are cast to double before they go to the driver.
							// Name and Department pass through unchanged.
							DataOut = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
															{ "Name", CheckString.Register.Name },
															{ "Quantity", (double)CheckString.Register.Quantity},
															{ "Price", (double)CheckString.Register.Price },
															{ "Amount", (double)CheckString.Register.Amount },
															{ "Department", CheckString.Register.Department },
															{ "Tax", (double)CheckString.Register.Tax } };
							Result = DllManger.ExecuteMethod(DllClass, "PrintFiscalString", DataOut);
							if (CheckError(Result, RezultCommand, "Ошибка печати фискальной строки")) return;
						}

					// A barcode is sent only when printing is enabled and BarcodeType is not
					// empty. A barcode with an empty type is skipped without an error.
					if (!DataCommand.NotPrint && CheckString.BarCode != null && CheckString.BarCode.BarcodeType != "")
					{
						DataOut = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
														{ "BarcodeType", CheckString.BarCode.BarcodeType },
														{ "Barcode", CheckString.BarCode.Barcode } };
						Result = DllManger.ExecuteMethod(DllClass, "PrintBarCode", DataOut);
						if (CheckError(Result, RezultCommand, "Ошибка печати штрих-кода")) return;
					}
				}
			}

			// The four payment amounts are mapped one to one: Cash to Cash, and CashLessType1, 2
			// and 3 to PayByCard, PayByCredit and PayByCertificate.
			DataOut = new Dictionary<string, dynamic>() { { "DeviceID", this.DeviceID },
														{ "Cash", (double)DataCommand.Cash },
														{ "PayByCard", (double)DataCommand.CashLessType1 },
														{ "PayByCredit", (double)DataCommand.CashLessType2 },
														{ "PayByCertificate", (double)DataCommand.CashLessType3 } };
			Result = DllManger.ExecuteMethod(DllClass, "CloseCheck", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка закрытия чека")) return;
			// Close takes the identifier directly, not in a dictionary. Its result is not passed
			// to CheckError, so Ok follows a successful CloseCheck.
			Result = DllManger.ExecuteMethod(DllClass, "Close", this.DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> открыть смену </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			// Writes the unit settings before the device is opened, as in every other command.
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID } };

			// Needs only the device identifier. The outcome shows up only through CheckError and
			// Status.
			Result = DllManger.ExecuteMethod(DllClass, "OpenShift", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка открытия смены")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> закрыть смену </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false)
		{
			// ClearText is not used. Closing a shift here always runs the same sequence.
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID } };

			//у 1с нет команды закрытия смены
			//вместо этого, отправляем комнаду печати z отчета
			Result = DllManger.ExecuteMethod(DllClass, "PrintZReport", DataOut);
			// If the Z report fails, the method returns before Close, and Status stays as it was.
			if (CheckError(Result, RezultCommand, "Ошибка печати Z отчета")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> распечатать XReportBase </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			// This method opens the device with the driver method named "Подключить" rather than
			// Open, but reads the identifier from Param[0] in the same way.
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Подключить", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return; 
			this.DeviceID = Param[0];

			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID }};

			//у 1с нет команды печати X отчета
			//вместо этого, отправляем комнаду напечатать отчет без гашения
			Result = DllManger.ExecuteMethod(DllClass, "НапечататьОтчетБезГашения", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка печати X отчета")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> открыть денежный ящик </summary>
		/// <param name="DataCommand">структура входящей команды</param>
		/// <param name="RezultCommand">структура исходящей команды</param>
		public override void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			// Drawer opening has no parameters beyond the device identifier.
			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID } };

			Result = DllManger.ExecuteMethod(DllClass, "OpenCashDrawer", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка открытия денежного ящика")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> внесение денег в кассу </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			// The amount is sent as given. A positive value marks a deposit for CashInOutcome,
			// which PaymentCash shares.
			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID },
															{ "Amount", (double)DataCommand.Amount } };

			Result = DllManger.ExecuteMethod(DllClass, "CashInOutcome", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка печати чека внесения")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> выплата денег из кассы </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			// The amount is negated before the cast, so a payout of 500 reaches CashInOutcome as
			// -500.0. The sign alone tells the shared driver call to withdraw rather than deposit.
			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID },
															{ "Amount", (double)-DataCommand.Amount } };

			Result = DllManger.ExecuteMethod(DllClass, "CashInOutcome", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка печати чека выемки")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> получить ширину строки печати </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		public override void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();

			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			// LineLength is seeded with 0 and overwritten by the driver.
			Dictionary<string, dynamic> DataOut = new Dictionary<string, dynamic>() { { "DeviceID", DeviceID },
                                                                                    { "LineLength", 0 } };
			Result = DllManger.ExecuteMethod(DllClass, "GetLineLength", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка получения ширины строки")) return;
			// The width goes into the result and is then cached in Kkm.PrintingWidth. Later checks
			// use this value instead of querying the driver again.
			RezultCommand.LineLength = (int)DataOut["LineLength"];

			Kkm.PrintingWidth = RezultCommand.LineLength;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

		/// <summary> запрос данных ККТ </summary>
		/// <param name="DataCommand"> структура входящей команды </param>
		/// <param name="RezultCommand"> структура исходящей команды </param>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
		public override void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			// Settings are written first so that the base implementation runs against this unit's
			// current parameters.
			WriteParametsToUnits();
			base.GetDataKKT(DataCommand, RezultCommand);
		}

		/// <summary> роспечатать документ </summary>
		/// <param name="DataCommand"> структура команды </param>
		/// <param name="RezultCommand"> структура результатов команды </param>
		[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization), Obfuscation(Feature = "virtualization", Exclude = false)]
		public override void PrintDocument(DataCommand DataCommand, RezultCommandKKm RezultCommand)
		{
			WriteParametsToUnits();
			dynamic[] Param = new dynamic[] { "" };
			dynamic Result = DllManger.ExecuteMethod(DllClass, "Open", ref Param);
			if (CheckError(Result, RezultCommand, "Ошибка открытия устройства")) return;
			this.DeviceID = Param[0];

			Dictionary<string, object> DataOut = new Dictionary<string, object>() { { "DeviceID", DeviceID } };
			// Opens a non-fiscal document, not a check. No fiscal registration or payment is sent
			// in this flow.
			Result = DllManger.ExecuteMethod(DllClass, "OpenDocument", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка открытия чека")) return;

			// Called the same way as in RegisterCheck, before any document lines are printed.
			ComDevice.PostCheck(DataCommand, this, false, false, false);

			foreach (DataCommand.CheckString CheckString in DataCommand.CheckStrings)
			{
				if (CheckString != null)
				{
					if (!DataCommand.NotPrint && CheckString.PrintText != null)
					if (!DataCommand.NotPrint)
					{
						// Unlike RegisterCheck, the text is sent as is, without formatting to
						// Kkm.PrintingWidth, and goes to PrintString.
						DataOut = new Dictionary<string, object>() { { "DeviceID", this.DeviceID },
														{ "TextString", CheckString.PrintText.Text } };
						Result = DllManger.ExecuteMethod(DllClass, "PrintString", DataOut);
						if (CheckError(Result, RezultCommand, "Ошибка печати не фискальной строки")) return;
					}
					// Same barcode rule as in checks: printing must be enabled and the type must
					// not be empty.
					if (!DataCommand.NotPrint && CheckString.BarCode != null && CheckString.BarCode.BarcodeType != "")
					{
						DataOut = new Dictionary<string, object>() { { "DeviceID", this.DeviceID },
                                                        { "BarcodeType", CheckString.BarCode.BarcodeType },
                                                        { "Barcode", CheckString.BarCode.Barcode } };
						Result = DllManger.ExecuteMethod(DllClass, "PrintBarCode", DataOut);
						if (CheckError(Result, RezultCommand, "Ошибка печати штрих-кода")) return;
					}
				}
			}

			DataOut = new Dictionary<string, object>() { { "DeviceID", this.DeviceID } };
			// CloseDocument takes only the identifier. A failure here skips Close and leaves
			// Status unset.
			Result = DllManger.ExecuteMethod(DllClass, "CloseDocument", DataOut);
			if (CheckError(Result, RezultCommand, "Ошибка закрытия чека")) return;

			Result = DllManger.ExecuteMethod(DllClass, "Close", DeviceID);
			RezultCommand.Status = ExecuteStatus.Ok;
		}

	}
}

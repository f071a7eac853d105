/*
 * Defines the request and result objects passed between callers and device classes, plus the
 * fiscal register state. One DataCommand shape serves every device kind, so a given command fills
 * only the fields its handler reads and leaves the rest at their defaults. ExecuteCommand creates
 * the result subclass named by the handler's second parameter, copies IdCommand, NumDevice and
 * RunComPort into it and settles its Status as Ok or Error. KkmInfo is partial; one instance lives
 * in each Unit as Kkm and GetDataKKT hands it out.
 */
using System;
using System.Collections.Generic;

namespace NordeTo
{
    public partial class Unit
    {
        /// <summary>
        /// Explicit values pin each status to a fixed number even if members are reordered; Ok is
        /// 0, so it is also what an unset ExecuteStatus field holds.
        /// </summary>
        public enum ExecuteStatus
        {
            Ok = 0,
            /// <summary>
            /// ExecuteCommand stores Run before calling a handler and, if it is still Run
            /// afterwards, replaces it with Ok or Error, so a result returned by ExecuteCommand
            /// never ends as Run.
            /// </summary>
            Run = 1,
            Error = 2
        }

        /// <summary>
        /// Статус выполнения команды, как его сравнивают с RezultCommand.Status
        /// </summary>
        public static class StatusCommand
        {
            /// <summary>
            /// Completed is just another name for Ok, so comparing Status with either gives the
            /// same answer.
            /// </summary>
            public const ExecuteStatus Completed = ExecuteStatus.Ok;
        }

        /// <summary>
        /// Команда устройству (тело запроса JSON)
        /// </summary>
        public class DataCommand
        {
            /// <summary>
            /// Names the handler method ExecuteCommand calls by reflection; the six pay-terminal
            /// names and GetCodeCard are mapped to other methods there first, and an unmatched name
            /// yields an unknown-command error.
            /// </summary>
            public string Command = "";
            /// <summary>
            /// Copied unchanged into the result's IdCommand by ExecuteCommand.
            /// </summary>
            public string IdCommand = "";
            /// <summary>
            /// Copied into the result and, in GetDataCheck, matched against each logged result's
            /// NumDevice, so a check with the same number from another device is not found.
            /// </summary>
            public int NumDevice = 0;
            public string UnitPassword = "";
            public string KeySubLicensing = "";
            public string IP_client = "";
            public int Timeout = 60;
            /// <summary>
            /// Copied into the result's RunComPort by ExecuteCommand.
            /// </summary>
            public bool RunComPort = true;
            public bool IsGood = true;

            // Чек
            public bool IsFiscalCheck = true;
            /// <summary>
            /// Compared with Kkm.TypeCheckEnum values, where 0 is Sale and 1 is Return; 0 is also
            /// the default.
            /// </summary>
            public int TypeCheck = 0;
            public bool NotPrint = false;
            /// <summary>
            /// GetDataCheck prints this many non-fiscal copies; the default 0, or any negative
            /// number, prints none and only confirms the check is in the log.
            /// </summary>
            public int NumberCopies = 0;
            public bool CancelOpenedCheck = false;
            public string CashierName = "";
            public string CashierVATIN = "";
            public string ClientAddress = "";
            public string ClientInfo = "";
            public string ClientINN = "";
            public string SenderEmail = "";
            public string PlaceMarket = "";
            public string TaxVariant = "";
            /// <summary>
            /// Nullable, so a missing sign stays null and is told apart from a sign of 0; the same
            /// holds for the nullable fields of Register.
            /// </summary>
            public int? AgentSign = null;
            public AgentDataType AgentData = null;
            public PurveyorDataType PurveyorData = null;
            public string AdditionalAttribute = "";
            public UserAttributeType UserAttribute = null;
            /// <summary>
            /// Null by default, while CheckProps below starts as an empty list, so code reading
            /// AdditionalProps has to allow for null.
            /// </summary>
            public List<AdditionalProp> AdditionalProps = null;
            public List<CheckProp> CheckProps = new List<CheckProp>();
            /// <summary>
            /// Starts as an empty array so a command without lines can still be enumerated;
            /// GetDataCheck also skips null entries inside it.
            /// </summary>
            public CheckString[] CheckStrings = new CheckString[0];
            public bool Sound = false;
            /// <summary>
            /// The check number GetDataCheck searches for: compared with the logged CheckNumber,
            /// which is a long, and printed in each copy's header.
            /// </summary>
            public int FiscalNumber = 0;

            /// <summary>
            /// Not part of GetDataCheck's copy total, which adds the eight payment fields below;
            /// for example Cash 100 and ElectronicPayment 50 print ИТОГ: 150.
            /// </summary>
            public decimal Amount = 0;
            public decimal Cash = 0;
            public decimal ElectronicPayment = 0;
            public decimal CashLessType1 = 0;
            public decimal CashLessType2 = 0;
            public decimal CashLessType3 = 0;
            public decimal AdvancePayment = 0;
            public decimal Credit = 0;
            public decimal CashProvision = 0;

            // Чек коррекции
            public int CorrectionType = 0;
            /// <summary>
            /// Null means no base date was given; a plain DateTime would instead read as
            /// DateTime.MinValue.
            /// </summary>
            public DateTime? CorrectionBaseDate = null;
            public string CorrectionBaseName = "";
            public string CorrectionBaseNumber = "";
            public decimal SumTax18 = 0;
            public decimal SumTax10 = 0;
            public decimal SumTax0 = 0;
            public decimal SumTaxNone = 0;
            public decimal SumTax118 = 0;
            public decimal SumTax110 = 0;
            public decimal SumTax20 = 0;
            public decimal SumTax120 = 0;

            // Регистрация ККТ
            public TypeRegKkmOfd RegKkmOfd = null;

            // Эквайринг
            public string CardNumber = "";
            public string ReceiptNumber = "";
            public string RRNCode = "";
            public string AuthorizationCode = "";

            // Весы, дисплей, ТСД, этикетки
            public decimal TareWeight = 0;
            public string Strings = "";
            public bool FullLoad = false;
            public bool IsXML = false;
            public string XML = "";
            /// <summary>
            /// Like UploadGoods, Labels and LabelFormattings below, this list is null when the
            /// request omits it, unlike the empty CheckStrings.
            /// </summary>
            public List<GoodsRecord> GoodsTable = null;
            public List<GoodsScales> UploadGoods = null;
            public List<Label> Labels = null;
            public Formattings LabelFormattings = null;
            public string PackageStatus = "";
            public string AdditionalActions = "";

            /// <summary>
            /// GetDataCheck prefers Register over PrintText when both are set and drops a line with
            /// neither, such as one holding only a barcode or image.
            /// </summary>
            public class CheckString
            {
                public PrintString PrintText = null;
                public Register Register = null;
                public PrintBarcode BarCode = null;
                public PrintImage PrintImage = null;
            }

            public class PrintString
            {
                public string Text = "";
                public int Font = 0;
                public int Intensity = 0;
            }

            public class Register
            {
                public string Name = "";
                public decimal Quantity = 0;
                public decimal Price = 0;
                public decimal Amount = 0;
                public int Department = 0;
                /// <summary>
                /// The -1 default differs from a rate of 0, so an unset Tax can be told apart from
                /// a zero one.
                /// </summary>
                public decimal Tax = -1;
                public string EAN13 = "";
                public int? SignMethodCalculation = null;
                public int? SignCalculationObject = null;
                public string MeasurementUnit = "";
                public string CountryOfOrigin = "";
                public string CustomsDeclaration = "";
                public decimal? ExciseAmount = null;
                public string AdditionalAttribute = "";
                public int? AgentSign = null;
                public AgentDataType AgentData = null;
                public PurveyorDataType PurveyorData = null;
                public GoodCodeDataType GoodCodeData = null;
                // Скидка строки и ее подпись, которые драйвер печатает отдельно (StarRus.SplitRegisterString)
                public decimal Skidka = 0;
                public string StSkidka = "";
            }

            public class GoodCodeDataType
            {
                public string MarkingCodeBase64 = "";
            }

            public class AgentDataType
            {
                public string PayingAgentOperation = "";
                public string PayingAgentPhone = "";
                public string ReceivePaymentsOperatorPhone = "";
                public string MoneyTransferOperatorPhone = "";
                public string MoneyTransferOperatorName = "";
                public string MoneyTransferOperatorAddress = "";
                public string MoneyTransferOperatorVATIN = "";
            }

            public class PurveyorDataType
            {
                public string PurveyorPhone = "";
                public string PurveyorName = "";
                public string PurveyorVATIN = "";
            }

            public class UserAttributeType
            {
                public string Name = "";
                public string Value = "";
            }

            public class PrintBarcode
            {
                public string BarcodeType = "";
                public string Barcode = "";
            }

            public class PrintImage
            {
                public string Image = "";
            }

            public class AdditionalProp
            {
                public bool Print = false;
                public bool PrintInHeader = false;
                public int Teg = 0;
                public string NameProp = "";
                public string Prop = "";
            }

            public class CheckProp
            {
                public bool Print = false;
                public bool PrintInHeader = false;
                public int Teg = 0;
                public string Prop = "";
            }

            public class TypeRegKkmOfd
            {
                public string Command = "";
                public string NameOrganization = "";
                public string InnOrganization = "";
                public string AddressSettle = "";
                public string PlaceSettle = "";
                public string TaxVariant = "";
                public string RegNumber = "";
                public string SignOfAgent = "";
                public string NameOFD = "";
                public string UrlOfd = "";
                public string InnOfd = "";
                public string UrlServerOfd = "";
                public string PortServerOfd = "";
                public string SenderEmail = "";
                public string AutomaticNumber = "";
                public bool AutomaticMode = false;
                public bool EncryptionMode = false;
                public bool OfflineMode = false;
                public bool ServiceMode = false;
                public bool BSOMode = false;
                public bool InternetMode = false;
                public bool PrinterAutomatic = false;
                public bool SignOfGambling = false;
                public bool SignOfLottery = false;
                public bool SaleExcisableGoods = false;
            }

            public class GoodsRecord
            {
                public string BarCode = "";
                public string Name = "";
                public string Article = "";
                public string UnitOfMeasurement = "";
                public string CharacteristicOfNomenclature = "";
                public string SeriesOfNomenclature = "";
                public string Quality = "";
                public decimal Price = 0;
                public decimal Quantity = 0;
            }

            public class Label
            {
                public int Quantity = 1;
                /// <summary>
                /// Starts as an empty list, so a label with no fields can be enumerated without a
                /// null check.
                /// </summary>
                public List<Field> Fields = new List<Field>();

                public class Field
                {
                    public string FieldName = "";
                    public string Type = "";
                    public string Value = "";
                }
            }

            public class Formattings
            {
                public int Width = 0;
                public int Height = 0;
                public List<Field> Fields = new List<Field>();

                // Элемент макета этикетки: поля с значением по умолчанию (0, "", false) в XML не выводятся
                public class Field
                {
                    public string FieldName = "";
                    public string Type = "";
                    /// <summary>
                    /// Typed object, so after JSON deserialization it holds whatever Newtonsoft
                    /// makes of the value: typically a string, number or bool, or a JToken for
                    /// arrays and objects.
                    /// </summary>
                    public object Value = null;
                    public int X = 0;
                    public int Y = 0;
                    public int Width = 0;
                    public int Height = 0;
                    public string Align = "";
                    public string VAlign = "";
                    public bool Border = false;
                    public int BorderWidth = 0;
                    public string BorderStyle = "";
                    public bool Multiline = false;
                    public string TypeBarCode = "";
                    public bool PrintHRI = false;
                    public bool CheckSymbol = false;
                }
            }

            // Товар для весов с печатью этикеток: каждое поле - атрибут записи выгрузки
            public class GoodsScales
            {
                public int PLU = 0;
                public string Code = "";
                public string Name = "";
                public string Description = "";
                public decimal Price = 0;
                public int ShelfLife = 0;
            }
        }

        /// <summary>
        /// Результат команды
        /// </summary>
        public class RezultCommand
        {
            public string Command = "";
            public string IdCommand = "";
            public int NumDevice = 0;
            public bool RunComPort = true;
            public string Error = "";
            public string Warning = "";
            /// <summary>
            /// Starts as Ok; ExecuteCommand overwrites it with Run, but a result built directly,
            /// like GetDataCheck's copy results, counts as success unless the called method sets
            /// Error.
            /// </summary>
            public ExecuteStatus Status = ExecuteStatus.Ok;
        }

        public class RezultCommandKKm : RezultCommand
        {
            /// <summary>
            /// Long, while DataCommand.FiscalNumber is int; GetDataCheck compares the two by
            /// widening the int.
            /// </summary>
            public long CheckNumber = 0;
            public int SessionNumber = 0;
            public int SessionCheckNumber = 0;
            public int LineLength = 0;
            public string QRCode = "";
            /// <summary>
            /// GetDataKKT points this at the unit's own Kkm object, not a copy, so both see later
            /// changes.
            /// </summary>
            public KkmInfo Info = null;
        }

        /// <summary>
        /// Adds no fields; ExecuteCommand still creates this type for GetDataCheck because it is
        /// that method's second parameter type.
        /// </summary>
        public class RezultCommandCheck : RezultCommand
        {
        }

        public class RezultCommandBarCode : RezultCommand
        {
            public UnitEvent Event = null;

            public class UnitEvent
            {
                public string Source = "";
                public string Message = "";
                public string Data = "";
            }
        }

        /// <summary>
        /// Weight stays 0 when the device does not handle weighing, since NotSupported only sets
        /// Status and Error.
        /// </summary>
        public class RezultCommandLibra : RezultCommand
        {
            public decimal Weight = 0;
        }

        public class RezultCommandDilplay : RezultCommand
        {
            public int DeviceColumns = 0;
            public int DeviceRows = 0;
        }

        public class RezultCommandProcessing : RezultCommand
        {
            public string CardNumber = "";
            public string ReceiptNumber = "";
            public string RRNCode = "";
            public string AuthorizationCode = "";
            public decimal Amount = 0;
            public string Slip = "";
            public bool PrintSlipOnTerminal = false;
        }

        public class RezultCommandTSD : RezultCommand
        {
            public bool IsXML = false;
            public string XML = "";
            /// <summary>
            /// Refers to the nested RezultCommandTSD.GoodsRecord below, which shadows
            /// DataCommand.GoodsRecord inside this class and keeps Quantity as text.
            /// </summary>
            public GoodsRecord[] GoodsTable = new GoodsRecord[0];

            // Запись, прочитанная из ТСД: штрихкод и количество, как их прислал терминал
            public class GoodsRecord
            {
                public string BarCode = "";
                public string Quantity = "";
            }
        }

        /// <summary>
        /// Состояние фискального регистратора (Kkm), его отдает GetDataKKT
        /// </summary>
        public partial class KkmInfo
        {
            public bool IsKKT = false;
            /// <summary>
            /// GetDataKKT copies the unit's SessionOpen here: 0 unknown, 1 closed, 2 open, 3
            /// expired.
            /// </summary>
            public int SessionState = 0;
            public decimal BalanceCash = 0;
            /// <summary>
            /// Initialized to the local time at which this object was created, until a device
            /// reading replaces it.
            /// </summary>
            public DateTime DateTimeKKT = DateTime.Now;
            /// <summary>
            /// GetDataKKT returns this as LineLength, so it reads 0 until something sets it.
            /// </summary>
            public int PrintingWidth = 0;
            public bool PaperOver = false;
            public string NumberKkm = "";
            public string RegNumber = "";
            public string INN = "";
            public string Organization = "";
            public string TaxVariant = "";
            public string SignOfAgent = "";
            public string AddressSettle = "";
            public string PlaceSettle = "";
            public string SenderEmail = "";
            public string AutomaticNumber = "";
            public bool EncryptionMode = false;
            public bool OfflineMode = false;
            public bool AutomaticMode = false;
            public bool ServiceMode = false;
            public bool BSOMode = false;
            public bool InternetMode = false;
            public bool PrinterAutomatic = false;
            public bool SignOfGambling = false;
            public bool SignOfLottery = false;
            public bool SaleExcisableGoods = false;
            public string NameOFD = "";
            public string UrlOfd = "";
            public string InnOfd = "";
            public string UrlServerOfd = "";
            public string PortServerOfd = "";
            public string UrlTax = "";
            public string InfoRegKkt = "";
            public int FfdVersion = 0;
            public int FfdSupportVersion = 0;
            public int FfdMinimumVersion = 0;
            public string Firmware_Version = "";
            public int Firmware_Status = 0;
            public string Fn_Number = "";
            public bool FN_IsFiscal = false;
            public bool FN_MemOverflowl = false;
            /// <summary>
            /// new DateTime() is DateTime.MinValue, which these date fields hold until set.
            /// </summary>
            public DateTime FN_DateStart = new DateTime();
            public DateTime FN_DateEnd = new DateTime();
            public int FN_Status = 0;
            public string OFD_Error = "";
            /// <summary>
            /// XReport prints this count on its line about documents not yet sent to the OFD.
            /// </summary>
            public int OFD_NumErrorDoc = 0;
            public DateTime OFD_DateErrorDoc = new DateTime();
        }
    }
}

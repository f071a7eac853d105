using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace NordeTo
{
    partial class icash
    {
        /// <summary>
        /// Handles a request to reprint or fetch a stored receipt whose fiscal number is the third
        /// path segment. Print selects one copy (true) or zero copies (false); the same device
        /// command is queued either way.
        /// </summary>
        public static HttpResponse PostPrint(HttpRequest Request, string UnitPassword, bool Print = true)
        {
            var data = new RezOk();

            Unit.DataCommand dc = new Unit.DataCommand();
            dc.UnitPassword = UnitPassword;
            dc.IP_client = Request.RemoteEndPoint.ToString();
            dc.Timeout = StandartTimeout;
            dc.Command = "GetDataCheck";
            dc.NumDevice = NumDevice;
            // A fresh GUID ties this command to its entry in the command log, which is searched
            // for it after the result returns.
            dc.IdCommand = Guid.NewGuid().ToString();

            // int.Parse throws on a missing, non-numeric or out-of-range segment, so such a
            // request fails here before anything is queued.
            dc.FiscalNumber = int.Parse(Request.Paths[2]);
            // With zero copies the command only fetches receipt data; with one it prints the
            // receipt again.
            dc.NumberCopies = (Print) ? 1 : 0;
            var dataJSON = JsonConvert.SerializeObject(
                dc,
                new JsonSerializerSettings()
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
                });

            // The "sync" mode call returns only after the command finishes or times out. The
            // result is cast without a check, so any other result type throws
            // InvalidCastException.
            Unit.RezultCommandCheck Rezult = (Unit.RezultCommandCheck)Global.UnitManager.AddCommand(dc, "sync", dataJSON);
            if (Rezult.Status == Unit.StatusCommand.Completed)
            {
                data.ok = true;
                // The path segment is parsed again as long; it already parsed as int above, so
                // this cannot fail here. It echoes the requested number, not a value read back
                // from the device.
                data.document_number = long.Parse(Request.Paths[2]);
            }
            else
            {
                // Every status other than Completed, including a timeout, is reported to the
                // client as code 9 with the device error text.
                data.ok = false;
                data.code = 9;
                data.message = Rezult.Error;
            }

            // The shared log is locked so the reply is not appended while another thread changes
            // the log list.
            lock (Global.Logers.Log)
            {
                foreach (var v in Global.Logers.Log.CommandLogs)
                {
                    try
                    {
                        // Matches the first log entry whose command text contains this GUID. That
                        // text includes the GUID only if the logged text embeds the serialized
                        // command.
                        if (v.TextCommand.Contains(dc.IdCommand))
                        {
                            // The serialized reply is appended to the entry's result with the same
                            // non-ASCII escaping used for the command.
                            v.Rezult += "</b>\r\n" + JsonConvert.SerializeObject(
                data,
                new JsonSerializerSettings()
                {
                    StringEscapeHandling = StringEscapeHandling.EscapeNonAscii,
                });
                            // Only the first matching entry is updated.
                            break;
                        }
                    }
                    catch { }

                }
            }
            // The HTTP status is always 200; success or failure is carried in the ok field of the
            // body.
            return new HttpResponse(Request, System.Net.HttpStatusCode.OK, data);
        }

        /// <summary>
        /// Basic reply: ok tells success, code and message are filled on failure, and
        /// document_number is filled on success.
        /// </summary>
        class RezOk
        {
            public bool ok;
            public int code;
            public long document_number;
            public string message="";
        }

        class RezGetStatus
        {
            public bool ok;
            public int code;
            public string fiscal_drive_number="";
            /// <summary>
            /// Defaults of -1 in state, shift_status and alert_flags keep a field that was never
            /// filled apart from a real zero.
            /// </summary>
            public int state=-1;
            public DateTime last_document_datetime;
            public int last_document_number;
            public int shift_status = -1;
            public int alert_flags = -1;
            public string message = "";
        }

        class RezGetSettings
        {
            public DateTime dateTime;
            public string ofdHost = "";
            public int ofdPort;
            /// <summary>
            /// Tax service website, filled with a default value.
            /// </summary>
            public string fnsWebsite = "www.nalog.ru";
            public int ofdReconnectionDelay;
        }

        // Регистрация
        class RezPostRegister
        {
            /// <summary>
            /// Fields are named after fiscal data tags: the digits after T are the tag number,
            /// which also appears in quotes in the comments on later classes.
            /// </summary>
            public string T1048 = "";// Название пользователя, например, ООО «Рога и Копыта»
            public string T1018 = "";// ИНН 10 или 12 цифр
            public string T1037 = "";// Регистрационный номер ККТ 16 или 20 цифр
            public string T1036 = "";// Номер автомата 20 цифр, только для АУФД
            public string T1021 = "";// Кассир, который проводит документ. Иногда кассира на ККТ нет, тогда параметр отсутствует. Имя кассира не должно содержать цифр.
            public string T1203 = "";// При отсутствии имени кассира "1021" необходимо передать "1203". Формат: 12 цифр
            public string T1009 = "";// Адрес торговли 256 знаков
            public string T1187 = "";// Адрес установки в торговле 256 шестн. Где ККТ применяется — торговый зал, сеть в торговом комплексе, подключение через кабельный канал и т. д.
            public string T1117 = "";// Адрес электронной почты отправителя чека
            public string T1017 = "";// ИНН ОФД
            public string T1046 = "";// Наименование ОФД
            public bool T1110;// АС БСО
            public bool T1126;// Проведение лотереи
            public bool T1056;// Шифрование
            public bool T1221;// Установка принтера в автомате
            public bool T1207;// Продажа подакцизного товара
            public bool T1109;// Расчеты за услуги
            public bool T1108;// ККТ для расчетов только в сети Интернет
            public bool T1001;// Автоматический режим
            public bool T1002;// Автономный режим
            public bool T1193;// Проведение азартных игр
            public List<int> T1062;// СНО, можно передавать список.
            public List<int> T1057;// Признаки агента, можно передавать список.
            /// <summary>
            /// Leave at 0 unless a backup register is being registered on purpose.
            /// </summary>
            public int T1101;// Номер ККТ для данной регистрации. Данный реквизит нужно заполнить, только если вы знаете, что делаете,Например, регистрируете резервную кассу.440, 10400*ФА возвращает ошибку если значение не "0"
        }

        // Кассир
        class RezCashier 
        {
            public string T1021 = "";// Кассир, который проводит документ. Иногда кассира на ККТ нет, тогда параметр отсутствует. Имя кассира не должно содержать цифр.
            public string T1203 = "";// При отсутствии имени кассира "1021" необходимо передать "1203". Формат: 12 цифр
        }

        

        // Смена - данные
        class RezData{
            public decimal T1020 ;// Выручка за смену
            public DateTime T1012;// Дата и время открытия смены
            public string T1041 = "";// Регистрационный номер ККТ 16 или 20 цифр
            public string T1042 = "";// Заводской номер ККТ 20 цифр
            public int T1038 ;// Номер смены
            public int T1054 ;// Тип расчета ("1054"), 1, "Приход"
            public string T1040 = "";        // Номер фискального документа 10 цифр
            public string T1077 = "";// Номер фискального модуля ("1077")
            public string T1037 = "";// Номер ККТ 16 или 20 цифр
        }

        // Открытие смены 
        class RezShiftOpen : RezOk
        {
            public RezData data = new RezData();
        }
        // Чек - ответ
        class RezSReceipt : RezOk
        {
            
            public RezData data = new RezData();
        }

        // Чеки 
        class RezReceipt: RezCashier
        {
            public int T1054;// Тип расчета ("1054"), 1, "Приход"
            public int T1055; //0, "ОСНО"
            public List<tT1059> T1059; // Предмет расчета ("1059")
            public decimal T1031;// Сумма наличными ("1031") Десятичное число с разделителем, число знаков после разделителя — два
            public decimal T1081;// Сумма безналичными ("1081") 0,00, Число с разделителем, два знака после разделителя
            public decimal T1215;// Сумма предоплатой(зачет аванса и(или) предыдущих платежей) ("1215") 0,00, Число с разделителем, два знака после разделителя
            public decimal T1216;// Сумма постоплатой(в кредит) ("1216") 0,00, Число с разделителем, два знака после разделителя
            public decimal T1217;// Сумма встречным предоставлением ("1217") 0,00, Число с разделителем, два знака после разделителя
            public List<int> T1057; // Свойства чека ("1057") Массив целых чисел
            /// <summary>
            /// Typed as object, so a value of any type, including null, is serialized as given, as
            /// the clear-field option allows.
            /// </summary>
            public object T1073;// Телефон или e-mail покупателя ("1073") Строка 64. Доступна опция очистки параметра
            public object T1074;// Место расчетов ("1074") 256
            public object T1075;// Адрес электронной почты отправителя чека(почтовый адрес сайта) ("1075") 64 присутств только в приходном чеке
            public object T1171;// Телефон электронной почты отправителя чека("1171") 20
            public tT1084 T1084;//  Дополнительный реквизит предмета расчета ("1084")

            /// <summary>
            /// Typed as object for the same reason, so the field can carry a clear value instead of
            /// a date.
            /// </summary>
            public object T1173 ;// Дата расчета с предоставлением отсрочки платежа ("1173") Дата, время. ККТ не устанавливается.0000-00-00 00:00:00Доступна опция очистки параметра
            
            public class tT1174
            {
                public DateTime T1178;// Дата, до которой произведен расчет без предоставления отсрочки платежа ("1006") Дата, время.
                public string T1179 = "";// Реквизит установленный пользователем ("1062") 0 — ОСНО
            }
            public tT1174 T1174;//Последн. день(2000-00-00 10:10:10), в случае, если путем утв.формата и контра передачу кода маркир.является обязательным только после опре.даты (ОТСРОЧКА МАРКИР.)
            public string T1227 = "";// Наименование покупателя ("1227") Строка 256 до 5-ти пар тегов "1227"-"1228"
            public string T1228 = "";// ИНН покупателя ("1228") Строка 12
            public string T1008 = "";// Телефон электронной почты покупателя ("1008") F20
            public string T1044 = "";// Имя дополнительного реквизита пользователя ("1044") 64
            public string T1026 = "";// Наименование оператора перевода ("1026") 64
            public string T1005 = "";// Адрес(место нахождения) поставщика("1005") 256
            public string T1016 = "";// ИНН поставщика("1016") 12
            public string T1192 = "";// Телефоны поставщика("1192") 19

            public class tT1084
            {
                public string T1085 = "";
                public string T1086 = "";
            }

            public class tT1223
            {
                public object T1073;
                public object T1074;
                public object T1075;
                public string T1044 = "";// Имя дополнительного реквизита агента ("1044") 64
                public string T1026 = "";// Наименование оператора перевода ("1026") 64
                public string T1005 = "";// Адрес ("1005") 256
                public string T1016 = "";// ИНН ("1016") 12 
            }
            public class tT1224
            {
                public object T1171;
                public string T1225 = "";// Наименование оператора по приёму платежей ("1225") 64
            }

            /// <summary>
            /// One item line of a receipt; the fields marked Parameter 1 to 7 keep that order in
            /// the item.
            /// </summary>
            public class tT1059
            {
                public string T1030 = "";//Наименование предмета расчета ("1030") Параметр- 1. строка 128
                /// <summary>
                /// Prices and sums are decimal so two-place amounts such as 19200.00 keep their
                /// exact value; the quantity T1023 uses three places.
                /// </summary>
                public decimal T1079;//Цена за единицу с учетом скидок и наценок ("1079") Параметр- 1. Десятичное число с разделителем, число знаков после разделителя — два
                public decimal T1023;//Количество(вес) ("1023") Параметр 3. Десятичное число с разделителем, число знаков после разделителя — три
                public int T1212; //  Признак способа расчета ("1212") Параметр- 2. 1 — полная предварительная оплата до момента передачи предмета расчета (предоплата 100%) 2 — частичная предварительная оплата до момента передачи предмета расчета 3 — аванс 4 — полная оплата в момент передачи предмета расчета 5 — частичная оплата в момент передачи предмета расчета с последующей оплатой в кредит 6 — передача предмета расчета без его оплаты в момент его передачи с последующей оплатой в кредит 7 — оплата предмета расчета после его передачи с оплатой в кредит 
                public int T1214 ; //Признак предмета расчета ("1214") Параметр- 4. 1 - товар 2 — подакцизный товар 3 — работа 4 — услуга 5 — ставка азартной игры 6 — выигрыш азартной игры 7 — лотерейный билет 8 — выигрыш лотереи 9 — предоставление результатов интеллектуальной деятельности, в том числе исключительных прав 10 — платеж 11 — агентское вознаграждение 12 — составной предмет расчета 13 — иной предмет расчета 14 - имущественное право (передача имущественных прав) 15 - внереализационный доход 16 - страховые взносы 17 - торговый сбор
                public decimal T1043;//Стоимость предмета расчета с учетом скидок и наценок ("1043") Параметр5.Десятичное число с разделителем, число знаков после разделителя — два
                public decimal T1229;//НДС 20% ("1229") Параметр7.Десятичное число с разделителем, число знаков после разделителя — два
                public string T1191 = "";// Специальный реквизит предмета расчета ("1191") 64
                public List<int> T1222; // ("1222") Массив целых чисел
                public string T1226 = "";//ИНН поставщика ("1226") 12
                public string T1231 = "";// Условия соглашения с банком-партнером для принятия денежных средств ("1231") 256
                public string T1230 = ""; //Счет приема-перевода ("1230") 19 - 23 
                public string T1197 = "";
                /// <summary>
                /// T1199 is 1 by default, so it is sent as 1 unless it is set.
                /// </summary>
                public int T1199 = 1;
                public List<object> T1162;//Код товарной номенклатуры ("1162") 32
                public tT1223 T1223; // Дополнительный реквизит предмета расчета для агента ("1223")
                public tT1224 T1224;// "Данные оператора по приему платежей ("1224")
            }
        }
    }
}

/*
 * Holds the stored description of one configured device: its equipment kind, the driver used for
 * it and, for 1C components, the library and class names.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NordeTo
{
    /// <summary>
    /// Тип устройства: вид оборудования, драйвер и, для компонент 1С, библиотека и класс
    /// </summary>
    public class TypeDevice
    {
        public enum enType
        {
            ФискальныйРегистратор,
            ПринтерЧеков,
            СканерШтрихкода,
            СчитывательМагнитныхКарт,
            ПринтерЭтикеток,
            ДисплейПокупателя,
            ТерминалСбораДанных,
            ЭквайринговыйТерминал,
            ЭлектронныеВесы,
            ВесыСПечатьюЭтикеток,
            ЭлектронныеЗамки
        }

        /// <summary>
        /// Драйвер устройства: по нему UnitManager выбирает класс
        /// </summary>
        public enum enUnitDevice
        {
            /// <summary>
            /// None is the default of UnitDevice below and stands for no driver chosen.
            /// </summary>
            None,
            Evotor,
            KktUmka,
            Kkt_1c,
            Kkm_1c,
            Different_1c,
            GateSbRf1c,
            ScanBarCode,
            StarRus,
            KktMicroteh,
            Atol
        }

        /// <summary>
        /// StringEnumConverter writes the member name, e.g. ПринтерЧеков instead of 1, and reads
        /// names back, so saved settings survive a reordering of the enum but not a renamed member.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enType Type = enType.ФискальныйРегистратор;
        [JsonConverter(typeof(StringEnumConverter))]
        public enUnitDevice UnitDevice = enUnitDevice.None;
        public string Protocol = "";
        public string NameDll = "";
        public string NameClass = "";
        public string GuidClass = "";
        public bool Native = false;
    }
}

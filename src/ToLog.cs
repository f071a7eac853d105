namespace NordeTo
{
    /// <summary>
    /// Журнал операций банка; GateSbRf1c подключает его (using static), своих членов он ей не дает
    /// </summary>
    public static class ToLog
    {
    }

    /// <summary>
    /// Критические ошибки операций банка; GateSbRf1c подключает его (using static), своих членов он ей не дает
    /// </summary>
    public static class ToFatalEx
    {
    }
}

using System;
using System.Linq;
using NordeTo;
using Xunit;

namespace UnitServer.Tests
{
    /// <summary>
    /// The peripherals behind the native bridge, on what needs no driver call: the keyboard scanner's
    /// gathering of codes apart from the OS hook, ScanBarCode.GetBarcode from its events, and the rules
    /// of GateSbRf1c that answer without the bank library.
    /// </summary>
    public class PeripheralTests
    {
        static Unit1c Create(TypeDevice.enUnitDevice UnitDevice, TypeDevice.enType Type)
        {
            Global.DeviceSettings Sett = new Global.DeviceSettings { NumDevice = 1, TypeDevice = new TypeDevice { Type = Type, UnitDevice = UnitDevice, Protocol = "Сканер 1" } };
            Unit1c Unit = (Unit1c)UnitManager.CreateUnit(Sett, 1);
            Unit.DllClass = new DllManger.DllClass();
            Unit.UnitName = Sett.TypeDevice.Protocol;
            return Unit;
        }

        /// <summary>Types Text into the hook, one key every Step ms from Start; returns the time after the last key.</summary>
        static DateTime Type(HookKeyBoard Hook, string Text, DateTime Start, int Step = 10)
        {
            foreach (char C in Text)
            {
                Hook.KeyPress(C, Start);
                Start = Start.AddMilliseconds(Step);
            }
            return Start;
        }

        static string[] Codes(Unit1c Unit) => Unit.DllClass.Events.Select(E => E.Data).ToArray();

        [Fact]
        public void HookGathersCodesBetweenPrefixAndSuffix()
        {
            Unit1c Unit = Create(TypeDevice.enUnitDevice.ScanBarCode, TypeDevice.enType.СканерШтрихкода);
            HookKeyBoard Hook = new HookKeyBoard(Unit);
            DateTime T = new DateTime(2024, 1, 1);

            // Defaults: no prefix, CR ends the code.
            T = Type(Hook, "4601234567890\r", T);
            DllManger.DllClass.Event Event = Unit.DllClass.Events.Single();
            Assert.Equal("4601234567890", Event.Data);
            Assert.Equal("Сканер 1", Event.Source);
            Assert.Equal("Штрихкод", Event.Message);

            // A pause past Sensitivity drops what was typed before it (a person, not the scanner).
            T = Type(Hook, "12", T.AddSeconds(1));
            T = Type(Hook, "34\r", T.AddMilliseconds(Hook.Sensitivity + 30));
            // Slow keys give no code at all, a lone suffix neither.
            T = Type(Hook, "ab\r", T.AddSeconds(1), Hook.Sensitivity + 30);
            Assert.Equal(new[] { "4601234567890", "34" }, Codes(Unit));

            // With a prefix, keys before it are ignored, and neither prefix nor suffix is part of the code.
            Unit.DllClass.Events.Clear();
            Hook.prefix = 2;
            Hook.suffix = 10;
            T = Type(Hook, "x\u0002ABC\n", T.AddSeconds(1));
            T = Type(Hook, "DEF\n", T.AddSeconds(1));
            T = Type(Hook, "\u0002G", T.AddSeconds(1));
            Hook.KeyPress('\n', T.AddMilliseconds(Hook.Sensitivity + 1));
            Assert.Equal(new[] { "ABC" }, Codes(Unit));

            // Without a suffix the code ends with the pause, seen by the next key or by the hook's timer.
            Hook.prefix = -1;
            Hook.suffix = -1;
            T = Type(Hook, "987", T.AddSeconds(1));
            Hook.CheckPause(T.AddMilliseconds(Hook.Sensitivity - 20));
            Assert.Equal(new[] { "ABC" }, Codes(Unit));
            Hook.CheckPause(T.AddMilliseconds(Hook.Sensitivity + 20));
            T = Type(Hook, "55", T.AddSeconds(1));
            Type(Hook, "66", T.AddSeconds(1));
            Assert.Equal(new[] { "ABC", "987", "55" }, Codes(Unit));

            // The codes keep to the unit's event buffer depth.
            Unit.DllClass.SizeEvents = 2;
            Type(Hook, "77", T.AddSeconds(3));
            Hook.CheckPause(T.AddSeconds(4));
            Assert.Equal(new[] { "66", "77" }, Codes(Unit));
        }

        [Fact]
        public void GetBarcodeTakesTheOldestCodeOfTheHook()
        {
            ScanBarCode Scan = (ScanBarCode)Create(TypeDevice.enUnitDevice.ScanBarCode, TypeDevice.enType.СканерШтрихкода);
            Scan.HookKeyBoard = new HookKeyBoard(Scan);
            DateTime T = Type(Scan.HookKeyBoard, "111\r", DateTime.Now);
            Type(Scan.HookKeyBoard, "222\r", T.AddSeconds(1));

            Unit.RezultCommand Rez = new Unit.RezultCommand();
            Scan.ExecuteCommand(new Unit.DataCommand { Command = "GetCodeCard", NumDevice = 1 }, ref Rez);
            Unit.RezultCommandBarCode Code = Assert.IsType<Unit.RezultCommandBarCode>(Rez);
            Assert.Equal(Unit.ExecuteStatus.Ok, Code.Status);
            Assert.Equal("ДанныеКарты", Code.Event.Message);
            Assert.Equal("Сканер 1", Code.Event.Source);
            // The data is the code, or the licence notice where there is no licence.
            Assert.Contains(Code.Event.Data, new[] { "111", "Нет лицензии" });
            Assert.Equal(new[] { "222" }, Codes(Scan));
        }

        [Fact]
        public void SberbankGateAnswersWithoutTheLibraryWhereItCalls()
        {
            Unit1c Gate = Create(TypeDevice.enUnitDevice.GateSbRf1c, TypeDevice.enType.ЭквайринговыйТерминал);
            Gate.LoadParamets();
            Assert.Equal(24, Gate.UnitParamets["ШиринаСлипЧека"]);
            Assert.Equal(false, Gate.UnitParamets["ВерсияБиблиотеки"]);
            Assert.Equal(22, Gate.UnitParamets["КодСимволаЧастичногоОтреза"]);

            // Pre-authorisation is not served by this library: the answer comes before any library call.
            foreach (string Command in new[] { "AuthorisationByPaymentCard", "AuthConfirmationByPaymentCard", "CancelAuthorisationByPaymentCard" })
            {
                Unit.RezultCommand Rez = new Unit.RezultCommand();
                Gate.ExecuteCommand(new Unit.DataCommand { Command = Command, Amount = 10 }, ref Rez);
                Assert.Equal(Unit.ExecuteStatus.Error, Rez.Status);
                Assert.Equal("Драйвер не поддерживает эту команду", Rez.Error);
            }

            Unit.RezultCommand Slip = new Unit.RezultCommand();
            Gate.ExecuteCommand(new Unit.DataCommand { Command = "PrintSlipOnTerminal", CardNumber = "4276", RRNCode = "R1", AuthorizationCode = "A1", ReceiptNumber = "7" }, ref Slip);
            Unit.RezultCommandProcessing Processing = Assert.IsType<Unit.RezultCommandProcessing>(Slip);
            Assert.Equal(Unit.ExecuteStatus.Ok, Processing.Status);
            Assert.True(Processing.PrintSlipOnTerminal);
            Assert.Equal(new[] { "4276", "R1", "A1", "7" }, new[] { Processing.CardNumber, Processing.RRNCode, Processing.AuthorizationCode, Processing.ReceiptNumber });
        }
    }
}

/*
 * Reads the receipt number and the next session number from the device and copies them into the
 * command result, and writes cashier details as tagged properties. On a new model the receipt
 * number comes from register 52, with register 19 used when that read fails or is too short. A
 * failed read returns through IsCommandBad before any result field is set.
 */
using static NordeTo.Kkm;
using static NordeTo.Unit;
using static NordeTo.UnitPort;

namespace NordeTo
{
    public partial class Atol_COM : UnitPort
    {
        public override void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true)
        {
            long CheckNumber = 0;
            bool IsCheckRegisterRead = false;
            if (NewModel)
            {
                // Error is cleared first so the check below sees only this read's outcome.
                Error = ""; byte[] CheckRegister = GetValueInRegistr(52, 0, 0, typeof(byte[]), 0, 0);
                if (Error != "")
                {
                    // The failure is dropped so that register 19 can still be read.
                    Error = "";
                }
                else
                {
                    // Shorter replies do not count as success, so register 19 is read instead.
                    if (CheckRegister.Length >= 8)
                    {
                        CheckNumber = IntFromStream(CheckRegister, 2, 5);
                    }
                    IsCheckRegisterRead = CheckRegister.Length >= 8;
                }
            }
            if (!NewModel | !IsCheckRegisterRead)
            {
                CheckNumber = GetValueInRegistr(19, 0, 0, typeof(int), 2, 2);
            }
            if (IsCommandBad(RezultCommand, null, false, false, "Не удалось получить номер чека")) return;

            // The register value is incremented, so a read of 5 gives session number 6.
            int SessionNumber = GetValueInRegistr(21, 0, 0, typeof(int), 2, 0) + 1;
            if (IsCommandBad(RezultCommand, null, false, false, "Не удалось получить номер смены")) return;
            if (IsSessionNumber)
            {
                RezultCommand.SessionNumber = SessionNumber;
            }
            if (IsCheckNumber)
            {
                RezultCommand.CheckNumber = CheckNumber;
            }
        }

        public void SetCashier(DataCommand DataCommand)
        {
            if (NewModel && DataCommand.CashierName != null && DataCommand.CashierName != "")
            {
                WriteProp(DataCommand.NotPrint == false, 1021, DataCommand.CashierName, 64);
                // Error is reset so a failed property write is not reported.
                Error = "";
            }
            // The cashier VATIN is written only when FfdVersion is at least 2.
            if (NewModel && Kkm.FfdVersion >= 2)
            {
                if (DataCommand.CashierVATIN != null && DataCommand.CashierVATIN != "")
                {
                    WriteProp(DataCommand.NotPrint == false, 1203, DataCommand.CashierVATIN, 12);
                    Error = "";
                }
            }
        }
    }
}

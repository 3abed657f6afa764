using System;
using System.Collections.Generic;
using System.Globalization;

namespace NordeTo
{
    // Device-neutral helpers for marking codes and receipt lines.
    public partial class Unit
    {
        /// <summary>
        /// Checks the marking codes of the receipt's lines through ValidationMarkingCode and
        /// returns the results. A code refused inside a check ends up in Error.
        /// </summary>
        public List<RezultMarkingCodeValidation.tMarkingCodeValidation> MarkingCodeValidationFromCheck(DataCommand DataCommand, bool InCheck)
        {
            // The receipt itself has already seen to the shift, so the check is not fiscal.
            DataCommand Check = new DataCommand();
            Check.TypeCheck = DataCommand.TypeCheck;
            Check.CashierName = DataCommand.CashierName;
            Check.CashierVATIN = DataCommand.CashierVATIN;
            foreach (DataCommand.CheckString Line in DataCommand.CheckStrings ?? new DataCommand.CheckString[0])
            {
                if (Line == null || Line.Register == null || Line.Register.GoodCodeData == null || string.IsNullOrEmpty(Line.Register.GoodCodeData.TryBarCode))
                    continue;
                DataCommand.GoodCodeData Code = Line.Register.GoodCodeData;
                Check.GoodCodeDatas.Add(new DataCommand.GoodCodeData
                {
                    Name = Line.Register.Name,
                    BarCode = Code.BarCode,
                    TryBarCode = Code.TryBarCode,
                    Quantity = Line.Register.Quantity,
                    PackageQuantity = Line.Register.PackageQuantity,
                    MeasureOfQuantity = Line.Register.MeasureOfQuantity,
                    AcceptOnBad = Code.AcceptOnBad
                });
            }
            RezultMarkingCodeValidation Rezult = new RezultMarkingCodeValidation();
            if (Check.GoodCodeDatas.Count == 0) return Rezult.MarkingCodeValidation;
            try
            {
                ValidationMarkingCode(Check, Rezult, InCheck);
            }
            catch (Exception ex)
            {
                Error = ex.Message;
            }
            return Rezult.MarkingCodeValidation;
        }

        /// <summary>
        /// The planned item status (FFD tag 2003): 1 piece sold, 2 measured sold, 3 piece
        /// returned, 4 measured returned. A part of a package (PackageQuantity given) is measured;
        /// return receipts (1, 11) and their corrections (3, 13) return.
        /// </summary>
        public int GetStatusMarkingCode(int TypeCheck, int? PackageQuantity)
        {
            bool Returned = TypeCheck == 1 || TypeCheck == 3 || TypeCheck == 11 || TypeCheck == 13;
            return (Returned ? 3 : 1) + (PackageQuantity != null ? 1 : 0);
        }

        /// <summary>
        /// Tag 2106 bits: 1 checked by the FN, 2 its result positive, 4 checked by the marking
        /// system, 8 its result positive. Bad when a check was made and was not positive.
        /// </summary>
        public bool MarkingCodeIsBad(uint ValidationResult)
        {
            return ((ValidationResult & 1) != 0 && (ValidationResult & 2) == 0)
                || ((ValidationResult & 4) != 0 && (ValidationResult & 8) == 0);
        }

        /// <summary>The check result in words: FN, marking system, its answer, FN rejection.</summary>
        public string GetMarkingCodeDecryptionResult(uint ValidationResult, uint TimeQuery = 0, uint TimeRich = 1, uint FnCodeRejection = 0)
        {
            List<string> Parts = new List<string>();
            Parts.Add((ValidationResult & 1) == 0 ? "ФН: код не проверен"
                : (ValidationResult & 2) != 0 ? "ФН: проверка положительная" : "ФН: проверка отрицательная");
            Parts.Add((ValidationResult & 4) == 0 ? "ОИСМ: код не проверен"
                : (ValidationResult & 8) != 0 ? "ОИСМ: проверка положительная" : "ОИСМ: проверка отрицательная");
            if (TimeRich == 0) Parts.Add("ОИСМ не ответила");
            if (TimeQuery > 0) Parts.Add("время ответа ОИСМ: " + TimeQuery);
            if ((FnCodeRejection & 0x04) > 0) Parts.Add("в ФН нет ключа проверки этого кода");
            if ((FnCodeRejection & 0x08) > 0) Parts.Add("нет тегов 91 и/или 92 или их формат неверный");
            if ((FnCodeRejection & 0x10) > 0) Parts.Add("внутренняя ошибка ФН при проверке");
            return string.Join("; ", Parts);
        }

        /// <summary>
        /// Splits a line whose Amount is not Quantity × Price into one or two registrations whose
        /// quantity × price add up to Amount, as the FFD 1 branch of Dreamkas.RegisterCheck.cs does: the
        /// price rounded down to the cent for all but one unit, the rest on the last unit. The
        /// last registration's StSkidka names the discount or markup, "" if none.
        /// </summary>
        public static DataCommand.Register[] SplitRegisterString(DataCommand.CheckString CheckString)
        {
            DataCommand.Register Reg = CheckString.Register;
            decimal Full = decimal.Round(Reg.Quantity * Reg.Price, 2, MidpointRounding.AwayFromZero);
            decimal Price = decimal.Round(Reg.Amount / Reg.Quantity, 2, MidpointRounding.AwayFromZero);
            if (decimal.Round(Price * Reg.Quantity, 2, MidpointRounding.AwayFromZero) > Reg.Amount) Price = Price - 0.01M;
            List<DataCommand.Register> Rez = new List<DataCommand.Register>();
            if (decimal.Round(Price * Reg.Quantity, 2, MidpointRounding.AwayFromZero) != Reg.Amount && Reg.Quantity > decimal.One)
            {
                decimal Q = Reg.Quantity - decimal.One;
                Rez.Add(new DataCommand.Register { Name = Reg.Name, Quantity = Q, Price = Price, Amount = decimal.Round(Price * Q, 2, MidpointRounding.AwayFromZero) });
                decimal Rest = Reg.Amount - Rez[0].Amount;
                Rez.Add(new DataCommand.Register { Name = Reg.Name, Quantity = decimal.One, Price = Rest, Amount = Rest });
            }
            else
                Rez.Add(new DataCommand.Register { Name = Reg.Name, Quantity = Reg.Quantity, Price = Full == Reg.Amount ? Reg.Price : Price, Amount = Reg.Amount });
            if (Full > Reg.Amount)
                Rez[Rez.Count - 1].StSkidka = "Скидка " + (Full - Reg.Amount).ToString("0.00", CultureInfo.InvariantCulture);
            else if (Full < Reg.Amount)
                Rez[Rez.Count - 1].StSkidka = "Наценка " + (Reg.Amount - Full).ToString("0.00", CultureInfo.InvariantCulture);
            return Rez.ToArray();
        }
    }
}

/*
 * Holds the command data a caller passes to a device job, the result objects a job fills in, and
 * the device state the driver subclasses share. A caller creates a Unit subclass with its settings
 * and device number, then calls a job method with a DataCommand and a result object. The base
 * versions of most jobs only write the not-supported text into the shared Error field.
 * DoAdditionalAction turns Error into the result's Status and Error. GetDataKKT copies the shared
 * Kkm data into a result. The two static helpers set the print width from MaxPrintingWidth and pad
 * text to that width.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace NordeTo
{
    /// <summary>
    /// The base of every driver: the command data a caller hands in, the result objects a job
    /// fills, the state the drivers share and the job methods they override.
    /// </summary>
    public partial class Unit
    {
        #region Данные команды
        public class DataCommand
        {
            public string Command = "";
            public bool IsFiscalCheck;
            /// <summary>
            /// Nullable, so a command's JSON may give null as well as true or false; it starts as
            /// false when the JSON leaves it out.
            /// </summary>
            public bool? NotPrint = false;
            public int TypeCheck;
            public string TaxVariant = "";
            public string CashierName = "";
            public string CashierVATIN = "";
            public string ClientAddress = "";
            public string ClientInfo = "";
            public string ClientINN = "";
            public string SenderEmail = "";
            public string PlaceMarket = "";
            public string AdditionalAttribute = "";
            public string AdditionalActions = "";
            public int? AgentSign;
            public AgentDataType AgentData;
            public PurveyorDataType PurveyorData;
            public UserAttributeType UserAttribute;
            public CheckProp[] CheckProps;
            public AdditionalProp[] AdditionalProps;
            /// <summary>
            /// These three start as an empty array, an empty list and an empty object rather than
            /// null. Json.NET keeps a field's initial value when the JSON has no member for it, so
            /// a command that omits them still has them.
            /// </summary>
            public CheckString[] CheckStrings = new CheckString[0];
            public List<GoodCodeData> GoodCodeDatas = new List<GoodCodeData>();
            public RegKkmOfdType RegKkmOfd = new RegKkmOfdType();

            public decimal Amount;
            public decimal Cash;
            public decimal ElectronicPayment;
            public decimal CashLessType1;
            public decimal CashLessType2;
            public decimal CashLessType3;
            public decimal AdvancePayment;
            public decimal Credit;
            public decimal CashProvision;

            public int CorrectionType;
            public string CorrectionBaseName = "";
            public string CorrectionBaseNumber = "";
            public DateTime? CorrectionBaseDate;
            public decimal SumTax18;
            public decimal SumTax10;
            public decimal SumTax0;
            public decimal SumTaxNone;
            public decimal SumTax118;
            public decimal SumTax110;
            public decimal SumTax20;
            public decimal SumTax120;

            public int NumberCopies;
            public bool Sound;

            /// <summary>
            /// Each of the four parts is a reference that stays null unless set, so code reading a
            /// line must check which parts it carries.
            /// </summary>
            public class CheckString
            {
                public PrintString PrintText;
                public Register Register;
                public PrintBarcode BarCode;
                public PrintImage PrintImage;
            }

            public class PrintString
            {
                public string Text = "";
                public int Font;
                public int Intensity;
            }

            public class PrintBarcode
            {
                public string BarcodeType = "";
                public string Barcode = "";
            }

            public class PrintImage
            {
                // The picture as base64 (PNG, BMP, …).
                public string Image = "";
            }

            public class Register
            {
                public string Name = "";
                public decimal Quantity;
                public decimal Price;
                public decimal Amount;
                public decimal Tax;
                public int Department;
                public string EAN13 = "";
                public string MeasurementUnit = "";
                // FFD 1.2 measure (tag 2108): 0 = pieces.
                public int? MeasureOfQuantity = 0;
                public int? PackageQuantity;
                public int? SignCalculationObject;
                public int? SignMethodCalculation;
                public int? AgentSign;
                public AgentDataType AgentData;
                public PurveyorDataType PurveyorData;
                public GoodCodeData GoodCodeData;
                public string CountryOfOrigin = "";
                public string CustomsDeclaration = "";
                public decimal? ExciseAmount;
                public string AdditionalAttribute = "";
                // The discount or markup text to print under the line, "" if none.
                [JsonIgnore]
                public string StSkidka = "";
            }

            public class GoodCodeData
            {
                public string Name = "";
                public string BarCode = "";
                public string TryBarCode = "";
                public string MarkingCodeBase64 = "";
                public decimal Quantity = 1;
                public int? PackageQuantity;
                public int? MeasureOfQuantity = 0;
                public bool AcceptOnBad;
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

            public class CheckProp
            {
                public bool Print;
                public bool PrintInHeader;
                public int Teg;
                /// <summary>
                /// Typed as object, so after Json.NET deserialises it a JSON number arrives as long
                /// or double, a string as string, and an object or array as a JToken. Reading code
                /// must convert it rather than cast to a fixed type.
                /// </summary>
                public object Prop;
            }

            public class AdditionalProp
            {
                public bool Print;
                public bool PrintInHeader;
                public string NameProp = "";
                public string Prop = "";
            }

            public class RegKkmOfdType
            {
                public string Command = "";
                public string NameOrganization = "";
                public string InnOrganization = "";
                public string AddressSettle = "";
                public string PlaceSettle = "";
                public string SenderEmail = "";
                public string NameOFD = "";
                public string InnOfd = "";
                public string UrlServerOfd = "";
                public string PortServerOfd = "";
                public string RegNumber = "";
                public string AutomaticNumber = "";
                public string TaxVariant = "";
                public string SignOfAgent = "";
                public int SetFfdVersion;
                public bool EncryptionMode;
                public bool OfflineMode;
                public bool AutomaticMode;
                public bool ServiceMode;
                public bool BSOMode;
                public bool InternetMode;
                public bool SaleExcisableGoods;
                public bool SignOfGambling;
                public bool SignOfLottery;
                public bool SaleMarking;
                public bool SignPawnshop;
                public bool SignAssurance;
            }
        }
        #endregion

        #region Результаты команд
        public enum ExecuteStatus { Ok, Error }

        public class RezultCommand
        {
            /// <summary>
            /// Null until something sets it. DoAdditionalAction sets it; the base job methods that
            /// only write Error leave it null.
            /// </summary>
            public ExecuteStatus? Status;
            public string Error = "";
        }

        /// <summary>
        /// Each result class derives from the one before it: RezultCommandKKm carries the
        /// marking-code list and Status/Error as well as its own check and shift numbers.
        /// </summary>
        public class RezultMarkingCodeValidation : RezultCommand
        {
            public List<tMarkingCodeValidation> MarkingCodeValidation = new List<tMarkingCodeValidation>();

            public class tMarkingCodeValidation
            {
                public string Name = "";
                public string BarCode = "";
                public uint ValidationResult;
                public string DecryptionResult = "";
            }
        }

        public class RezultCommandKKm : RezultMarkingCodeValidation
        {
            public long CheckNumber;
            public int SessionNumber;
            public int SessionCheckNumber;
            public string QRCode = "";
            public int LineLength;
            /// <summary>
            /// Null until GetDataKKT or a driver fills it.
            /// </summary>
            public tInfo Info;

            // The device data read by the driver, with the shift state and cash balance.
            public class tInfo : Kkm
            {
                public int SessionState;
                public decimal BalanceCash;
            }
        }

        public class RezultСounters : RezultCommand
        {
            public List<tСounter> Сounters = new List<tСounter>();

            public class tСounter
            {
                public string СountersType = "";
                public string ReceiptType = "";
                public uint Count;
                public decimal Sum;
                public decimal Cash;
                public decimal ElectronicPayment;
                public decimal AdvancePayment;
                public decimal Credit;
                public decimal CashProvision;
                public decimal Tax20;
                public decimal Tax10;
                public decimal Tax0;
                public decimal TaxNo;
                public decimal Tax120;
                public decimal Tax110;
                public uint CorrectionsCount;
                public decimal CorrectionsSum;
            }
        }
        #endregion

        #region Настройки устройства
        public class TypeDevice
        {
            public enum enUnitDevice { Other, KktUmka }
            /// <summary>
            /// Starts as Other, so settings that name no device type get Other.
            /// </summary>
            public enUnitDevice UnitDevice = enUnitDevice.Other;
        }

        public class SettDevice
        {
            public TypeDevice TypeDevice = new TypeDevice();
            /// <summary>
            /// Starts with the single entry SetDateTime = false, so that key exists even if loaded
            /// settings never mention it. Values are dynamic, so their types are resolved only when
            /// used; reading a key that was never added throws KeyNotFoundException.
            /// </summary>
            public Dictionary<string, dynamic> Paramets = new Dictionary<string, dynamic>() { { "SetDateTime", false } };
        }
        #endregion

        #region Состояние устройства
        /// <summary>
        /// Never null after construction, because the constructor substitutes default settings for
        /// a null argument.
        /// </summary>
        public SettDevice SettDr;
        public int NumUnit;
        public string NameDevice = "";
        /// <summary>
        /// The device data a driver fills in. GetDataKKT hands out copies of it, and
        /// CalkPrintOnPage writes its PrintingWidth.
        /// </summary>
        public Kkm Kkm = new Kkm();
        /// <summary>
        /// Job methods report failure by writing text here; an empty string counts as success in
        /// DoAdditionalAction. Nothing in this class clears it, so text from an earlier job remains
        /// until a driver resets it.
        /// </summary>
        public string Error = "";
        public string Warning = "";
        public string LastError = "";
        public bool IsInit;
        public DateTime IsInitDate;
        public bool IsInitOfd;
        public bool OfdStatusFullRead;
        public DateTime LastReadErrorOFD;
        // 1 shift closed, 2 open, 3 open for more than 24 hours.
        public int SessionOpen;
        // Seconds a job may take.
        public int PeriodWorkCommand = 60;
        // The device's full line width in characters, set when the device is initialised.
        public int MaxPrintingWidth;
        // Tax rate (percent, or -1 for none) → the device's rate index.
        public Dictionary<int, byte> Nalogs = new Dictionary<int, byte>();
        #endregion

        public Unit(SettDevice SettDr, int NumUnit)
        {
            // Replacing null with defaults lets code read SettDr.TypeDevice and SettDr.Paramets
            // without null checks.
            this.SettDr = SettDr ?? new SettDevice();
            this.NumUnit = NumUnit;
        }

        #region Команды
        /// <summary>
        /// The text that the base versions of the job methods below write to Error when a driver
        /// does not override them.
        /// </summary>
        public const string NotSupported = "Команда не поддерживается оборудованием";

        /// <summary>
        /// Each of these base versions only sets Error. The result object is not touched, so its
        /// Status stays null and its numbers keep their defaults. ClearText, Full, ReadInfoReg,
        /// NoInit and the GetCheckAndSession flags are not read here.
        /// </summary>
        public virtual void RegisterCheck(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void OpenShift(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void CloseShift(DataCommand DataCommand, RezultCommandKKm RezultCommand, bool ClearText = false) { Error = NotSupported; }
        public virtual void XReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void OfdReport(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void OpenCashDrawer(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void DepositingCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void PaymentCash(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void GetLineLength(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void KkmRegOfd(DataCommand DataCommand, RezultCommandKKm RezultCommand) { Error = NotSupported; }
        public virtual void GetCounters(DataCommand DataCommand, RezultСounters RezultCommand) { Error = NotSupported; }
        public virtual void ReadStatusOFD(bool Full = false, bool ReadInfoReg = false, bool NoInit = false) { Error = NotSupported; }
        public virtual void GetCheckAndSession(RezultCommandKKm RezultCommand, bool IsSessionNumber = true, bool IsCheckNumber = true) { Error = NotSupported; }

        /// <summary>
        /// The copy is made by serialising Kkm to JSON and reading it back as tInfo. Only what
        /// Json.NET writes for Kkm (its serialisable public members) reaches Info. tInfo's own
        /// fields come back at their defaults unless Kkm carries a member with the same name.
        /// </summary>
        public virtual void GetDataKKT(DataCommand DataCommand, RezultCommandKKm RezultCommand)
        {
            // A copy, so that a later read of the device does not change a result already handed out.
            RezultCommand.Info = JsonConvert.DeserializeObject<RezultCommandKKm.tInfo>(JsonConvert.SerializeObject(Kkm));
            // SessionOpen belongs to the unit, not to Kkm, so the JSON copy cannot carry it and it
            // is set here. BalanceCash is not set in this method.
            RezultCommand.Info.SessionState = SessionOpen;
        }

        /// <summary>
        /// The base version replaces any earlier list with an empty one, ignores InCheck and leaves
        /// Error as it is, so a caller that checks Error sees no failure and gets no validation
        /// entries.
        /// </summary>
        public virtual void ValidationMarkingCode(DataCommand DataCommand, RezultMarkingCodeValidation RezultCommand, bool InCheck = false)
        {
            RezultCommand.MarkingCodeValidation = new List<RezultMarkingCodeValidation.tMarkingCodeValidation>();
        }

        /// <summary>
        /// The result is passed by ref, so an override may swap in another result object, such as a
        /// derived result type. The base version only reports the unit's current Error.
        /// </summary>
        public virtual void DoAdditionalAction(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            // Copies whatever Error holds now, including text left by an earlier job. For example,
            // an Error of "" gives Status Ok and an empty Error.
            RezultCommand.Error = Error;
            RezultCommand.Status = Error == "" ? ExecuteStatus.Ok : ExecuteStatus.Error;
        }
        #endregion

        /// <summary>
        /// Sets the width of this command's lines from the device's width. Nothing changes while
        /// the device has not told its width yet (the driver sets it when it initialises).
        /// </summary>
        public static void CalkPrintOnPage(Unit Unit, DataCommand DataCommand, bool IsReport = false)
        {
            // Writes to the unit's shared Kkm, not to DataCommand, so the width also applies to
            // later commands. DataCommand and IsReport are not read. A width of 0 or less leaves
            // the current PrintingWidth unchanged.
            if (Unit.MaxPrintingWidth > 0)
                Unit.Kkm.PrintingWidth = Unit.MaxPrintingWidth;
        }

        /// <summary>
        /// Lays a text out for lines of Width characters: each line of the text (split at line
        /// breaks) is filled up to a whole number of Width-sized slices, so that a caller that
        /// sends the result in slices of Width starts each line of the text on a new printed line.
        /// </summary>
        public static string GetPrintString(string Str, int Width, char? FillChar = null)
        {
            // A null text yields an empty string rather than an exception.
            if (Str == null) return "";
            // With no usable width the text comes back unchanged, line breaks included.
            if (Width <= 0) return Str;
            // CRLF is turned into LF before splitting, so a Windows line break counts as one
            // break. A lone CR is not split on and counts toward its line's length.
            string[] Lines = Str.Replace("\r\n", "\n").Split('\n');
            var Sb = new System.Text.StringBuilder();
            for (int i = 0; i < Lines.Length; i++)
            {
                string Line = Lines[i];
                Sb.Append(Line);
                // Every line except the last is padded up to the next multiple of Width, and an
                // empty line gets one whole Width of fill, which keeps a blank printed line. For
                // example, with Width 10 the text "abc\n\nde" becomes "abc" plus 7 fill
                // characters, then 10 fill characters, then "de", 22 characters in all. A line of
                // exactly 10 characters gets no fill, and a line of 12 gets 8. The last line is
                // never padded, so "abc\n" gives "abc" plus 7 fill characters. FillChar null means
                // a space.
                if (i < Lines.Length - 1)
                    Sb.Append(FillChar ?? ' ', (Width - Line.Length % Width) % Width + (Line.Length == 0 ? Width : 0));
            }
            return Sb.ToString();
        }
    }
}

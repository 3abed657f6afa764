/*
 * Holds plain public fields with no logic of their own. Every value stays at its default (empty
 * string, zero, false or DateTime.MinValue) until a driver sets it. Dreamkas fills PrintingWidth
 * in ProcessInitDevice. It reads Fn_Number when it builds the fn= part of a document's QR text, so
 * that number must be set before GetUrlDoc runs.
 */
using System;

namespace NordeTo
{
    /// <summary>
    /// The device data the drivers read: format versions, fiscal storage (FN), registration,
    /// the operator (OFD) exchange state, the clock and the printer.
    /// </summary>
    public class Kkm
    {
        public int FfdVersion;
        public int FfdSupportVersion;
        public int FfdMinimumVersion;
        /// <summary>
        /// Dreamkas.ProcessInitDevice sets this to the characters per line of font 0, read from
        /// table 1, index 0. If the shift state or the width read fails, the method returns before
        /// this assignment, so the field keeps its earlier value.
        /// </summary>
        public int PrintingWidth;
        public string Firmware_Version = "";
        public int Firmware_Status;
        public DateTime DateTimeKKT;
        public bool PaperOver;
        public bool PrinterAutomatic;

        // Fiscal storage
        public string Fn_Number = "";
        public int FN_Status;
        public bool FN_IsFiscal;
        public bool FN_MemOverflowl;
        public DateTime FN_DateStart;
        public DateTime FN_DateEnd;

        // Registration
        public string RegNumber = "";
        public string InfoRegKkt = "";
        public string TaxVariant = "";
        public string AddressSettle = "";
        public string PlaceSettle = "";
        public string SenderEmail = "";
        public string AutomaticNumber = "";
        public string SignOfAgent = "";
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

        // Operator (OFD) and tax service
        public string NameOFD = "";
        public string InnOfd = "";
        public string UrlOfd = "";
        public string UrlServerOfd = "";
        public string PortServerOfd = "";
        public string UrlTax = "";
        public string OFD_Error = "";
        public int OFD_NumErrorDoc;
        public DateTime OFD_DateErrorDoc;
    }
}

using System;

namespace NordeTo
{
    public static class Global
    {
        public class SettingsType
        {
            // When the paper runs out, the device is taken as not initialised.
            public bool SetNotActiveOnPaperOver;
            // The firmware image that KktMicroteh's SaveFirmware uploads.
            public string PathFirmwareMicrotehFC = "";
        }

        public static SettingsType Settings = new SettingsType();

        // A number from text; 0 when the text holds none.
        public static int IntParse(string Value)
        {
            int.TryParse((Value ?? "").Trim(), out int Rez);
            return Rez;
        }

        // The message of the innermost exception; "" for none.
        public static string GetInnerErrorMessage(Exception ex)
        {
            if (ex == null) return "";
            while (ex.InnerException != null)
                ex = ex.InnerException;
            return ex.Message;
        }
    }
}

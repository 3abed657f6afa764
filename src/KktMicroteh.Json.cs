using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NordeTo
{
    public partial class KktMicroteh : UnitPort
    {
        public KktMicroteh(SettDevice SettDr, int NumUnit) : base(SettDr, NumUnit)
        {
        }

        /// <summary>
        /// True when the exchange failed (Error is set) or the device answered an ErrorCode other
        /// than 0; then Error starts with Prefix and carries the code and the device's message,
        /// and the result object, when given, gets Status Error and that text.
        /// </summary>
        public bool IsCommandBad(RezultCommand RezultCommand, Dictionary<string, object> Answer, string Prefix)
        {
            if (Error == "" && Answer != null && Answer.ContainsKey("ErrorCode") && Convert.ToInt64(Answer["ErrorCode"]) != 0)
                Error = "( " + Answer["ErrorCode"] + "-" + (Answer.ContainsKey("ErrorMessage") ? Answer["ErrorMessage"] : "") + " )";
            if (Error == "")
                return false;
            if (Prefix != "")
                Error = Prefix + ": " + Error;
            if (RezultCommand != null)
            {
                RezultCommand.Status = ExecuteStatus.Error;
                RezultCommand.Error = Error;
            }
            return true;
        }

        // The members of a JSON object for Data, without the outer braces.
        public string MakeJsonText(Dictionary<string, object> Data)
        {
            string Text = JsonConvert.SerializeObject(Data);
            return Text.Substring(1, Text.Length - 2);
        }

        // The members of a JSON object as plain values: numbers, strings and booleans as they
        // are, objects as dictionaries and arrays as lists.
        public Dictionary<string, dynamic> LoadJsonText(JToken Token)
        {
            var Rez = new Dictionary<string, dynamic>();
            if (Token is JObject Obj)
                foreach (JProperty Prop in Obj.Properties())
                    Rez[Prop.Name] = PlainValue(Prop.Value);
            return Rez;
        }

        private dynamic PlainValue(JToken Token)
        {
            if (Token is JObject)
                return LoadJsonText(Token);
            if (Token is JArray Arr)
                return Arr.Select(PlainValue).ToList();
            return ((JValue)Token).Value;
        }
    }
}

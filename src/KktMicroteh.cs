/*
 * Updates a device's firmware over HTTP and sends it JSON commands. For the SaveFirmware action,
 * DoAdditionalAction copies the firmware image to a new temp folder and posts it to the device's
 * upload page. It then sends StartBootLoader through RunCommand and deletes the temp copy whether
 * or not these steps worked. RunCommand makes one HTTP exchange per call and reports most problems
 * through the shared Error string, so callers must check Error. After SetParam or a fiscal
 * Transaction, it calls itself to poll prnstatus.js until the device is ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.Security;
using SixLabors.ImageSharp;

namespace NordeTo
{
    //===========================================================================================================
    public partial class KktMicroteh : UnitPort
    {
        //-------------------------------------------------------------
        public override void DoAdditionalAction(DataCommand DataCommand, ref RezultCommand RezultCommand)
        {
            CalkPrintOnPage(this, DataCommand, false);

            if (DataCommand.AdditionalActions == "SaveFirmware")
            {
                // These are set before the copy, so they stay changed even when the update fails
                // and the method returns early.
                PeriodWorkCommand = 600;

                IsInit = false;

                // The copy goes into a new GUID-named folder, so the upload always sends a file
                // named mp_image.mp, whatever the source file is called.
                var me_Temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                var me_Path = Path.Combine(me_Temp, "mp_image.mp");

                try
                {
                    Directory.CreateDirectory(me_Temp);
                    System.IO.File.Copy(Global.Settings.PathFirmwareMicrotehFC, me_Path, true);
                }
                catch (Exception ex)
                {
                    Error = "Не удалось скопировать файл прошивки: " + ex.Message;
                    // The new temp folder goes here too, as the finally block below is not reached.
                    try { Directory.Delete(me_Temp, true); } catch (Exception) { }
                    // Returning here skips base.DoAdditionalAction, as every failure path in this
                    // branch does.
                    return;
                }
                try
                {
                    //отправка файла прошивки
                    try
                    {
                        using WebClient me_Client = new WebClient();
                        var me_Url = "http://" + SetPort.IP + ":" + SetPort.Port + "/" + "upload.html";

                        // Sends the file as a multipart POST and blocks until it is done; an error
                        // status from the device throws and is reported below.
                        me_Client.UploadFile(me_Url, "POST", me_Path);
                    }
                    catch (Exception ex)
                    {
                        Error = "Не удалось загрузить прошивку в ККТ: " + ex.Message;
                        return;
                    }

                    // Выполнение команды обновления
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        Dictionary<string, object> me_Data = new Dictionary<string, object>();
                        // Data has no AnswerType and NameDoc is empty, so RunCommand adds the
                        // answer type but does not wrap the data, and StartBootLoader stays at the
                        // top level of the JSON.
                        me_Data.Add("StartBootLoader", 1);
                        me_Data = RunCommand("Command", "", me_Data, DataCommand.NotPrint.Value);
                        if (IsCommandBad(null, me_Data, "Ошибка команды обновления прошивки в ККТ"))
                            return;
                    }
                    catch (Exception ex)
                    {
                        Error = "Ошибка команды обновления прошивки в ККТ: " + ex.Message;
                        return;
                    }
                }
                finally
                {
                    //финал
                    try
                    {
                        // The file is deleted first because a non-recursive Directory.Delete
                        // removes only an empty folder; errors are swallowed so cleanup does not
                        // replace the Error set above.
                        System.IO.File.Delete(me_Path);
                        Directory.Delete(me_Temp);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            base.DoAdditionalAction(DataCommand, ref RezultCommand);
        }
        //-------------------------------------------------------------
        public Dictionary<string, object> RunCommand(string Url, string NameDoc, Dictionary<string, object> Data = null, bool NoPrint = false)
        {
            // counter and me_Param drive a single retry for SetParam: counter 2 switches to a URL
            // without a port, and me_Param false keeps the already changed Data from being wrapped
            // or extended again.
            int counter = 1;
            bool me_Param = true;
            Dictionary<string, dynamic> me_RezultJson;
            var me_UrlPost = "";
            Task<HttpResponseMessage> me_Task;
            Task<String> me_TaskContent;

            while (true)
            {
                me_RezultJson = new Dictionary<string, dynamic>();
                me_UrlPost = null;

                try
                {
                    if ((Url == "SetParam") && (counter == 2))
                        me_UrlPost = "http://" + SetPort.IP + "/" + Url;
                    else
                        me_UrlPost = "http://" + SetPort.IP + ":" + SetPort.Port + "/" + Url;
                }
                catch
                {
                    Error = "Ошибка передачи данных на/из ККТ";
                    return me_RezultJson;
                }

                // A new client is made on each pass and disposed at the end of the loop body;
                // because redirects are not followed, a redirect arrives below as a non-OK status.
                using var me_Client = new HttpClient(new HttpClientHandler
                {
                    AllowAutoRedirect = false,
                });
                me_Client.Timeout = TimeSpan.FromMilliseconds(20000); //timeout
                if (Url == "Transaction")
                    me_Client.Timeout = TimeSpan.FromMilliseconds(30000); //timeout
                me_Task = null;
                me_TaskContent = null;
                // A device name that starts with MicroPay-ФАС forces NoPrint, whatever the caller
                // passed.
                if (NameDevice.IndexOf("MicroPay-ФАС") == 0)
                    NoPrint = true;
                if (Data != null)
                {
                    if (me_Param)
                    {
                        // The AnswerType check also guards wrapping: a dictionary that already has
                        // AnswerType is sent as it is. The caller's dictionary is changed in
                        // place.
                        if (!Data.ContainsKey("AnswerType"))
                        {
                            // This is 33 when NoPrint is false and 1 when it is true.
                            Data.Add("AnswerType", 1 + (NoPrint ? 0 : 32)); //ASYNC|PRINTRESULT 
                            // Wrapping nests the data, as in {NameDoc:{...,"AnswerType":33}}, so
                            // the userPass added next sits at the outer level.
                            if (NameDoc != "")
                                Data = new Dictionary<string, object>() { { NameDoc, Data } };
                        }
                        if (!Data.ContainsKey("userPass"))
                            Data.Add("userPass", AccessPassword); //пароль доступа
                    }
                }

                try
                {
                    StringBuilder me_ParamUrl = new StringBuilder();
                    StringBuilder me_LogParam = new StringBuilder();
                    if (Data != null)
                    {
                        me_ParamUrl.Append("{");
                        me_ParamUrl.Append(MakeJsonText(Data));
                        me_ParamUrl.Append("}");

                        // The shallow copy masks only a top-level userPass in the log; the request
                        // body still carries the real password.
                        var me_LogData = new Dictionary<string, object>(Data);
                        if (me_LogData.ContainsKey("userPass"))
                            me_LogData["userPass"] = "***";
                        me_LogParam.Append("{");
                        me_LogParam.Append(MakeJsonText(me_LogData));
                        me_LogParam.Append("}");
                    }

                    PortLogs.Write(Url + ", " + NameDoc + ", " + me_LogParam.ToString());

                    if (Data == null)
                        me_Task = me_Client.GetAsync(me_UrlPost);
                    else
                        me_Task = me_Client.PostAsync(me_UrlPost, new StringContent(me_ParamUrl.ToString(), Encoding.UTF8, "application/json"));
                    // Wait makes the call synchronous, and failures arrive as an
                    // AggregateException whose inner exception supplies the message used in the
                    // catch.
                    me_Task.Wait();
                    me_TaskContent = me_Task.Result.Content.ReadAsStringAsync();
                    me_TaskContent.Wait();
                }
                catch (Exception ex)
                { //готовность ккт 2 раза 
                    // Only a first SetParam failure is logged and retried; any other failure,
                    // including a failed retry, throws.
                    if ((Url == "SetParam") && (counter == 1))
                    {
                        PortLogs.Read("Error pas 1: " + Global.GetInnerErrorMessage(ex.InnerException));
                        me_Param = false;
                        counter = 2;
                        continue;
                    }
                    else
                        throw new Exception("Ошибка выполнения команды: " + Global.GetInnerErrorMessage(ex.InnerException));
                }

                break;
            }

            // A 500 sets Error before parsing, so an ErrorCode in the body can still be appended
            // below.
            if (me_Task.Result.StatusCode == HttpStatusCode.InternalServerError)
                Error = "(500)";

            var me_RezultString = me_TaskContent.Result;
            PortLogs.Read(me_RezultString);

            try
            {
                JObject me_ResultValues = (JObject)JsonConvert.DeserializeObject(me_RezultString);
                // Only one top-level value is kept: the last one when the first key is kktNumber,
                // otherwise the first.
                if (((JProperty)me_ResultValues.First).Name == "kktNumber")
                    me_RezultJson = LoadJsonText(((JProperty)me_ResultValues.Last).Value);
                else
                    me_RezultJson = LoadJsonText(((JProperty)me_ResultValues.First).Value);
            }
            catch
            {
                // A reply that is not a JSON object also lands here; unparsable SetParam replies
                // are not an error by themselves, and an existing Error is not overwritten.
                if ((Url != "SetParam") && (Error == ""))
                    Error = "Ошибка парсинга отвера от ККТ";
            }

            if ((Error == "") && (me_Task.Result.StatusCode != HttpStatusCode.OK))
                Error = "Ошибка передачи данных на/из ККТ";
            me_Task.Result.Dispose();
            if (Error != "")
            {
                // Codes 0 and 1004 are left out. For example, Error "(500)" with ErrorCode 12 and
                // ErrorMessage "x" becomes "(500) ( 12-x )".
                if (me_RezultJson.ContainsKey("ErrorCode") && (me_RezultJson["ErrorCode"] != 0) && (me_RezultJson["ErrorCode"] != 1004))
                    Error = Error + " ( " + me_RezultJson["ErrorCode"] + "-" + me_RezultJson["ErrorMessage"] + " )";
            }


            // Waits until the device finishes a command that did not fail. It polls prnstatus once a
            // second for at most 90 tries, and always makes at least two calls, because the first
            // good reply is not trusted. After 90 failed tries it returns with the last poll's Error.
            if ((Error == "") && ((Url == "SetParam") || ((Url == "Transaction") && (NameDoc.IndexOf("fiscal") == 0)))) //ждем обработки команды
            {
                System.Threading.Thread.Sleep(1000);

                for (int i = 0; i < 90; i++)
                {
                    // The poll is a GET, and the nested call does not poll in turn; a transport
                    // exception there leaves this method. Data is overwritten, but the command's
                    // own result is still what gets returned.
                    Data = RunCommand("prnstatus.js", "prnstatus");
                    if (IsCommandBad(null, Data, "ККМ не подключена!"))
                    {
                        // A failed poll clears Error, so it does not hide a later good status; the
                        // last one keeps it, so a device that never gets ready is not shown as done.
                        if (i == 89)
                            break;
                        Error = "";
                        System.Threading.Thread.Sleep(1000);
                    }
                    else if (i > 0)
                        break;
                }
            }
            return me_RezultJson;
        }
    }
}

/*
 * Turns HTTP responses into calls to a success or error delegate. OnResponse handles
 * Windows.Web.Http responses and OnResponse2 handles System.Net.Http responses along a parallel
 * path. A status other than OK is logged and reported as Request_Failed. Otherwise the body is
 * read, parsed into a JsonNode and classified through its code, returnCode or message field as
 * success, unauthorized or anything else. Success passes the raw body to the response delegate,
 * every other result passes it to the error delegate, and unauthorized also posts logout_host over
 * the named-pipe client.
 */
using System;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CommunityToolkit.Mvvm.DependencyInjection;
using VoipLiteTransport.Services;
using HttpResponseMessage = Windows.Web.Http.HttpResponseMessage;

namespace VoipLiteUtilities.Models.Network
{
    public class MessageApiHandler : IResponseHandler
    {
        private readonly Action<string> _responseDelegate;
        private readonly Action<HttpHead.RequestStatus, string> _errorDelegate;
        /// <summary>
        /// Resolved from the Ioc container when the handler is constructed; if none is registered
        /// it is null and the logout post is skipped.
        /// </summary>
        private readonly NamedPipeClient _transportClient =
            Ioc.Default.GetService<NamedPipeClient>();

        /// <summary>
        /// Both delegates are optional; a missing one means that outcome is dropped without notice.
        /// </summary>
        public MessageApiHandler(Action<string> responseDelegate = null,
            Action<HttpHead.RequestStatus, string> errorDelegate = null)
        {
            _responseDelegate = responseDelegate;
            _errorDelegate = errorDelegate;
        }

        /// <summary>
        /// async void, so callers cannot await completion or observe exceptions, and the delegates
        /// may fire after the caller has returned. Only status Ok continues; any other code,
        /// including 201 or 204, goes to OnError.
        /// </summary>
        public async void OnResponse(HttpHead head, HttpResponseMessage responseMsg)
        {
            if (responseMsg == null)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"responseMsg is null, url: {head.Uri}");
                return;
            }

            LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, $"OnResponse {head.Uri} {responseMsg.StatusCode}");

            if (responseMsg.StatusCode != Windows.Web.Http.HttpStatusCode.Ok)
            {
                OnError(head, responseMsg);
                return;
            }

            if (!responseMsg.IsSuccessStatusCode)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "MessageAPIHandler IsSuccessStatusCode false");
            }

            OnLog(head, responseMsg);

            string strContent;
            try
            {
                strContent = await responseMsg.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"OnResponse read content failed, url: {head.Uri}, {e.Message}");
                // A failed read is reported like a transport failure, with an empty body.
                _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Failed, "");
                return;
            }

            LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, $"OnResponse {head.Uri} {strContent}");

            // Null means the body was empty, not wrapped in braces or brackets, or not valid JSON.
            var jToken = ParseStringToJToken(strContent);

            if (jToken == null)
            {
                _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Respose_Illage, strContent);
                return;
            }

            // Every outcome decided from the body uses Request_Complete, even when it goes to the
            // error delegate; only the earlier failures use other statuses.
            var status = HttpHead.RequestStatus.Request_Complete;
            string decodeResponse = "success"; //无该字段时默认为成功
            switch (jToken)
            {
                case JsonObject jsonObject:
                {
                    // The first key present wins: {"code":"200","returnCode":"90"} is success
                    // because returnCode is never read. An object with none of the three keys,
                    // such as {"data":1}, stays success.
                    if (jsonObject.ContainsKey("code"))
                    {
                        decodeResponse = DecodeResponseKeyCode(jsonObject["code"]);
                    }
                    else if (jsonObject.ContainsKey("returnCode"))
                    {
                        decodeResponse = DecodeResponseKeyReturnCode(jsonObject["returnCode"]);
                    }
                    else if (jsonObject.ContainsKey("message"))
                    {
                        decodeResponse = DecodeResponseKeyMessage(jsonObject["message"]);
                    }

                    break;
                }
                // A non-empty array is success; an empty one becomes "unsuccess", which is simply
                // not success and so reaches the error delegate.
                case JsonArray jsonArray:
                {
                    if (jsonArray.Count > 0)
                    {
                        LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "MessageAPIHandler OnResponse jToken is array");
                    }
                    else
                    {
                        decodeResponse = "unsuccess";
                    }

                    break;
                }
            }

            if (decodeResponse == "success")
            {
                _responseDelegate?.Invoke(strContent);
            }
            else
            {
                _errorDelegate?.Invoke(status, strContent);
            }

            // Unauthorized has already gone to the error delegate above; it also triggers a logout
            // request with an empty payload.
            if (decodeResponse == "unauthorized")
            {
                _transportClient?.PostMessage("", "logout_host");
            }
        }

        /// <summary>
        /// JsonNode.ToString gives a string value without quotes and a number as its digits, so
        /// both "200" and 200 yield success. "AUCENTICATION_FAIL" yields unauthorized. JSON null or
        /// any other value yields empty, which the caller treats as failure.
        /// </summary>
        private static string DecodeResponseKeyCode(JsonNode jToken)
        {
            var returnCodeValue = jToken?.ToString();
            if (string.IsNullOrEmpty(returnCodeValue))
            {
                return "";
            }
            

            switch (returnCodeValue)
            {
                case "SUCCESS":
                case "200":
                    return "success";
                case "AUCENTICATION_FAIL":
                    return "unauthorized";
                default:
                    return "";
            }
        }
        
        /// <summary>
        /// The same scheme as the code field: 0 or "0" is success, 90 is unauthorized, and
        /// everything else is empty and therefore a failure.
        /// </summary>
        private static string DecodeResponseKeyReturnCode(JsonNode jToken)
        {
            var returnCodeValue = jToken?.ToString();
            if (string.IsNullOrEmpty(returnCodeValue))
            {
                return "";
            }

            switch (returnCodeValue)
            {
                case "0":
                    return "success";
                case "90":
                    return "unauthorized";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Only the exact, case-sensitive text Unauthorized is recognised; "unauthorized" or "OK"
        /// maps to empty and is reported as an error.
        /// </summary>
        private static string DecodeResponseKeyMessage(JsonNode jToken)
        {
            var messageValue = jToken?.ToString();
            if (string.IsNullOrEmpty(messageValue))
            {
                return "";
            }

            if (messageValue == "Unauthorized")
            {
                return "unauthorized";
            }

            return "";
        }

        /// <summary>
        /// Every unusable input returns null, because JsonNode.Parse("null") yields a null
        /// reference. After trimming, the text must start and end with braces or with brackets. So
        /// ' {"a":1} ' parses, while true or a quoted string returns null unparsed, and malformed
        /// text such as {bad} throws and is caught.
        /// </summary>
        private static JsonNode ParseStringToJToken(string strInput)
        {
            if (string.IsNullOrWhiteSpace(strInput))
            {
                return JsonNode.Parse("null");
            }

            strInput = strInput.Trim();
            if (strInput.StartsWith("{") && strInput.EndsWith("}") ||
                strInput.StartsWith("[") && strInput.EndsWith("]"))
            {
                JsonNode jToken;
                try
                {
                    jToken = JsonNode.Parse(strInput);
                }
                catch (JsonException ex)
                {
                    Console.WriteLine(ex.Message);
                    jToken = JsonNode.Parse("null");
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                    jToken = JsonNode.Parse("null");
                }

                return jToken;
            }

            return JsonNode.Parse("null");
        }

        /// <summary>
        /// Set-Cookie values are masked, with the header name matched case-insensitively. The last
        /// line interpolates the Content object itself, not the body text. Errors go through
        /// Logger.Write at WARN and successes through Logger.WriteLocal at INFO.
        /// </summary>
        private void OnLog(HttpHead head, HttpResponseMessage responseMsg, bool isError = false)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($"MessageAPIHandler - Request completed, status [{responseMsg.StatusCode}]\n");
            stringBuilder.Append($"MessageAPIHandler - Client request: {head.Uri}\n");
            stringBuilder.Append($"MessageAPIHandler - Client request-id: {head.RequestID}\n");
            stringBuilder.Append("MessageAPIHandler - Server response header: \n");
            foreach (var h in responseMsg.Headers)
            {
                var resp = h.Value;
                if (h.Key.Contains("set-cookie", StringComparison.OrdinalIgnoreCase))
                {
                    resp = "******";
                }

                stringBuilder.Append($"{h.Key} : {resp}\n");
            }

            stringBuilder.Append($"MessageAPIHandler - Server ip: {head.IP}\n");
            stringBuilder.Append($"MessageAPIHandler - Server response error: {responseMsg.Content}\n");
            if (isError)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, stringBuilder.ToString());
            }
            else
            {
                LogUtil.Logger.WriteLocal(LogUtil.LogLevel.INFO, stringBuilder.ToString());
            }
        }

        /// <summary>
        /// For status failures the error delegate receives Request_Failed and no response text.
        /// </summary>
        private void OnError(HttpHead head, HttpResponseMessage responseMsg)
        {
            OnLog(head, responseMsg, true);
            _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Failed, "");
        }


        /// <summary>
        /// Same flow as OnResponse, but the status must equal HttpStatusCode.OK, and the body is
        /// not written to the debug log before parsing.
        /// </summary>
        public async void OnResponse2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg)
        {
            if (responseMsg == null)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"responseMsg is null, url: {head.Uri}");
                return;
            }

            LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, $"OnResponse2 {head.Uri} {responseMsg.StatusCode}");

            if (responseMsg.StatusCode != HttpStatusCode.OK)
            {
                OnError2(head, responseMsg);
                return;
            }

            if (!responseMsg.IsSuccessStatusCode)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "MessageAPIHandler IsSuccessStatusCode false");
            }

            OnLog2(head, responseMsg);

            string strContent;
            try
            {
                strContent = await responseMsg.Content.ReadAsStringAsync();
            }
            catch (Exception e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"OnResponse2 read content failed, url: {head.Uri}, {e.Message}");
                _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Failed, "");
                return;
            }

            var jToken = ParseStringToJToken(strContent);

            if (jToken == null)
            {
                _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Respose_Illage, strContent);
                return;
            }

            var status = HttpHead.RequestStatus.Request_Complete;
            string decodeResponse = "success"; //无该字段时默认为成功
            // The classification is identical to OnResponse, so a change to one path needs
            // mirroring in the other.
            switch (jToken)
            {
                case JsonObject jsonObject:
                {
                    if (jsonObject.ContainsKey("code"))
                    {
                        decodeResponse = DecodeResponseKeyCode(jsonObject["code"]);
                    }
                    else if (jsonObject.ContainsKey("returnCode"))
                    {
                        decodeResponse = DecodeResponseKeyReturnCode(jsonObject["returnCode"]);
                    }
                    else if (jsonObject.ContainsKey("message"))
                    {
                        decodeResponse = DecodeResponseKeyMessage(jsonObject["message"]);
                    }

                    break;
                }
                case JsonArray jsonArray:
                {
                    if (jsonArray.Count > 0)
                    {
                        LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "MessageAPIHandler OnResponse jToken is array");
                    }
                    else
                    {
                        decodeResponse = "unsuccess";
                    }

                    break;
                }
            }

            if (decodeResponse == "success")
            {
                _responseDelegate?.Invoke(strContent);
            }
            else
            {
                _errorDelegate?.Invoke(status, strContent);
            }

            if (decodeResponse == "unauthorized")
            {
                _transportClient?.PostMessage("", "logout_host");
            }
        }

        /// <summary>
        /// System.Net.Http exposes each header as a sequence of values, so they are joined with
        /// commas; masking and log levels match OnLog.
        /// </summary>
        private void OnLog2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg, bool isError = false)
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.Append($"MessageAPIHandler - Request completed, status [{responseMsg.StatusCode}]\n");
            stringBuilder.Append($"MessageAPIHandler - Client request: {head.Uri}\n");
            stringBuilder.Append($"MessageAPIHandler - Client request-id: {head.RequestID}\n");
            stringBuilder.Append("MessageAPIHandler - Server response header: \n");
            foreach (var h in responseMsg.Headers)
            {
                string resp;
                if (h.Key.Contains("set-cookie", StringComparison.OrdinalIgnoreCase))
                {
                    resp = "******";
                }
                else
                {
                    resp = string.Join(",", h.Value);
                }
                

                stringBuilder.Append($"{h.Key} : {resp}\n");
            }

            stringBuilder.Append($"MessageAPIHandler - Server ip: {head.IP}\n");
            stringBuilder.Append($"MessageAPIHandler - Server response error: {responseMsg.Content}\n");
            if (isError)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, stringBuilder.ToString());
            }
            else
            {
                LogUtil.Logger.WriteLocal(LogUtil.LogLevel.INFO, stringBuilder.ToString());
            }
        }

        /// <summary>
        /// Mirrors OnError for the System.Net.Http path.
        /// </summary>
        private void OnError2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg)
        {
            OnLog2(head, responseMsg, true);
            _errorDelegate?.Invoke(HttpHead.RequestStatus.Request_Failed, "");
        }
    }
}

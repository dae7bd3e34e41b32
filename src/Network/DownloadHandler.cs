/*
 * Takes the reply to a download request and writes its body to the file named by the request head.
 * It reports success with the saved path and failure with a status and message through two
 * optional callbacks. OnResponse handles the Windows.Web.Http reply type and OnResponse2 the
 * System.Net.Http one, with OnError and OnError2 logging the details of a failing reply. Each
 * response method checks the status, then the save path, reads the whole body into memory, and
 * tries the file write up to five times with a pause after any IO or access error. Both response
 * methods are async void, so callers can't await them and see the result only through the
 * callbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static VoipLiteUtilities.Models.Network.HttpHead;
using System.Net;
using System.Threading;
using Windows.Web.Http;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;

namespace VoipLiteUtilities.Models.Network
{
	public class DownloadHandler : IResponseHandler
	{
		/// <summary>
		/// Counts all attempts, not extra ones: the loop runs i = 1 through 5, so the file is
		/// opened at most five times before failure is reported.
		/// </summary>
		const int NumberOfRetries = 5;
		/// <summary>
		/// Milliseconds passed to Thread.Sleep after each failed attempt; this blocks the running
		/// thread, so five failures hold it for about 500 ms.
		/// </summary>
		const int DelayOnRetry = 100;

		/// <summary>
		/// Receives the saved file path on success; either callback may be null, and each call uses
		/// ?. so a missing one silently drops that outcome.
		/// </summary>
		readonly Action<string> _responseDelegate;
		readonly Action<RequestStatus, string> _errorDelegate;

		public DownloadHandler(Action<string> responseDelegate = null, Action<RequestStatus, string> errorDelegate = null)
		{
			_responseDelegate= responseDelegate;
			_errorDelegate = errorDelegate;
		}

		public async void OnResponse(HttpHead head, HttpResponseMessage responseMsg)
		{
			// A null reply is only logged; no callback fires, so the caller hears nothing.
			if (responseMsg == null)
			{
				LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"responseMsg is null, url: {head.Uri}");
				return;
			}
			LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, $"OnResponse {head.Uri} {responseMsg.StatusCode}");

			// Any status other than 200 goes to OnError, which reports Request_Failed, so a 204 or
			// 206 reply also counts as a failure.
			if (responseMsg.StatusCode != Windows.Web.Http.HttpStatusCode.Ok)
			{
				OnError(head, responseMsg);
				return;    
			}

			if (!responseMsg.IsSuccessStatusCode)
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
				return;
			}

			// The save path is checked before the body is read, so a missing path is reported
			// without touching the content.
			if (string.IsNullOrEmpty(head.SaveFilePath))
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Respose_Illage, "save path file empty");
				return;
			}

			IBuffer outputStream;
			try
			{
				outputStream = await responseMsg.Content.ReadAsBufferAsync();
			}
			catch (Exception e)
			{
				LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"OnResponse read content failed, url: {head.Uri}, {e.Message}");
				_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
				return;
			}
			// An empty or null body is reported as illegal, like a missing save path.
			if (outputStream != null && outputStream.Length > 0)
			{
				for (int i = 1; i <= NumberOfRetries; ++i)
				{
					try
					{
						using FileStream fileStream = File.Open(head.SaveFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
						// AsStream makes a new stream over the buffer on each attempt, starting at
						// offset 0, so no rewind is needed here.
						outputStream.AsStream().CopyTo(fileStream);
						// The file is still open with FileShare.None while this callback runs,
						// since the using declaration disposes it only when the try block is left.
						_responseDelegate?.Invoke(head.SaveFilePath);
						return;
					}
					catch (IOException e)
					{
						LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Write file get IOException: " + e.Message);
						Thread.Sleep(DelayOnRetry);
					}
					catch (UnauthorizedAccessException e)
					{
						LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Write file get UnauthorizedAccessException: " + e.Message);
						Thread.Sleep(DelayOnRetry);
					}
				}
				// Reached only after all five attempts have thrown.
				_errorDelegate?.Invoke(RequestStatus.Request_Complete, "Failed to save file!!!");
			}
			else
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Respose_Illage, "response body empty");
			}
		}
		/// <summary>
		/// Same sequence as OnResponse for a System.Net.Http reply, where the body is a Stream that
		/// must be rewound before each attempt.
		/// </summary>
		public async void OnResponse2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg)
		{
			if (responseMsg == null)
			{
				LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"responseMsg is null, url: {head.Uri}");
				return;
			}
			LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, $"OnResponse2 {head.Uri} {responseMsg.StatusCode}");

			if (responseMsg.StatusCode != System.Net.HttpStatusCode.OK)
			{
				OnError2(head, responseMsg);
				return;
			}

			if (!responseMsg.IsSuccessStatusCode)
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
				return;
			}

			if (string.IsNullOrEmpty(head.SaveFilePath))
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Respose_Illage, "save path file empty");
				return;
			}

			Stream outputStream;
			try
			{
				outputStream = await responseMsg.Content.ReadAsStreamAsync();
			}
			catch (Exception e)
			{
				LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, $"OnResponse2 read content failed, url: {head.Uri}, {e.Message}");
				_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
				return;
			}
			if (outputStream != null && outputStream.Length > 0)
			{
				for (int i = 1; i <= NumberOfRetries; ++i)
				{
					try
					{
						using FileStream fileStream = File.Open(head.SaveFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
						// A failed partial copy leaves the stream part way, so each attempt starts
						// from the beginning of the body.
						outputStream.Position = 0;
						outputStream.CopyTo(fileStream);
						_responseDelegate?.Invoke(head.SaveFilePath);
						return;
					}
					catch (IOException e)
					{
						// Logs the whole exception, stack trace included, where the other handlers
						// log only its message.
						LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Write file get exception: " + e);
						Thread.Sleep(DelayOnRetry);
					}
					catch (UnauthorizedAccessException e)
					{
						LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Write file get UnauthorizedAccessException: " + e.Message);
						Thread.Sleep(DelayOnRetry);
					}
				}
				_errorDelegate?.Invoke(RequestStatus.Request_Complete, "Failed to save file!!!");
			}
			else
			{
				_errorDelegate?.Invoke(RequestStatus.Request_Respose_Illage, "response body empty");
			}
		}

		/// <summary>
		/// Builds a single WARN entry with the status, request URI, request id, headers and server
		/// address, then reports Request_Failed with an empty message. A header whose name contains
		/// set-cookie in any case has its value masked, so "Set-Cookie: id=1" is logged as
		/// "Set-Cookie : ******".
		/// </summary>
		private void OnError(HttpHead head, HttpResponseMessage responseMsg)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append($"DownloadHandler - Request completed, status [{responseMsg.StatusCode}]\n");
			sb.Append($"DownloadHandler - Client request: {head.Uri}\n");
			sb.Append($"DownloadHandler - Client request-id: {head.RequestID}\n");

			sb.Append($"DownloadHandler - Server response header: \n");

			foreach (KeyValuePair<string, string> header in responseMsg.Headers)
			{
				string val = header.Value;
				if (header.Key.Contains("set-cookie", StringComparison.OrdinalIgnoreCase))
				{
					val = "******";
				}

				sb.Append($"{header.Key} : {val}\n");
			}

			sb.Append($"DownloadHandler - Server ip: {head.IP}\n");
			sb.Append($"DownloadHandler - Server response error: {responseMsg.Content}\n");
			LogUtil.Logger.Write(LogUtil.LogLevel.WARN, sb.ToString());

			_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
		}

		private void OnError2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg)
		{
			StringBuilder sb = new StringBuilder();
			sb.Append($"DownloadHandler - Request completed, status [{responseMsg.StatusCode}]\n");
			sb.Append($"DownloadHandler - Client request: {head.Uri}\n");
			sb.Append($"DownloadHandler - Client request-id: {head.RequestID}\n");

			sb.Append($"DownloadHandler - Server response header: \n");

			// System.Net.Http headers carry several values each, which are joined with commas,
			// e.g. ["a","b"] becomes "a,b"; the mask is applied after the join, so every value of
			// a cookie header is hidden.
			foreach (KeyValuePair<string, IEnumerable<string>> header in responseMsg.Headers)
			{
				var val = string.Join(",", header.Value);
				if (header.Key.Contains("set-cookie", StringComparison.OrdinalIgnoreCase))
				{
					val = "******";
				}

				sb.Append($"{header.Key} : {val}\n");
			}

			sb.Append($"DownloadHandler - Server ip: {head.IP}\n");
			sb.Append($"DownloadHandler - Server response error: {responseMsg.Content}\n");
			LogUtil.Logger.Write(LogUtil.LogLevel.WARN, sb.ToString());

			_errorDelegate?.Invoke(RequestStatus.Request_Failed, "");
		}
	}
}

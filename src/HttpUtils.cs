/*
 * Sends one HTTP request with optional headers and an optional UTF-8 body, and returns the
 * response body decoded as UTF-8. Any failure is logged and gives null, including an error status,
 * which GetResponse raises as a WebException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace winform1
{
	public static class HttpUtils
	{
		public static string Http(string url, string method, string contentType, string body, Dictionary<string, string> headers)
		{
			try
			{
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
				request.Method = method;
				request.ContentType = contentType;
				if (headers != null)
				{
					foreach (KeyValuePair<string, string> header in headers)
					{
						request.Headers[header.Key] = header.Value;
					}
				}
				// A null body opens no request stream, as a GET needs.
				if (body != null)
				{
					byte[] data = Encoding.UTF8.GetBytes(body);
					using (Stream stream = request.GetRequestStream())
					{
						stream.Write(data, 0, data.Length);
					}
				}
				using (WebResponse response = request.GetResponse())
				using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
				{
					return reader.ReadToEnd();
				}
			}
			catch (Exception ex)
			{
				WriteLog.WritetoLog("请求失败 " + url + " : " + ex.Message);
				return null;
			}
		}
	}
}

/*
 * Streams a URL to a file in 64 KiB chunks, then compares the file's MD5 with the expected hex
 * string. Events fire in this order: start with the given total, a running byte count after each
 * chunk, the check, and done only if both the download and the check succeed. A failure is logged
 * and ends the run without done.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace winform1
{
	public class DownloadThread
	{
		public event Action<long> eventDownloadStart;

		public event Action<long> eventDownloadIng;

		public event Action eventCheckingMd5;

		public event Action eventDownloadDone;

		public void RunMethod(string url, string saveFile, long totalSize, string md5)
		{
			try
			{
				eventDownloadStart?.Invoke(totalSize);
				using (WebResponse response = WebRequest.Create(url).GetResponse())
				using (Stream input = response.GetResponseStream())
				using (FileStream output = File.Create(saveFile))
				{
					byte[] buffer = new byte[65536];
					long curDownloadSize = 0L;
					int num;
					while ((num = input.Read(buffer, 0, buffer.Length)) > 0)
					{
						output.Write(buffer, 0, num);
						curDownloadSize += num;
						eventDownloadIng?.Invoke(curDownloadSize);
					}
				}
				eventCheckingMd5?.Invoke();
				if (GetMD5FromFile(saveFile) != md5)
				{
					WriteLog.WritetoLog("文件校验失败: " + saveFile);
					return;
				}
			}
			catch (Exception ex)
			{
				WriteLog.WritetoLog("下载失败 " + url + " : " + ex.Message);
				return;
			}
			eventDownloadDone?.Invoke();
		}

		public static string GetMD5FromFile(string path)
		{
			using (MD5 md5 = MD5.Create())
			using (FileStream stream = File.OpenRead(path))
			{
				// The hash comes out as lowercase hex without dashes, so bytes AB 01 give "ab01",
				// and md5 must be given in that form to match.
				return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
			}
		}
	}
}

/*
 * A WebClient that also keeps the HTTP status code, cookies and full body bytes of the last
 * response it received, overwriting them on each request.
 */
using System;
using System.IO;
using System.Net;

namespace LantaTec
{
	public class WebClientWithResponse : WebClient
	{
		public byte[] Response { get; private set; }
		public HttpStatusCode ResponseCode { get; private set; }

		public CookieCollection ResponseCookies { get; private set; }

		protected override WebResponse GetWebResponse(WebRequest request)
		{
			// The body is buffered so that it can be read here and again by the caller.
			if (request is HttpWebRequest httpRequest)
				httpRequest.AllowReadStreamBuffering = true;
			WebResponse response = base.GetWebResponse(request);

			// Non-HTTP responses leave the properties with their previous values, and only this
			// synchronous overload records anything.
			if (response is HttpWebResponse httpResponse)
			{
				ResponseCode = httpResponse.StatusCode;
				ResponseCookies = httpResponse.Cookies;

				Stream stream = httpResponse.GetResponseStream();
				using (MemoryStream memoryStream = new MemoryStream())
				{
					stream.CopyTo(memoryStream);
					Response = memoryStream.ToArray();
				}
				stream.Position = 0;
			}

			return response;
		}
	}
}

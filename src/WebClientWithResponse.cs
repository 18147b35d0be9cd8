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
			WebResponse response = base.GetWebResponse(request);

			// Body, status and cookies are captured only for HTTP responses. Otherwise the
			// properties keep the previous request's values.
			if (response is HttpWebResponse r)
			{
				ResponseCode = r.StatusCode;
				ResponseCookies = r.Cookies;

				using (Stream stream = r.GetResponseStream())
				using (MemoryStream memoryStream = new MemoryStream())
				{
					stream.CopyTo(memoryStream);
					Response = memoryStream.ToArray();
				}
			}

			return response;
		}
	}
}

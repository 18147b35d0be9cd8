/*
 * Adds two helpers: a SHA-256 hex digest of a string, and a way to list every cookie in a
 * CookieContainer by reading its private tables through reflection.
 */
using System;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Net;
using Polly;
using System.Security.Cryptography;

namespace LantaTec
{
	public static class extensions
	{
		/// <summary>
		/// Calcola il valore hash sha256 di una stringa
		/// </summary>
		/// <param name="text">La stringa da elaborare</param>
		public static string sha256(this string text)
		{
			var hasher = new SHA256Managed();
			var hash = new StringBuilder();
			// The text is hashed as UTF-8 and each of the 32 digest bytes becomes two lowercase
			// hex digits, so the result is always 64 characters; a byte of 10 becomes 0a.
			byte[] digest = hasher.ComputeHash(Encoding.UTF8.GetBytes(text));
			foreach (byte theByte in digest)
			{
				hash.Append(theByte.ToString("x2"));
			}
			return hash.ToString();
		}

		/// <summary>
		/// Vengono estratti tutti i cookies da un'istanza di System.Net.Cookiecontainer
		/// </summary>
		/// <param name="cookieContainer">L'elenco Cookies da estrarre</param>
		public static IEnumerable<Cookie> GetAllCookies(this CookieContainer cookieContainer)
		{
			Hashtable domains = (Hashtable)cookieContainer.GetType().GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cookieContainer);
			IList<Cookie> cookies = new List<Cookie>();
			// Enumerating the domain Hashtable throws InvalidOperationException if the table
			// changes during the pass. The pass is then retried after 1 second, up to three more
			// times, before the exception escapes.
			ISyncPolicy policy = Policy.Handle<InvalidOperationException>()
									 .WaitAndRetry(
									 new TimeSpan[]
									 {                                  
		                                  TimeSpan.FromSeconds(1),
		                                  TimeSpan.FromSeconds(1),
		                                  TimeSpan.FromSeconds(1)
									 }
		                         );

			return policy.Execute(() =>
			{
				// Clearing first keeps cookies from a failed pass from being counted twice.
				cookies.Clear();
				foreach (DictionaryEntry pathDictEntry in domains)
				{
					SortedList pathList = (SortedList)pathDictEntry.Value.GetType().GetField("m_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pathDictEntry.Value);
					foreach (var entry in pathList)
					{
						var cookieCollection = (CookieCollection)((DictionaryEntry)entry).Value;
						foreach (Cookie cookie in cookieCollection)
						{
							cookies.Add(cookie);
						}
					}
				}
				return cookies;
			});
		}
	}
}

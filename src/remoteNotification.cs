/*
 * Holds notification text fields as strings, with NotifDate parsing DataNotifica again on every
 * read.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

#nullable disable


public class remoteNotification
{
    public string DataNotifica { get; set; }
    /// <summary>
    /// Needs the exact invariant-culture format yyyy-MM-dd HH:mm:ss with a 24-hour clock; a null or
    /// mismatched value returns the current local time instead.
    /// </summary>
    public DateTime NotifDate { get {try {return DateTime.ParseExact(DataNotifica, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);}catch {return DateTime.Now;} } }
    public string TestoNotifica { get; set; }
    public string Letto { get; set; }
}

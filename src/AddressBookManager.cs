/*
 * Persists app data as files in the user's documents folder. Credentials, geofence events and two
 * device lists go through XmlSerializer via the generic Deserialize and Serialize helpers, while
 * the geofencing log is kept as plain text lines. Every save truncates and rewrites its whole
 * file, and every load builds new objects from the file. Only the address book and IOT book
 * methods take the shared semaphore, so their reads and writes run one at a time across both
 * files. IOT device Ssid and Pwd values are converted by EldaDex.generateEncryptedData on save and
 * by EldaDex.decipherData on load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using static System.Environment;
namespace LantaTec
{
   public static class AddressBookManager
    {
        /// <summary>
        /// Count 1 makes this a single lock shared by the address book and IOT book methods.
        /// SemaphoreSlim isn't reentrant, so a method holding it that called another guarded method
        /// would wait forever.
        /// </summary>
        static SemaphoreSlim addbsem = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Paths are computed once at type initialization; since they are public and writable,
        /// reassigning one redirects every later load and save of that file.
        /// </summary>
        public static string addpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "addressbook.xml");
        public static string iotpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "iotbook.xml");
        public static string credpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "credentials.xml");
        public static string logpath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "log.xml");
        public static string eventspath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "geoevents.xml");

        /// <summary>
        /// Returns null when no credentials file exists. A file that isn't valid XML for authInfo
        /// makes Deserialize throw, and nothing here catches that, so it reaches the caller.
        /// </summary>
        public static authInfo GetAuthInfo()
        {

            if (!File.Exists(credpath))
            {
                return null;
            }
            else
            {
                authInfo info;
                using (StreamReader reader = new StreamReader(credpath))
                {
                    string data = reader.ReadToEnd();
                    info = AddressBookManager.Deserialize<authInfo>(data);
                }

                if (info != null)
                    return info;
                else
                    return null;
            }
        }

        /// <summary>
        /// The false argument truncates credpath. If Serialize fails it returns an empty string, so
        /// the file then holds just a line break.
        /// </summary>
        public static void SaveAuthinfo(authInfo info)
        {

            using (StreamWriter file = new StreamWriter(credpath, false))
            {
                string xml = AddressBookManager.Serialize(info);
                file.WriteLine(xml);
                xml = null;
                file.Close();
            }
        }

        /// <summary>
        /// Reads the file as raw text, one list entry per line, with no XML parsing despite the
        /// file name. A missing file yields an empty list.
        /// </summary>
        public static List<string> GetGeoFencingLog()
        {

            if (!File.Exists(logpath))
            {
                return new List<string>();
            }
            else
            {
                List<string> entries = new List<string>();
                using (StreamReader reader = new StreamReader(logpath))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        entries.Add(line); // Add to list.

                    }

                }

                if (entries != null)
                    return entries;
                else
                    return null;
            }
        }

        public static List<deviceInfo> GetAddressBook()
        {
            // Wait comes before the try so the finally only releases a semaphore that was actually
            // acquired.
            addbsem.Wait();
            try
            {
                if (!File.Exists(addpath))
                {
                    return new List<deviceInfo>();
                }
                else
                {
                    List<deviceInfo> devices;
                    using (StreamReader reader = new StreamReader(addpath))
                    {
                        string data = reader.ReadToEnd();
                        // A parse failure is treated like a missing file and yields an empty list.
                        // Any other failure, such as an unreadable file, falls to the outer catch
                        // and returns null, so callers must handle both results.
                        try
                        {
                            devices = AddressBookManager.Deserialize<List<deviceInfo>>(data);
                        }
                        catch
                        {
                            return new List<deviceInfo>();
                        }
                    }

                    if (devices != null)
                        return devices;
                    else
                        return null;
                }
            }
            catch
            {
                return null;
            }
            finally
            {
                addbsem.Release();
            }
        }

        public static void SaveAddressBook(List<deviceInfo> devs)
        {

            addbsem.Wait();
            try
            {
                // Exceptions from opening or writing are caught and ignored, so the caller gets no
                // signal that the save did not happen.
                using (StreamWriter file = new StreamWriter(addpath, false))
                {
                    string xml = AddressBookManager.Serialize(devs);
                    file.WriteLine(xml);
                    xml = null;
                    file.Close();
                }
            }
            catch
            {

            }
            finally
            {
                addbsem.Release();
            }
        }



        public static List<deviceInfoIOT> GetIOTBook()
        {
            addbsem.Wait();
            try
            {
                if (!File.Exists(iotpath))
                {
                    return new List<deviceInfoIOT>();
                }
                else
                {
                    List<deviceInfoIOT> devices;
                    using (StreamReader reader = new StreamReader(iotpath))
                    {
                        try
                        {
                            string data = reader.ReadToEnd();
                            devices = AddressBookManager.Deserialize<List<deviceInfoIOT>>(data);
                        }
                        catch
                        {
                            return new List<deviceInfoIOT>();
                        }
                    }

                    if (devices != null)
                    {

                     // One try covers both fields of a device. If Ssid conversion throws, that
                     // device keeps its stored Pwd too, and the loop moves on to the next device.
                     foreach (deviceInfoIOT devi in devices)
                     {
                        try
                        {
                            if (devi.Ssid != null)
                            {
                                   devi.Ssid = lantatec_ios.ServiceClasses.EldaDex.decipherData(devi.Ssid);
                            }
                            if (devi.Pwd != null)
                            {
                                   devi.Pwd = lantatec_ios.ServiceClasses.EldaDex.decipherData(devi.Pwd);
                            }
                        }
                        catch (Exception)
                        {
                        }
                     }

                     return devices;
                    }
                    else
                        return null;
                }
            }
            catch
            {
                // Unlike GetAddressBook, an unexpected error here yields an empty list rather than
                // null.
                return new List<deviceInfoIOT>();
            }
            finally
            {
                addbsem.Release();
            }
        }

        public static void SaveIOTBook(List<deviceInfoIOT> devs)
        {
            
            // This runs before the semaphore is taken and rewrites Ssid and Pwd on the caller's
            // own objects. After the call the list passed in holds converted values, so saving the
            // same objects again without reloading through GetIOTBook converts them a second time.
            foreach (deviceInfoIOT devi in devs)
            {
                if (devi.Ssid != null)
                {
                    devi.Ssid = lantatec_ios.ServiceClasses.EldaDex.generateEncryptedData(devi.Ssid);
                }
                if (devi.Pwd != null)
                {
                    devi.Pwd = lantatec_ios.ServiceClasses.EldaDex.generateEncryptedData(devi.Pwd);
                }
            }
                
            addbsem.Wait();
            try
            {
                using (StreamWriter file = new StreamWriter(iotpath, false))
                {
                    string xml = AddressBookManager.Serialize(devs);
                    file.WriteLine(xml);
                    xml = null;
                    file.Close();
                }
            }
            catch
            {
                System.Console.WriteLine("Error occured saving Addressbook");
            }
            finally
            {
                addbsem.Release();
            }

        }

        /// <summary>
        /// Same pattern as GetAuthInfo: no semaphore and no catch, with an empty list for a missing
        /// file.
        /// </summary>
        public static List<GFEvent> GetGeoEvents()
        {
            if (!File.Exists(eventspath))
            {
                return new List<GFEvent>();
            }
            else
            {
                List<GFEvent> events;
                using (StreamReader reader = new StreamReader(eventspath))
                {
                    string data = reader.ReadToEnd();
                    events = AddressBookManager.Deserialize<List<GFEvent>>(data);
                }

                if (events != null)
                    return events;
                else
                    return null;
            }
        }

        public static void SaveGeoEvents(List<GFEvent> evs)
        {
            using (StreamWriter file = new StreamWriter(eventspath, false))
            {
                string xml = AddressBookManager.Serialize(evs);
                file.WriteLine(xml);
                xml = null;
                file.Close();
            }
        }

        /// <summary>
        /// Writes each string on its own line so GetGeoFencingLog reads back the same entries, as
        /// long as no entry itself contains a line break.
        /// </summary>
        public static void SaveGeoFencingLog(List<string> lines)
        {
            using (StreamWriter file = new StreamWriter(logpath, false))
            {

                foreach (string line in lines)
                {
                    file.WriteLine(line);
                }

                file.Close();
            }
        }

        /// <summary>
        /// The XML root must match T. XmlSerializer throws InvalidOperationException on malformed
        /// or mismatched input, and each caller either catches that or lets it propagate.
        /// </summary>
        public static T Deserialize<T>(string xml)
        {


            XmlSerializer serializer = new XmlSerializer(typeof(T));
            return (T)serializer.Deserialize(new System.IO.StringReader(xml));

        }

        /// <summary>
        /// Uses the runtime type of o, so a null argument throws NullReferenceException here,
        /// outside the try. A serialization error instead returns an empty string, which the save
        /// methods write out as is.
        /// </summary>
        public static string Serialize(Object o)
        {


            XmlSerializer serializer = new XmlSerializer(o.GetType());
            try
            {
                string xml;
                using (System.IO.StringWriter writer = new System.IO.StringWriter())
                {
                    serializer.Serialize(writer, o);
                    xml = writer.ToString();
                }

                GC.Collect();
                return xml;
            }
            catch
            {
                return "";
            }
            finally
            {
                serializer = null;
                GC.Collect();
            }
        }
    }
}

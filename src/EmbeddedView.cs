/*
 * Keeps versioned copies of the app's embedded web pages in an "embedded" folder of the personal
 * documents directory, with one "ver<version>" subfolder per version. Shared preferences hold the
 * current and previous version codes. setEmbedVersion moves the current code into the previous
 * slot and deletes the folder of the version it pushes out. DefaultEmbed reinstalls the archive
 * bundled in the app assets. Sync first makes sure a valid local copy exists, then asks the server
 * for its latest version and, if that differs, downloads and unpacks it in the background.
 * UnZipAssets writes a "<version>.txt" marker only after a complete unpack, and both install paths
 * check that marker before trusting a folder.
 */
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Java.Util.Zip;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;


namespace LantaTec
{
    public static class  EmbeddedView
    {

        /// <summary>
        /// Version code of the archive shipped in the app assets. Sync treats any stored version
        /// lower than this as outdated.
        /// </summary>
        static public string firstVersionCode()
        {
            return "234";
        }
        static string getRemoteEmbeddedVersion ()
        {
            return "https://portal.vendor.example/iot/ver.php";
        }

        /// <summary>
        /// The remote archive name is "ver" plus the version, the same naming DefaultEmbed uses for
        /// the asset. For example, version "250" gives ver250.zip.
        /// </summary>
        static string getRemoteEmbeddedZip(string version)
        {
            return "https://portal.vendor.example/iot/ver"+ version + ".zip";
        }

        /// <summary>
        /// Creates the folder on demand, so every caller gets a directory that exists. DefaultEmbed
        /// relies on this before it deletes the folder recursively.
        /// </summary>
        static string getEmbeddedPageFolder()
        {
            string documentsPath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments));
            string embeddedPath = Path.Combine(documentsPath, "embedded");

            if (!Directory.Exists(embeddedPath))
            {
                Directory.CreateDirectory(embeddedPath);
            }
            return embeddedPath;
        }

        /// <summary>
        /// Wipes every installed version, unpacks the bundled archive and records it as current.
        /// UnZipAssets recreates the deleted root folder through Mkdirs. The previous version is
        /// then overwritten with "0". This replaces the older code that setEmbedVersion stored,
        /// whose folder the wipe has already removed.
        /// </summary>
        public static void DefaultEmbed()
        {
            var parent = getEmbeddedPageFolder();
            Directory.Delete(parent, true);
            // Reading Assets needs GlobalValues.mainVC to be set at this point.
            System.IO.Stream stream = GlobalValues.mainVC.Assets.Open("ver"+ firstVersionCode () + ".zip", Access.Streaming);
            UnZipAssets(stream, parent, firstVersionCode());
            setEmbedVersion(firstVersionCode());
            setPrevEmbedVersion("0");
        }
        /// <summary>
        /// Returns null until a version has been recorded. Sync and getCurrentFolder both handle
        /// that case.
        /// </summary>
        static public string getEmbedVersion()
        {
            var context = Android.App.Application.Context;
            var settings = PreferenceManager.GetDefaultSharedPreferences(context);
            var version = settings.GetString("EmbeddedVersion", null);
            settings.Dispose();
            return version;
        }
        static public string getPrevEmbedVersion()
        {
            var context = Android.App.Application.Context;
            var settings = PreferenceManager.GetDefaultSharedPreferences(context);
            var version = settings.GetString("PrevEmbeddedVersion", null);
            settings.Dispose();
            return version;
        }
        /// <summary>
        /// Reads the current and previous codes before writing anything. It then shifts the old
        /// current code into the previous slot and deletes the old previous version's folder,
        /// unless that is the version being installed. Example: current "240", previous "235" and
        /// new "250" leave current "250" and previous "240", and ver235 is removed. Passing null
        /// removes the key.
        /// </summary>
        static public void setEmbedVersion(string version)
        {
            var prev = getEmbedVersion();

            var prevVersion = getPrevEmbedVersion();
            var context = Android.App.Application.Context;
            var settings = PreferenceManager.GetDefaultSharedPreferences(context);

            var editor = settings.Edit();
            if (version == null)
                editor.Remove("EmbeddedVersion");
            else
                editor.PutString("EmbeddedVersion", version);

            editor.Commit();
            settings.Dispose();
            editor.Dispose();
            // This must run after prevVersion has been read, because it overwrites that same key.
            setPrevEmbedVersion(prev);
            if (prevVersion != null && Directory.Exists(getCurrentFolder(prevVersion)) && version != prevVersion)
                Directory.Delete(getCurrentFolder(prevVersion), true);

        }
        static public void setPrevEmbedVersion(string version)
        {
            var context = Android.App.Application.Context;
            var settings = PreferenceManager.GetDefaultSharedPreferences(context);

            var editor = settings.Edit();
            if (version == null)
                editor.Remove("PrevEmbeddedVersion");
            else
                editor.PutString("PrevEmbeddedVersion", version);

            editor.Commit();

        }

        /// <summary>
        /// Without an argument it uses the stored version. If nothing is stored, the folder name is
        /// just "ver".
        /// </summary>
        static public string getCurrentFolder (string version = null)
        {
            return Path.Combine(getEmbeddedPageFolder(), "ver"+ (version!=null? version: getEmbedVersion())); 
        }
        static public string getCurrentPath(string version =null)
        {
            return Path.Combine(getCurrentFolder(version), "index.html");
        }
        static public string getCurrentHelp(string version = null)
        {
            return Path.Combine(getCurrentFolder(version), "helpinstaller.html");
        }

        static public void Sync()
        {
            string last_version;
            string path = "";
            string filename = "embedded.zip";
            string version = getEmbedVersion();
            if (version == null)
            {
                version = firstVersionCode();
            }
            else
            {
                // Compares version strings without parsing them: a longer string counts as larger,
                // and equal lengths compare as text. Example: "1000" against "234" gives 4 - 3 = 1
                // and is kept. "199" against "234" compares negative and falls back to the bundled
                // code.
                var comp = version.Length != firstVersionCode().Length ? version.Length - firstVersionCode().Length : String.Compare(version, firstVersionCode());
                if (comp < 0)
                {
                    version = firstVersionCode();
                }

            }

            string documentsPath = getEmbeddedPageFolder();

            // Removes a download left over from an earlier run. File.Delete does nothing if the
            // file is missing.
            System.IO.File.Delete(System.IO.Path.Combine(documentsPath, filename));

            path = Path.Combine(documentsPath, "ver" + version);
            // Only a complete unpack writes this marker, so a missing marker triggers a full
            // reinstall of the bundled pages.
            if (File.Exists(path + "/" + version + ".txt") == false)
            {
               DefaultEmbed();
            }
            var remoteEmbeddedVersion = new Uri(getRemoteEmbeddedVersion());

            System.Net.WebClient myWebClient = new System.Net.WebClient();

            try
            {
                NameValueCollection myNameValueCollection = new NameValueCollection();

                // Sends an empty POST form. The reply body carries the server's latest version
                // code.
                Byte[] responseArray = myWebClient.UploadValues(remoteEmbeddedVersion.ToString(), myNameValueCollection);

            last_version ="";
                // A nonzero setWebviewVersion from the settings overrides the server and pins that
                // version, padded to three digits. For example, 7 becomes "007".
                if (GlobalValues.setWebviewVersion == 0)
                {
                    last_version = System.Text.Encoding.Default.GetString(responseArray);
                    if (last_version != null)
                        last_version = last_version.Trim().TrimEnd('\r', '\n');
                }
                else
                {
                    last_version = GlobalValues.setWebviewVersion.ToString().PadLeft(3, '0');
                }
                // Nothing is downloaded when the installed version already matches.
                if (last_version == getEmbedVersion())
                    return;

                // Runs when the asynchronous download finishes, after Sync has returned, using
                // last_version and documentsPath captured from this call. Any failure inside is
                // caught and leaves the stored version unchanged. This includes e.Result throwing
                // for a failed download.
                myWebClient.DownloadDataCompleted += (s, e) =>
                {
                    try
                    {
                        var data = e.Result;

                        var zipPath = Path.Combine(documentsPath, filename);
                        File.WriteAllBytes(zipPath, data);

                        var versionFolder = Path.Combine(documentsPath, "ver" + last_version);
                        if (Directory.Exists(versionFolder))
                            Directory.Delete(versionFolder, true);

                        System.IO.Stream assetStream = System.IO.File.OpenRead(zipPath);

                        // The stored version switches only if unpacking reported success and the
                        // marker file exists.
                        if (UnZipAssets(assetStream, documentsPath, last_version) && File.Exists(versionFolder + "/" + last_version + ".txt"))
                            setEmbedVersion(last_version);
                        System.IO.File.Delete(System.IO.Path.Combine(documentsPath, filename));
                    }
                    catch (System.Exception er)
                    {
                        var err = er.Message;
                        err = "";
                    }
                };
                var zipUri = new Uri(getRemoteEmbeddedZip(last_version));

                myWebClient.DownloadDataAsync(zipUri);

            }
            catch (Exception ex)
            {
                // A failed version query or a bad URI ends Sync here without a message and leaves
                // the local pages as they are.
                string errMessage = ex.Message.ToString();
                errMessage = errMessage + "!";
            }

        }


        /// <summary>
        /// Returns the absolute path of an archive entry, or null if the entry resolves outside
        /// destPath. Example: destPath /x/embedded with entry "../a.html" resolves to /x/a.html,
        /// which lacks the /x/embedded/ prefix, so the result is null. The separator is added
        /// before the prefix test, so a sibling such as /x/embedded2 is rejected too.
        /// </summary>
        private static string resolveEntryPath(string destPath, string entryName)
        {
            var root = Path.GetFullPath(destPath);
            var rootWithSep = root.EndsWith(Path.DirectorySeparatorChar) ? root : root + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(Path.Combine(root, entryName));
            if (!full.StartsWith(rootWithSep, StringComparison.Ordinal) && full != root)
                return null;
            return full;
        }

        /// <summary>
        /// Unpacks a zip stream into destPath. It returns true only if every entry resolved inside
        /// destPath and every file was written, though errors whose message mentions __MACOSX are
        /// ignored. On success it writes "ok" to ver&lt;last_version&gt;/&lt;last_version&gt;.txt,
        /// so the archive must create that folder or the write throws. Folders come only from
        /// directory entries, and files use CreateNew. A file whose parent folder was never
        /// created, or a file that already exists, therefore fails.
        /// </summary>
        static public bool UnZipAssets(System.IO.Stream assetStream, string destPath, string last_version)
        {
            byte[] buffer = new byte[1024];
            int length;

            Java.IO.File destdir = new Java.IO.File(destPath);
            destdir.Mkdirs();

            try
            {
                // Clears any earlier copy of this version. The exception thrown for a missing
                // folder is ignored.
                System.IO.Directory.Delete(Path.Combine(destPath, "ver" + last_version ), true);
                    }
            catch (Exception)
            {
            }
            bool validatefile = false;


            using (ZipInputStream zip = new ZipInputStream(assetStream))
            {
                // Becomes true once the stream is wrapped and stays true unless some entry fails.
                validatefile = true;
                while (true)
                {
                    var entry = zip.NextEntry;
                    if (entry == null)
                        break;

                    var entryPath = resolveEntryPath(destPath, entry.Name);
                    if (entryPath == null)
                    {
                        Console.WriteLine("ERROR: entry outside destination " + entry.Name);
                        validatefile = false;
                        entry.Dispose();
                        continue;
                    }

                    if (entry.IsDirectory)
                    {
                        Java.IO.File dirs = new Java.IO.File(entryPath);
                        dirs.Mkdirs();
                    }
                    else
                    {
                        try
                        {
                            using (FileStream fout = new FileStream(entryPath, FileMode.CreateNew))
                            {
                                // Java's ZipInputStream.Read returns -1 at the end of the current
                                // entry, not at the end of the whole archive.
                                while ((length = zip.Read(buffer)) != -1)
                                {
                                    fout.Write(buffer, 0, length);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("ERROR: " + ex.Message);
                            if (ex.Message.LastIndexOf("__MACOSX") < 0)
                                validatefile = false;
                        }
                        entry.Dispose();
                    }
                }
                if (validatefile)
                {

                    // destPath is reused here to hold the path of the marker file.
                    destPath = destPath + "/ver" + last_version +"/"+ last_version + ".txt";
                    File.WriteAllText(destPath, "ok");
                }
            }
            return validatefile;
        }
    }
}

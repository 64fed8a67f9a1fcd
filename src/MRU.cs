/*
 * Finds the browser's default profile from profiles.ini and fills the taskbar jump list from a
 * copy of its places.sqlite history. Each load method copies the database to the local Temp folder
 * and opens it with SQLite. It queries the copy, passes entries to Win7Interop and commits the
 * jump list, then closes the connection and deletes the copy. LoadRecent adds only visits newer
 * than the date field, which advances, so repeated calls on one instance add each visit once.
 * LoadFrequent clears recent items, takes the most-visited pages up to the jump list's limit,
 * downloads each favicon into the local profile's Cache folder, and adds the pages with those
 * icons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace Winfox
{
    public class MRU
    {
        /// <summary>
        /// Set by SetConnection. It is null when an old Temp copy cannot be deleted, and both load
        /// methods check for that before opening.
        /// </summary>
        private System.Data.SQLite.SQLiteConnection sql_con;
        /// <summary>
        /// This UTC watermark starts at construction time. LoadRecent adds only visits later than
        /// it and moves it to each added visit's time.
        /// </summary>
        private DateTime date = DateTime.Now.ToUniversalTime();
        /// <summary>
        /// Path of the temporary database copy, which is deleted after each load.
        /// </summary>
        private string target;

        /// <summary>
        /// Keeps the last path= and isrelative= values seen in profiles.ini. When a new [profile
        /// section starts after a default=1 line, the loop stops, so the kept values belong to the
        /// default section; with no default=1, the last section wins. Lines are lowercased, which
        /// makes key matching case-insensitive but also lowercases the path. Example:
        /// path=Profiles/abc.default with isrelative=1 resolves to the roaming data folder plus
        /// Profiles\abc.default.
        /// </summary>
        private static string Profile()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox");
            string path = Path.Combine(dir, "profiles.ini");
            if (!File.Exists(path))
            {
                System.Windows.MessageBox.Show("Winfox cannot find your Firefox profile!", "Failed to find Firefox profile");
                // Thread.Abort raises ThreadAbortException on the calling thread, so nothing after
                // it runs on that thread.
                System.Threading.Thread.CurrentThread.Abort();
            }
            StreamReader sr = new StreamReader(path);
            bool isRelative = false;
            string result = "";
            bool isDefault = false;
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().ToLower();
                if (line.StartsWith("[profile"))
                {
                    if (isDefault)
                        break;
                }
                if (line.StartsWith("isrelative="))
                    isRelative = line.Replace("isrelative=", "") == "1" ? true : false;
                else if (line.StartsWith("path="))
                    result = line.Replace("path=", "").Replace("/", "\\");
                else if (line.StartsWith("default="))
                    isDefault = line.Replace("default=", "") == "1" ? true : false;
            }
            sr.Close();
            sr.Dispose();
            // Relative paths are joined to the roaming data folder; absolute ones are used as
            // stored.
            result = isRelative ? Path.Combine(dir, result) : result;
            if (!Directory.Exists(result))
            {
                System.Windows.MessageBox.Show("Winfox cannot find your Firefox profile!", "Failed to find Firefox profile");
                System.Threading.Thread.CurrentThread.Abort();
            }
            return result;
        }

        /// <summary>
        /// Runs the same scan as Profile but returns the default section's path= value unresolved.
        /// LocalProfile treats that value as relative to local app data.
        /// </summary>
        private static string ProfileName()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Mozilla\Firefox");
            string path = Path.Combine(dir, "profiles.ini");
            if (!File.Exists(path))
            {
                System.Windows.MessageBox.Show("Winfox cannot find your Firefox profile!", "Failed to find Firefox profile");
                System.Threading.Thread.CurrentThread.Abort();
            }
            StreamReader sr = new StreamReader(path);
            string name = "";
            bool isDefault = false;
            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().ToLower();
                if (line.StartsWith("[profile"))
                    if (isDefault)
                        break;
                if (line.StartsWith("path="))
                    name = line.Replace("path=", "").Replace("/", "\\");
                else if (line.StartsWith("default="))
                    isDefault = line.Replace("default=", "") == "1" ? true : false;
            }
            sr.Close();
            sr.Dispose();
            return name;
        }

        /// <summary>
        /// Local counterpart of the profile folder, where LoadFrequent stores downloaded icons
        /// under Cache.
        /// </summary>
        public static string LocalProfile()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Mozilla\Firefox");
            string path = Path.Combine(dir, ProfileName());
            if (!Directory.Exists(path))
            {
                System.Windows.MessageBox.Show("Winfox cannot find your Firefox profile!", "Failed to find Firefox profile");
                System.Threading.Thread.CurrentThread.Abort();
            }
            return path;
        }
        
        /// <summary>
        /// The database is copied rather than opened in place, so each query runs on a snapshot. A
        /// stale copy that cannot be deleted leaves sql_con null instead of throwing.
        /// </summary>
        private void SetConnection()
        {
            string places = Path.Combine(Profile(), "places.sqlite");
            target = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Temp"), "places.sqlite");
            if (File.Exists(target))
            {
                try
                {
                    File.Delete(target);
                }
                catch (IOException)
                {
                    sql_con = null;
                    return;
                }
            }
            // File.Copy here does not overwrite, so the target must be gone, which the delete
            // above ensures.
            File.Copy(places, target);

            sql_con = new System.Data.SQLite.SQLiteConnection("Data Source=" + target + ";Version=3;New=False;Compress=True;");
        }

        public void LoadRecent(DateTime start, string firefoxPath, Win7Interop win7)
        {
            SetConnection();
            if (sql_con == null)
                return;
            sql_con.Open();
            try
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = sql_con.BeginTransaction())
                using (System.Data.SQLite.SQLiteCommand command = sql_con.CreateCommand())
                {
                    // Dividing visit_date by 1000000 gives the seconds that SQLite's 'unixepoch'
                    // modifier takes. Rows come oldest first, so date ends at the newest visit
                    // added.
                    string sql = "SELECT datetime(moz_historyvisits.visit_date/1000000,'unixepoch'), moz_places.url, moz_places.title FROM moz_places, moz_historyvisits WHERE moz_places.id = moz_historyvisits.place_id and moz_historyvisits.visit_type = 1 order by datetime(moz_historyvisits.visit_date/1000000,'unixepoch')";
                    command.CommandText = sql;
                    System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader();
                    while (reader.Read())
                    {
                        DateTime currentdate = reader.GetDateTime(0);
                        // Rows at or before the watermark are skipped. With date 10:00, visits at
                        // 9:59 and 10:00 are skipped, and one at 10:05 is added and becomes the
                        // new date.
                        if (date.CompareTo(currentdate) >= 0)
                            continue;
                        date = currentdate;
                        string url = reader.GetString(1);
                        // Pages without a title use their URL as the label.
                        string title = reader.IsDBNull(2) ? url : reader.GetString(2);
                        win7.AddToRecent(title, firefoxPath, "\"" + url + "\"", firefoxPath, 1);
                    }
                    reader.Close();
                    reader.Dispose();
                    transaction.Commit();
                }
                win7.CommitJumpList();
            }
            finally
            {
                sql_con.Close();
                sql_con.Dispose();
                File.Delete(target);
            }
            GC.Collect();
        }

        public void LoadFrequent(string firefoxPath, Win7Interop win7)
        {
            // Recent items are cleared first, so each pass rebuilds the list instead of adding to
            // it.
            win7.ClearRecentItems();
            SetConnection();
            if (sql_con == null)
                return;
            sql_con.Open();
            try
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = sql_con.BeginTransaction())
                using (System.Data.SQLite.SQLiteCommand command = sql_con.CreateCommand())
                {
                    // At most win7.MaxRecent() rows come back. DISTINCT collapses the repeats that
                    // joining moz_historyvisits gives for each visit. Only pages with a favicon
                    // row appear, because of the join on favicon_id.
                    string sql = "SELECT DISTINCT moz_places.visit_count, moz_places.url, moz_places.title, moz_favicons.url, moz_favicons.data FROM moz_places, moz_historyvisits, moz_favicons WHERE moz_places.id = moz_historyvisits.place_id AND moz_places.favicon_id = moz_favicons.id ORDER BY moz_places.visit_count DESC LIMIT " + win7.MaxRecent();
                    command.CommandText = sql;
                    System.Data.SQLite.SQLiteDataReader reader = command.ExecuteReader();

                    ArrayList list = new ArrayList();

                    while (reader.Read())
                    {
                        int count = reader.GetInt32(0);
                        string url = reader.GetString(1);
                        string title = reader.IsDBNull(2) ? url : reader.GetString(2);
                        string icon = reader.GetString(3);
                        // Each row becomes [count, url, title, iconUrl] so that Comparer can sort
                        // by element 0.
                        ArrayList items = new ArrayList(3);
                        items.Add(count);
                        items.AddRange(new string[] { url, title, icon });
                        list.Add(items);
                    }

                    // here we sort
                    list.Sort(new Comparer());

                    // here we insert into the Start Menu Jump List
                    foreach (ArrayList items in list)
                    {
                        string url = (string)items[1];
                        string title = (string)items[2];
                        string icon = (string)items[3];

                        // Icons go in the local profile's Cache folder, which is created if
                        // absent.
                        string temp = Path.Combine(LocalProfile(), "Cache");
                        if (!Directory.Exists(temp))
                            Directory.CreateDirectory(temp);

                        // The title becomes a file name without invalid characters or parentheses.
                        // "News: Today (1)" becomes "News Today 1.ico", while "example.com"
                        // becomes "example.ico" because ChangeExtension replaces the text after
                        // the last dot. Titles that reduce to the same name share one file.
                        string name = title;
                        foreach (char c in Path.GetInvalidFileNameChars())
                            name = name.Replace(c.ToString(), "");
                        name = name.Replace("(", "").Replace(")", "");
                        string iconFile = Path.Combine(temp, name);
                        iconFile = Path.ChangeExtension(iconFile, ".ico");
                        // A failed download skips the page, so it is left out of the jump list.
                        try
                        {
                            System.Net.WebClient wc = new System.Net.WebClient();
                            wc.DownloadFile(icon, iconFile);
                            win7.AddToRecent(title, firefoxPath, url, iconFile, 0);
                        }
                        catch (Exception)
                        {
                        }
                        reader.Close();
                        reader.Dispose();
                    }
                    transaction.Commit();
                    transaction.Dispose();
                }
                win7.CommitJumpList();
            }
            finally
            {
                sql_con.Close();
                sql_con.Dispose();
                File.Delete(target);
            }
            GC.Collect();
        }

        /// <summary>
        /// Orders rows ascending by the visit count in element 0, so counts 5 and 12 put 5 first.
        /// Equal counts compare as 0.
        /// </summary>
        public class Comparer : IComparer
        {
            public int Compare(object x, object y)
            {
                ArrayList a = (ArrayList)x;
                ArrayList b = (ArrayList)y;

                if (!((int)a[0]).Equals((int)b[0]))
                    return ((int)a[0]).CompareTo(((int)b[0]));
                else
                    return 0;
            }
        }
    }
}

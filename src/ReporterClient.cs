/*
 * Keeps crashes in a local LiteDB file, asks the user whether to send them, and posts them as JSON
 * to a reporting service. SaveToFile writes crashes; LoadAndPrompt later decides from the stored
 * user choice and the newest prompt time whether to show the dialog, upload everything or do
 * nothing. LoadAndReport uploads all stored crashes in one request and clears them only when the
 * server answers 200 OK. The "ask" collection holds the user's choice, and "history" holds the
 * prompt times.
 */
using CrashReporter.Model;
using CrashReporter.Ui;
using LiteDB;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Windows.Forms;

namespace CrashReporter
{
    /// <summary>
    /// Stores crash reports in a local LiteDB file and uploads them to a reporting service. Every
    /// database method but LoadFromFile opens and disposes its own LiteDatabase on DbFile.
    /// </summary>
    public class ReporterClient
    {
        /// <summary>
        /// Stored under id 1 in the "ask" collection; Send says whether to upload without asking.
        /// </summary>
        public class UserOption
        {
            public bool Send { get; set; }
        }
        /// <summary>
        /// Blocks on .Result until the response arrives. It returns true only for 200 OK; any
        /// exception, such as an unreachable server or a bad ServerAddress, returns false.
        /// </summary>
        public bool Report(CrashModel crash)
        {
            try
            {
                var client= new HttpClient();
                client.BaseAddress = new Uri(ServerAddress);
                // The relative path is appended to ServerAddress only because that base ends in a
                // slash; without one, its last segment would be replaced.
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, "Crash/ReportOne");
                request.Content = new StringContent(JsonConvert.SerializeObject(crash), System.Text.Encoding.UTF8, "application/json");
                var result = client.SendAsync(request).Result;
                return result.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        
        public bool Report(Exception exception)
        {
            try
            {
                HttpClient client = new HttpClient
                {
                    BaseAddress = new Uri(ServerAddress)
                };
                var crash = CrashModel.Create(exception, ApplicationName, VersionName);
                HttpResponseMessage response = client.PostAsJsonAsync("Crash/ReportOne", crash).Result;

                return response.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch(Exception e)
            {
                return false;
            }
        }
        /// <summary>
        /// Sends the whole list in one request to the batch endpoint, so it either all counts as
        /// delivered or none does.
        /// </summary>
        public bool Report(List<CrashModel> crashes)
        {
            try
            {
                var client = new HttpClient { BaseAddress = new Uri(ServerAddress) };
                HttpResponseMessage response = client.PostAsJsonAsync("Crash/ReportAll", crashes).Result;
                return response.StatusCode == System.Net.HttpStatusCode.OK;
            }
            catch (Exception e)
            {
                return false;
            }
        }
        public DateTime GetLastPromptTime()
        {
            using (var db = new LiteDatabase(DbFile))
            {
                var collection = db.GetCollection<ReportHistory>("history");
                // Descending by Time, so the first hit is the newest prompt. An empty history
                // gives DateTime.MinValue, so every stored crash counts as newer.
                var item = collection.Find(Query.All("Time", Query.Descending), 0, int.MaxValue).FirstOrDefault();
                return item == null ? DateTime.MinValue : item.Time;
            }
        }
        public void SavePromptTime()
        {
            using (var db = new LiteDatabase(DbFile))
            {
                var collection = db.GetCollection<ReportHistory>("history");
                // Each call adds a row rather than replacing one; only the newest row is read
                // back.
                var item = new ReportHistory { Time = DateTime.Now };
                collection.Insert(item);
            }
        }
        /// <summary>
        /// The database is opened in shared mode, which opens the file for each operation only, so
        /// callers can still count, read and delete through the returned collection while the
        /// other methods open the same file.
        /// </summary>
        public ILiteCollection<CrashModel> LoadFromFile()
        {
            var db = new LiteDatabase($"Filename={DbFile};Connection=shared");
            var collection = db.GetCollection<CrashModel>("crashes");
            return collection;
        }
        public void LoadAndReport()
        {
            var col = LoadFromFile();
            // Nothing is sent when the file holds no crashes.
            if (col.Count() > 0)
            {
                var list = col.Find(Query.All(Query.Ascending), 0, int.MaxValue).ToList();
                if (Report(list))
                {
                    // Deleting only after a 200 OK keeps the crashes for a later attempt when the
                    // upload fails.
                    col.DeleteAll();
                }
            }
        }
        public void LoadAndPrompt()
        {
            var userOption = GetUserOption();
            // Null means no choice has been stored under id 1, so the user is asked.
            if (userOption == null)
            {
                var lastPromptTime = GetLastPromptTime();
                var col = LoadFromFile();
                if (col.Count() > 0)
                {
                    var list = col.Find(Query.All(Query.Ascending), 0, int.MaxValue).ToList();
                    // Example: the last prompt was at 10:00 and crashes were stored at 09:00 and
                    // 11:00; only the 11:00 one is newer, and that is enough to show the dialog.
                    if (list.FindAll(item => item.DateCreated > lastPromptTime).Count > 0)
                    {
                        var dlg = ReportForm.Create(this, ApplicationName);
                        dlg.ShowDialog();
                        return;
                    }
                }
            }
            else if (userOption.Send)
            {
                LoadAndReport();
            }
        }
        public void SaveToFile(Exception exception)
        {
            using (var db = new LiteDatabase(DbFile))
            {
                var collection = db.GetCollection<CrashModel>("crashes");
                // Fills the same fields as CrashModel.Create, using this client's application and
                // version names.
                var crash = new CrashModel
                {
                    DateCreated = DateTime.Now,
                    DateUpdated = DateTime.Now,
                    HResult = exception.HResult,
                    Message = exception.Message,
                    Source = exception.Source,
                    StackTrace = exception.StackTrace,
                    Version = VersionName,
                    ApplicationName = ApplicationName
                };
                collection.Insert(crash);
            }
        }
        public void DontAskAgain(bool send)
        {
            using (var db = new LiteDatabase(DbFile))
            {
                var collection = db.GetCollection<UserOption>("ask");
                // Upserting under the fixed id 1 keeps one option document, which GetUserOption
                // reads back.
                collection.Upsert(1, new UserOption { Send = send });
            }
        }
        public UserOption GetUserOption()
        {
            try
            {
                using (var db = new LiteDatabase(DbFile))
                {
                    var collection = db.GetCollection<UserOption>("ask");
                    return collection.FindById(1);
                }
            }
            catch
            {
                // A failed read is treated as a choice not to send, so LoadAndPrompt neither
                // prompts nor uploads.
                return new UserOption { Send = false };
            }

        }
        public string DbFile { get; set; }
        public string ServerAddress { get; set; } = "http://crashreport.example/api/";
        public string VersionName { get; set; }
        public string ApplicationName { get; set; }
        public ReporterClient(string applicationName, string versionName)
        {
            ApplicationName = applicationName;
            VersionName = versionName;
            var folderpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var path = System.IO.Path.Combine("ValriNia", applicationName);
            // The file sits at %AppData%\ValriNia\<applicationName>\crashes.bson. The path segment
            // is used as written.
            var dbfile = System.IO.Path.Combine(folderpath, path, "crashes.bson");
            var folder = new System.IO.DirectoryInfo(folderpath);
            // CreateSubdirectory also creates missing parent folders and does not fail if the
            // folder already exists. This lets LiteDB create the file there.
            folder.CreateSubdirectory(path);
            DbFile = dbfile;
        }
    }
}

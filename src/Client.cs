/*
 * Keeps one process-wide client that stores crashes, the user's send choice and prompt history in
 * a LiteDB file, and posts crashes as JSON to a server. Create must run before GetInstance, which
 * returns null until then. SaveToFile adds crashes to the "crashes" collection. LoadAndPrompt then
 * either shows the report form or calls LoadAndReport, which deletes stored crashes only after the
 * server answers OK. Most methods open the database file and dispose it again before returning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CrashReporter.Model;
using LiteDB;
using RestSharp;

namespace CrashReporter {
    public class Client {
        /// <summary>
        /// Stays null until Create runs; a later Create replaces it.
        /// </summary>
        private static Client _instance;

        /// <summary>
        /// Takes dbFile before serverAddress, while Create takes them in the opposite order.
        /// </summary>
        private Client(string applicationName, Guid appVersionGuid, string dbFile, string serverAddress) {
            AppVersionGuid = appVersionGuid;
            DbFile = dbFile;
            ServerAddress = serverAddress;
            ApplicationName = applicationName;
        }

        public string DbFile { get; set; }
        public string ServerAddress { get; set; }
        public Guid AppVersionGuid { get; set; }
        public string ApplicationName { get; set; }

        /// <summary>
        /// The choice is stored as document id 1, and Upsert overwrites it, so at most one option
        /// exists. Storing false still counts as an answer: LoadAndPrompt then neither prompts nor
        /// sends.
        /// </summary>
        public void DontAskAgain(bool send) {
            using (var db = new LiteDatabase(DbFile)) {
                var col = db.GetCollection<UserOption>("ask");
                col.Upsert(1, new UserOption {
                    Send = send
                });
            }
        }

        /// <summary>
        /// Returns null while DontAskAgain has never run, which LoadAndPrompt treats as "ask the
        /// user".
        /// </summary>
        public UserOption GetUserOption() {
            using (var db = new LiteDatabase(DbFile)) {
                var col = db.GetCollection<UserOption>("ask");
                return col.FindById(1);
            }
        }

        public static Client GetInstance() {
            return _instance;
        }

        public static void Create(string applicationName, Guid appVersionGuid, string serverAddress, string dbFile) {
            _instance = new Client(applicationName, appVersionGuid, dbFile, serverAddress);
        }

        /// <summary>
        /// Only a 200 OK counts as success; other status codes and any thrown exception, including
        /// network failures, return false.
        /// </summary>
        public bool Report(CrashModel crash) {
            try {
                var client = new RestClient(ServerAddress);
                var req = new RestRequest(Method.POST);
                req.Resource = "Crash/ReportOne";
                req.AddJsonBody(crash);
                var response = client.Execute(req);
                return response.StatusCode == HttpStatusCode.OK;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Builds the model with this client's AppVersionGuid and sends it at once without storing
        /// it locally.
        /// </summary>
        public bool Report(Exception exception) {
            try {
                var client = new RestClient(ServerAddress);
                var req = new RestRequest(Method.POST);
                req.Resource = "Crash/ReportOne";
                var crash = CrashModel.Create(exception, AppVersionGuid);
                req.AddJsonBody(crash);
                var response = client.Execute(req);
                return response.StatusCode == HttpStatusCode.OK;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Sends the whole list in one request. On false the caller keeps the stored records for a
        /// later attempt.
        /// </summary>
        public bool Report(List<CrashModel> crashes) {
            try {
                var client = new RestClient(ServerAddress);
                var req = new RestRequest(Method.POST);
                req.Resource = "Crash/ReportAll";
                req.AddJsonBody(crashes);
                var response = client.Execute(req);
                return response.StatusCode == HttpStatusCode.OK;
            } catch (Exception) {
                return false;
            }
        }

        /// <summary>
        /// Sorting by Time descending and taking the first gives the latest prompt. An empty
        /// history yields DateTime.MinValue, so every stored crash then counts as new.
        /// </summary>
        public DateTime GetLastPromptTime() {
            using (var db = new LiteDatabase(DbFile)) {
                var col = db.GetCollection<ReportHistory>("history");
                var last = col.Find(
                    Query.All("Time", Query.Descending), 
                    0, int.MaxValue
                ).FirstOrDefault();
                return last == null ? DateTime.MinValue : last.Time;
            }
        }

        /// <summary>
        /// Appends a new entry rather than replacing one. It uses local DateTime.Now, the same
        /// clock as CrashModel.DateCreated in SaveToFile, so the comparison in LoadAndPrompt
        /// matches.
        /// </summary>
        public void SavePromptTime() {
            using (var db = new LiteDatabase(DbFile)) {
                var col = db.GetCollection<ReportHistory>("history");
                var hist = new ReportHistory {
                    Time = DateTime.Now
                };
                col.Insert(hist);
            }
        }

        /// <summary>
        /// The database stays open, undisposed, so callers can count, read and delete through the
        /// returned collection.
        /// </summary>
        public LiteCollection<CrashModel> LoadFromFile() {
            var db = new LiteDatabase(DbFile);
            var col = db.GetCollection<CrashModel>("crashes");
            return col;
        }

        public void LoadAndReport() {
            var col = LoadFromFile();
            // Skips the network request entirely when nothing is stored.
            if (col.Count() > 0) {
                var list = col.Find(Query.All(Query.Ascending), 0, int.MaxValue).ToList();
                if (Report(list)) {
                    // Deletion follows only a successful Report, so crashes survive a failed send.
                    col.Delete(Query.All(Query.Ascending));
                }
            }
        }

        /// <summary>
        /// With no stored option, the form appears only for crashes newer than the last prompt.
        /// With Send true, everything is sent silently. With Send false, nothing happens.
        /// </summary>
        public void LoadAndPrompt() {
            var userOption = GetUserOption();
            if (userOption == null) {
                var lastPromptTime = GetLastPromptTime();
                var col = LoadFromFile();
                if (col.Count() > 0) {
                    var list = col.Find(Query.All(Query.Ascending), 0, int.MaxValue).ToList();
                    // Example: last prompt at 10:00 and crashes created at 9:30 and 10:15 leave
                    // one item, so the dialog is shown.
                    var items = list.FindAll(item => item.DateCreated > lastPromptTime);
                    if (items.Count > 0) {
                        // ShowDialog blocks the calling thread until the form closes.
                        Ui.ReportForm.Create(ApplicationName).ShowDialog();
                    }
                }
            } else if (userOption.Send) {
                LoadAndReport();
            }
        }

        /// <summary>
        /// Stores the crash locally without sending it. A null exception throws before anything is
        /// inserted.
        /// </summary>
        public void SaveToFile(Exception exception) {
            using (var db = new LiteDatabase(DbFile)) {
                var col = db.GetCollection<CrashModel>("crashes");
                var crash = new CrashModel {
                    DateCreated = DateTime.Now,
                    DateUpdated = DateTime.Now,
                    HResult = exception.HResult,
                    Message = exception.Message,
                    Source = exception.Source,
                    StackTrace = exception.StackTrace,
                    VersionGuid = AppVersionGuid
                };
                col.Insert(crash);
            }
        }

        /// <summary>
        /// Holds only the Send flag and is kept under id 1 in the "ask" collection.
        /// </summary>
        public class UserOption {
            public bool Send { get; set; }
        }
    }
}

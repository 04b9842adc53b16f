/*
 * Keeps synchronization work as JSON files in one folder per client under the configured journal
 * location: journal records (.Journal), method runners (.Runner) and key indexers (.Indexer).
 * Journals are copied into every other client's folder, read back one at a time or in batches, and
 * then renamed to .Synced, .Issue or .ERROR by outcome. Settings is static and set only by the
 * constructor, so an instance must be built before any method that reads Settings runs. Journals
 * that cannot be loaded are reported through StatusLogger and renamed away from the .Journal
 * pattern, so later reads do not pick them up again.
 */
using CORE.Settings;
using CORE.Synchronizing;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CORE.Synchronizer
{
    class JournalManager
    {
        /// <summary>
        /// Shared by every caller; each new JournalManager replaces it, so the most recently
        /// constructed settings apply everywhere.
        /// </summary>
        static private CORE.Synchronizing.SynchronizerSettings Settings { get; set; }
        public JournalManager(SynchronizerSettings settings)
        {
            Settings = settings;
        }
        static private readonly object Locker = new object();

        

        /// <summary>
        /// Renames a processed runner rather than deleting it, and returns quietly when the file is
        /// already gone. Path.ChangeExtension replaces only the last extension, so
        /// "RunMethod_X.Runner" becomes "RunMethod_X.RunnerSynced", then
        /// "RunMethod_X.1.RunnerSynced" and "RunMethod_X.2.RunnerSynced" while earlier names are
        /// taken.
        /// </summary>
        internal static void ArchiveRunner(RunnerInfo runner)
        {
            if (!File.Exists(runner.FileLocation)) return;

            string newFileName = Path.ChangeExtension(runner.FileLocation, "RunnerSynced");
            string oldFileName = runner.FileLocation;
            int i = 0;
            while (File.Exists(newFileName))
            {
                i++;
                newFileName = Path.ChangeExtension(runner.FileLocation, $"{i}.RunnerSynced");
            }
            File.Move(oldFileName, newFileName);
        }

        /// <summary>
        /// Loads every .Runner file in the named folder, creating the folder when it is missing.
        /// Each runner is given its own file path so that ArchiveRunner can move that file
        /// afterwards.
        /// </summary>
        internal static List<RunnerInfo> GetMethodRunners(string name)
        {
            string folder = Path.Combine(Settings.JournalLocation, name);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            var files = Directory.GetFiles(folder, "*.Runner");
            List<RunnerInfo> result = new List<RunnerInfo>();
            foreach (var file in files)
            {
                var runner = LWP.Business.JSON.LoadFromFile<RunnerInfo>(file);
                // An unreadable runner is left where it is and the others are still read.
                if (runner == null) continue;
                runner.FileLocation = file;
                result.Add(runner);
            }

            return result;
        }
        /// <summary>
        /// A runner goes only to the synchronizer whose Name equals ClientName. Journals do the
        /// opposite and go to every client except the sender. When no name matches, nothing is
        /// written.
        /// </summary>
        public static void DistributeRunner(RunnerInfo info)
        {
            string forName = info.ClientName;
            Settings.Synchronizers.ForEach(x =>
            {
                if (forName == x.Name)
                    SaveRunner(x.Name, info);
            });


        }
        /// <summary>
        /// After this returns, journal.To holds the name of the last client written to, because
        /// SaveJournal sets it on the shared object and only the path is restored.
        /// </summary>
        public static void DistributeJournalToOtherClients(JournalRecord info)
        {

            string fromName = info.From;
            // SaveJournal points the record at each copy it writes, so the caller's own file path
            // is put back afterwards for the archive that follows.
            string filePath = info.JournalFilePath;
            Settings.Synchronizers.ForEach(x =>
                {
                    if (fromName != x.Name)
                        SaveJournal(x.Name, info);
                });
            info.JournalFilePath = filePath;


        }
        /// <summary>
        /// The file name comes from Title alone, so a second record with the same Title for the
        /// same client is dropped while the first file is still there. To and JournalFilePath are
        /// set on the passed record even when nothing is written.
        /// </summary>
        public static void SaveJournal(string forClient, JournalRecord journal)
        {
            string name = $"{journal.Title}.Journal";

            string folder = Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);


            var fullname = Path.Combine(folder, name);
            journal.To = forClient;
            journal.JournalFilePath = fullname;
            if (!File.Exists(fullname)) LWP.Business.JSON.DumpToFile(fullname, journal);

        }



        /// <summary>
        /// Named by MethodName, so each system holds at most one pending runner per method. Another
        /// runner for that method is ignored until ArchiveRunner renames the first one away from
        /// .Runner.
        /// </summary>
        public static void SaveRunner(string forSystem, RunnerInfo runner)
        {
            string name = $"RunMethod_{ runner.MethodName}.Runner";

            string folder = Path.Combine(Settings.JournalLocation, forSystem);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);


            var fullname = Path.Combine(folder, name);

            if (!File.Exists(fullname)) LWP.Business.JSON.DumpToFile(fullname, runner);

        }


        /// <summary>
        /// Same pattern as SaveJournal, keyed on Title, except that the passed info object is not
        /// changed.
        /// </summary>
        public static void SaveKeyIndexer(string forClient, RepositoryItemKeyInfo info)
        {
            string name = $"{info.Title}.Indexer";

            string folder = Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);


            var fullname = Path.Combine(folder, name);
            if (!File.Exists(fullname)) LWP.Business.JSON.DumpToFile(fullname, info);

        }
        /// <summary>
        /// Files are read in the order Directory.GetFiles returns them. Unreadable files are not
        /// counted toward limit, so with limit 2 and a bad first file the batch holds the second
        /// and third readable files.
        /// </summary>
        internal static List<JournalRecord> GetStoredJournals(string forClient, int limit = 0)
        {
            string folder = Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            // The pattern matches the ".Journal" files that SaveJournal writes, also where the file
            // system is case-sensitive.
            var files = Directory.GetFiles(folder, "*.Journal");
            List<JournalRecord> result = new List<JournalRecord>();
            foreach (var file in files)
            {
                var journal = LWP.Business.JSON.LoadFromFile<JournalRecord>(file);
                if (journal == null)
                {
                    var message = $"There was an error decrypting the journal.  We will skip this journal and move on to the next:\nJournal: {file}\n" +
                        $"Error: Could not deserialize the journal.\n" +
                    $"Stack: JournalManager.GetStoredJournals";
                    StatusLogger.AddToSlack(message);
                    // Renaming out of the .Journal pattern stops the next read from failing on the
                    // same file.
                    File.Move(file, FreeErrorName(file));
                    continue;
                }
                journal.JournalFilePath = file;
                result.Add(journal);
                if (limit <= 0) continue;
                // At most limit records are returned; a limit of zero or less reads every file.
                if (result.Count >= limit) break;
            }
            return result;
        }
        /// <summary>
        /// Unlike journals, an unreadable indexer is skipped without logging or renaming, so it is
        /// tried again on every call.
        /// </summary>
        internal static List<RepositoryItemKeyInfo> GetIndexerSyncs(string forClient)
        {

            string folder = Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            var files = Directory.GetFiles(folder, "*.Indexer");
            List<RepositoryItemKeyInfo> result = new List<RepositoryItemKeyInfo>();
            foreach (var file in files)
            {
                var indexer = LWP.Business.JSON.LoadFromFile<RepositoryItemKeyInfo>(file);
                if (indexer == null) continue;
                indexer.JournalFilePath = file;
                result.Add(indexer);

            }
            return result;
        }
        /// <summary>
        /// Same numbering as ArchiveRunner: "Order.Journal" becomes "Order.Synced", then
        /// "Order.1.Synced" once that name is taken.
        /// </summary>
        internal static void ArchiveJournal(JournalRecord journal)
        {
            if (!File.Exists(journal.JournalFilePath)) return;
            
            string newFileName = Path.ChangeExtension(journal.JournalFilePath, "Synced");
            string oldFileName = journal.JournalFilePath;
            int i = 0;
            while (File.Exists(newFileName))
            {
                i++;
                newFileName = Path.ChangeExtension(journal.JournalFilePath, $"{i}.Synced");
            }
            File.Move(oldFileName, newFileName);
        }

        /// <summary>
        /// The ".ERROR" name for a file; when an earlier one has it, the file is numbered as
        /// ArchiveJournal does, so that one is kept.
        /// </summary>
        static string FreeErrorName(string file)
        {
            string errorFile = Path.ChangeExtension(file, ".ERROR");
            // "Order.Journal" gives "Order.ERROR", then "Order.1.ERROR", then "Order.2.ERROR".
            for (int i = 1; File.Exists(errorFile); i++) errorFile = Path.ChangeExtension(file, $"{i}.ERROR");
            return errorFile;
        }

        /// <summary>
        /// A null return means either an empty folder or an unreadable first file, which has just
        /// been renamed to .ERROR. Null therefore does not prove that no journals are left. Which
        /// file counts as first depends on the enumeration order.
        /// </summary>
        internal static JournalRecord GetNextJournal(string forClient)
        {
            string folder = System.IO.Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            var files = System.IO.Directory.EnumerateFiles(folder, "*.Journal");
            if (!files.Any()) return null;
            var file = files.FirstOrDefault();
            if (String.IsNullOrEmpty(file)) return null;
            var journal = LWP.Business.JSON.LoadFromFile<JournalRecord>(file);
            if (journal == null)
            {
                var message = $"There was an error decrypting the journal.  We will skip this journal and move on to the next:\nJournal: {file}\n" +
                    $"Error: Could not deserialize the journal.\n" +
                    $"Stack: JournalManager.GetNextJournal";
                StatusLogger.AddToSlack(message);
                File.Move(file, FreeErrorName(file));
                return null;
            }
            journal.JournalFilePath = file;
            return journal;
        }
        /// <summary>
        /// Moves each .Issue file back to .Journal so that the readers above return it again. When
        /// a .Journal with the same name is already waiting, that file is kept and the .Issue copy
        /// is deleted.
        /// </summary>
        internal static void ReprocessSkippedJournals(string forClient)
        {
            string folder = System.IO.Path.Combine(Settings.JournalLocation, forClient);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            var files = System.IO.Directory.GetFiles(folder, "*.Issue");
            foreach (var file in files)
            {
                string newFilePath = Path.ChangeExtension(file, ".Journal");
                if (!File.Exists(newFilePath)) System.IO.File.Move(file, newFilePath);
                else System.IO.File.Delete(file);
            }

        }
        /// <summary>
        /// Writes the in-memory record rather than renaming the file, so any changes made to it
        /// while processing are kept. "Order.Journal" becomes "Order.Issue", which
        /// ReprocessSkippedJournals can later turn back into "Order.Journal".
        /// </summary>
        internal static void SkipJournal(JournalRecord journal)
        {
            string newFilePath = Path.ChangeExtension(journal.JournalFilePath, ".Issue");
            System.IO.File.Delete(journal.JournalFilePath);
            journal.JournalFilePath = newFilePath;
            LWP.Business.JSON.DumpToFile(newFilePath, journal);
        }
        /// <summary>
        /// Same as SkipJournal but with .ERROR, which nothing here moves back. Unlike FreeErrorName
        /// it does not number the name, so it always targets "Order.ERROR".
        /// </summary>
        internal static void ErrorJournal(JournalRecord journal)
        {
            string newFilePath = Path.ChangeExtension(journal.JournalFilePath, ".ERROR");
            System.IO.File.Delete(journal.JournalFilePath);
            journal.JournalFilePath = newFilePath;
            LWP.Business.JSON.DumpToFile(newFilePath, journal);
        }

    }

    /// <summary>
    /// Times for a system recorded as offline: when it was first added, a general stamp, and when
    /// the next notification is due.
    /// </summary>
    class OffLineSystems
    {
        public string Name { get; set; }
        public DateTime Stamp { get; set; }
        public DateTime StartedStamp { get; set; }
        public DateTime NextNotifyStamp { get; set; }

        /// <summary>
        /// Sets StartedStamp and Stamp to the current local time and NextNotifyStamp to 30 minutes
        /// later. Each value reads DateTime.Now separately, so they can differ by a few ticks.
        /// </summary>
        public static OffLineSystems Add(string systemName)
        {
            OffLineSystems system = new OffLineSystems();
            system.StartedStamp = DateTime.Now;
            system.Stamp = DateTime.Now;
            system.Name = systemName;
            system.NextNotifyStamp = DateTime.Now.AddMinutes(30);
            return system;
        }
    }
}

/*
 * Disposable contract for synchronizing with a client system: it is set up, reports whether the
 * client is online, fetches the next journal entries and marks each one as processing or archived.
 * It pushes adds, updates and deletes to named repositories by client key.
 */
using CORE.RequestAndResponses;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace CORE.Synchronizing
{
	public interface IClientSynchronizer : IDisposable
	{
		void FixStuff(Dictionary<string, string> att);
		void Setup(ClientSynchronizerSetup setupInfo);
		void InformPersonal(SynchronizeProcessInfo info);
		void SetCurrentSyncInformation(SynchronizeProcessInfo info);
		
		List<JournalIndex> GetNextJournals();

		MessageResponse IsOnline { get; }

		void ProcessingJournal(string journalRecordKey);
		void ArchieveJournal(string journalRecordKey);

		/// <summary>
		/// Item payloads travel as JSON strings; add and update return a KeyResponse, while delete
		/// returns only a MessageResponse.
		/// </summary>
		KeyResponse AddNewItem(string repoName, string itemJson);
		KeyResponse UpdateItem(string repoName, string clientKey, string itemJson);
		MessageResponse DeleteItem(string repoName, string clientKey);

		JObject UpdateCoreJournalItem(JournalIndex journal, JObject coreItem);
		void AfterUpdateToCoreItemJournal(string repoName, string key, JObject coreItem);

		void CleanUpArchives();

		string SupportEmailAddress { get; }

		void RunMethod(RunnerInfo runner);
		
		bool StopCoreJournals();

		void FixStuff2(Dictionary<string, string> att);
	}
}

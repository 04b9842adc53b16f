/*
 * Untyped repository contract that hands records around as object, so callers can work with any
 * record type and find its shape at runtime through GetRecordType and GetFieldPropertyInfo. It
 * pairs before and after events for add, update and delete, exposes readiness and hot-date state,
 * and takes journal entries from a client as a JournalRecord.
 */
using CORE.Repositories;
using CORE.Synchronizing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CORE.Interfaces
{
	public interface IRepository
	{
		event EventHandler<RepositoryBeforeActionEventArg> OnBeforeAdd;
		event EventHandler<RepositoryAfterActionEventArg> OnAfterAdd;

		event EventHandler<RepositoryBeforeActionEventArg> OnBeforeUpdate;
		event EventHandler<RepositoryAfterActionEventArg> OnAfterUpdate;

		event EventHandler<RepositoryBeforeActionEventArg> OnBeforeDelete;
		event EventHandler<RepositoryAfterActionEventArg> OnAfterDelete;

		void Startup();
		/// <summary>
		/// useHotDate defaults to true when callers pass only the repository name and service
		/// provider.
		/// </summary>
		void Setup(string uniqueRepoName, IServiceProvider services, bool useHotDate = true);
		
		bool IsReady { get; set; }
		
		bool HotStampByDefault { get; set; }

		DateTime HotDate { get; }
		
		IEnumerable<object> GetAll();

		object Get(string key);

		object FirstOrDefault(List<QueryFieldFilterInfo> filters);

		object GetByClientKey(string clientName, string key);
		object GetRecord(object item);
		long GetCount(List<QueryFieldFilterInfo> filters);
		object GetNewRecord();

		QueryResult Query(List<QueryFieldFilterInfo> filters);
		QueryResult Query(QueryFilterInfo query);

		Type GetRecordType();
		PropertyInfo GetFieldPropertyInfo(string fieldName);

		/// <summary>
		/// The three upsert forms accept a plain object, a JSON object, or an object with an
		/// explicit journaling flag.
		/// </summary>
		object Upsert(object item);
		object Upsert(JObject item);
		object Upsert(object item, bool canJournalize);

		object Remove(string key);
		
		string JournalFromClient(JournalRecord info);
	}

}

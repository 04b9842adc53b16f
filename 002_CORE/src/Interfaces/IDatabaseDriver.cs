/*
 * Generic storage contract for records of type T: it reads all records or one by key, client key
 * or filter list, counts, runs queries, deletes by key, upserts a record and returns a stamp.
 */
using CORE.Repositories;
using System;
using System.Collections.Generic;

namespace CORE.Interfaces
{
	public interface IDatabaseDriver<T>
	{
		IEnumerable<T> GetAll();
		T GetByClientKey(string clientName, string clientKey);
		T Get(string key);
		T FirstOrDefault(List<QueryFieldFilterInfo> filters);
		/// <summary>
		/// The filter list defaults to null, so callers may count without filters; how a null list
		/// is handled is up to each implementation.
		/// </summary>
		long Count(List<QueryFieldFilterInfo> filters = null);
		QueryResult Query(QueryFilterInfo query);
		QueryResult Query(List<QueryFieldFilterInfo> filters);
		bool Delete(string key);
		bool Upsert(T record);
		DateTime GetStamp();
	}
}

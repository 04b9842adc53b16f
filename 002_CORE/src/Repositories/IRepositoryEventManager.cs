/*
 * Contract for a subscriber that raises one untyped RepositoryRecordEvent, with an enum naming the
 * six before and after record actions.
 */
using System;

namespace CORE.Repositories
{
	public interface IRepositoryEventManager
	{
		void SubScribe();
		event EventHandler RepositoryRecordEvent;
	}
	
	public enum RepositoryEvents
	{
		BeforeUpdate,
		AfterUpdate,
		BeforeAddNew,
		AfterAddNew,
		BeforeDelete,
		AfterDelete
	}
}

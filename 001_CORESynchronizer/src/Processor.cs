/*
 * Runs a polling synchronizer that moves journal entries between a central core service and client
 * synchronizers loaded from plugin libraries. The constructor calls SpinUp, which reads the
 * settings file and any "*.CORE.json" files beside the assembly, builds the core connection
 * (optionally replaced by a connector type loaded from a library) and creates each configured
 * client. Start runs one sync pass and then a background loop that runs another pass whenever
 * enough time has built up. A pass pulls journals from core and hands them to clients, collects
 * journals from clients and pushes them to core, with JournalManager holding the queues on disk
 * between steps. Offline systems are tracked in a shared list so that support is re-notified only
 * after 30 minutes, and a failing journal is errored and reported once it reaches three attempts.
 */
using CORE.RequestAndResponses;
using CORE.Exceptions;
using CORE.Interfaces;
using CORE.Repositories;
using CORE.Settings;
using CORE.Support;
using CORE.Synchronizer.Slack;
using CORE.Synchronizing;
using LWP.Business;
using LWP.Business.Entity;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace CORE.Synchronizer {
	/// <summary>
	/// Owns the settings, the core connection and the client synchronizers for one process;
	/// per-thread sync state lets client work run on parallel tasks.
	/// </summary>
	class Processor {
		/// <summary>
		/// Filled only by SpinUp; the Settings and Core getters rerun SpinUp while their field is
		/// still null.
		/// </summary>
		CORE.Synchronizing.SynchronizerSettings _settings = null;
		/// <summary>
		/// Created by PollProcess, so it is null until polling starts; Stop uses "?." for that
		/// reason.
		/// </summary>
		CancellationTokenSource _cancellationTokenSource;
		CancellationToken _cancellationToken;
		#region PROPERTIES
		/// <summary>
		/// Resolved against AppPath in SpinUp; when no such file exists there, the default settings
		/// are written to it.
		/// </summary>
		private string SettingsFileName {
			get {
				return "CORE.Synchronizer.Settings.Json";
			}
		}

		private JournalManager Journalize { get; set; }

		SlackLogger _logger = null;
		/// <summary>
		/// Built on first read. The Uri constructor throws when SlackHook is null or not an
		/// absolute URI, and because _logger then stays null, each later read tries again.
		/// </summary>
		public SlackLogger Logger {
			get {
				if ( _logger == null )
					_logger = SlackLogger .Start( new SlackLogger.SlackSettings() {
						ClientName = this.Settings.SlackUserName ,
						Hook = new Uri( this.Settings.SlackHook ) ,
						UseProxy = this.Settings.UseProxy ,
						DoPosting = true
					} );
				return _logger;
			}
		}

		/// <summary>
		/// Replaced at the start of every DoSyncProcess, so each pass writes a fresh log; the
		/// getter only covers reads made outside a pass.
		/// </summary>
		StatusLogger _syncStatus = null;
		/// <summary>
		/// Counts iterations of the DoSyncProcess loop across passes; when it goes above 5, core
		/// and client cleanup run and it returns to 0.
		/// </summary>
		int SyncCount { get; set; } = 0;
		private StatusLogger SyncStatus {
			get {
				if ( _syncStatus == null )
					_syncStatus = new StatusLogger( "ProcessingNOW.log" );
				return _syncStatus;
			}
		}

		/// <summary>
		/// Keyed by the client name from the settings. Dictionary.Add throws on a duplicate name;
		/// SpinUp catches that, so a second client with the same name is reported and left out.
		/// </summary>
		public Dictionary<string, IClientSynchronizer> ClientSynchronizers { get; } = new Dictionary<string, IClientSynchronizer>();

		/// <summary>
		/// Systems currently reported as offline. NotifyOffline adds to it, ResetOffline removes
		/// from it, and ProcessCoreJournals skips journals whose sender is listed.
		/// </summary>
		private List<OffLineSystems> NotifiedSystems = new List<OffLineSystems>();
		/// <summary>
		/// Set by the parallel client-retrieval tasks when any client hands over a journal;
		/// DoSyncProcess then loops again even if core had nothing.
		/// </summary>
		private bool _clientHasJournals = false;
		/// <summary>
		/// Set when IsCoreReady finds fewer test orders than expected, so that the later recovery
		/// is logged only once.
		/// </summary>
		private bool PreviouslyStuck { get; set; } = false;
		private bool _isDumping { get; set; } = false;
		#endregion
		public Action PollAction = null;
		/// <summary>
		/// Loads the settings, the core connection and every client plugin immediately, so failures
		/// are reported to Slack before Start is called.
		/// </summary>
		public Processor() {
			this.SpinUp();
		}
		/// <summary>
		/// A null _core triggers a full SpinUp, which reloads the settings and tries to load every
		/// client again.
		/// </summary>
		public CORE.Support.CoreConnectionV8 Core { get { if ( this._core == null ) this.SpinUp(); return this._core; } }
		CORE.Support.CoreConnectionV8 _core = null;

		// Each client is processed on its own task, so every thread keeps its own SyncInfo.
		readonly ThreadLocal<CORE.Synchronizing.SynchronizeProcessInfo> _syncInfo = new ThreadLocal<CORE.Synchronizing.SynchronizeProcessInfo>();
		/// <summary>
		/// Backed by a ThreadLocal, so on a thread that never set it this reads null.
		/// </summary>
		public CORE.Synchronizing.SynchronizeProcessInfo SyncInfo { get { return _syncInfo.Value; } set { _syncInfo.Value = value; } }

		public CORE.Synchronizing.SynchronizerSettings Settings { get { if ( this._settings == null ) this.SpinUp();  return this._settings; } }

		string AppPath {
			get {
				var codeBase = Assembly.GetExecutingAssembly().CodeBase;
				string path = System.IO.Path.GetDirectoryName( codeBase );
				// CodeBase is a URI, so GetDirectoryName leaves a "file:\" prefix (Windows) or a
				// "file:" prefix (Mono). Stripping it leaves a plain local path.
				if ( path.StartsWith( "file:" ) )
					path = path.Substring( 5 ).TrimStart( '\\' );
				return path;
			}
		}

		/// <summary>
		/// Falls back to the API location when reading ServiceCode throws, so log lines and offline
		/// notices can still name core while it cannot be reached.
		/// </summary>
		internal string CoreName {
			get {
				try {
					return "CORE [" + Core.ServiceCode + "]";
				} catch {
					return "CORE [@" + this.Settings.CoreAPILocation + "]";
				}
			}
		}
		/// <summary>
		/// Converts minutes to milliseconds for the poll loop; for example, 5 minutes gives 300000.
		/// </summary>
		int GetInterval() {
			return ( this.Settings.SyncIntervalInMinutes * 60 * 1000 );
		}

		/// <summary>
		/// The first pass runs on the caller's thread, so Start returns only after it finishes;
		/// polling begins afterwards.
		/// </summary>
		public void Start() {
			StatusLogger.AddToSlack( "LimsConnect is Starting!" );
			this.DoSyncProcess();
			this.PollProcess();
		}

		/// <summary>
		/// Only stops the loop at its next check, which comes after the current 30-second sleep; a
		/// pass already running is not interrupted.
		/// </summary>
		public void Stop() {
			_cancellationTokenSource?.Cancel();
			StatusLogger.AddToSlack( $"LimsConnect Has been STOPPED!" );
		}
		/// <summary>
		/// A pass that throws is swallowed by the loop, so polling continues. The token given to
		/// StartNew only prevents a start after cancellation; the loop checks the token itself.
		/// </summary>
		private void PollProcess() {
			_cancellationTokenSource = new CancellationTokenSource();
			_cancellationToken = _cancellationTokenSource.Token;

			StatusLogger.AddToSlack( $"LimsConnect polling every {this.Settings.SyncIntervalInMinutes} minute(s)." );

			Task.Factory.StartNew( () => {
				// Each tick adds 30001 ms. With a 300000 ms interval, 9 ticks give 270009 and 10
				// ticks give 300010, so the pass runs on the tenth tick, about 300 seconds in, and
				// then the count restarts at 0.
				var elapsed = 0;  //actual count
				var interval = this.GetInterval(); //time to count to

				while ( true ) {
					//Delay
					Thread.Sleep( 30000 );
					elapsed = elapsed + 30001;

					// Checked after the sleep and before the pass, so a Stop issued during the
					// sleep prevents one more pass.
					if ( _cancellationToken.IsCancellationRequested )
						return;

					try {
						if ( elapsed >= interval ) {
							elapsed = 0;
							this.DoSyncProcess();
						}

					} catch {
					}
				}
			} , _cancellationToken , TaskCreationOptions.LongRunning , TaskScheduler.Default );
		}


		/// <summary>
		/// Repeats a full pass while core or any client still has work. It stops when core goes
		/// offline or when a step throws an exception other than CoreOfflineException; that
		/// exception reaches the outer catch, which logs a complete failure.
		/// </summary>
		internal void DoSyncProcess() {
			// A new logger per pass; handing it to core means core's own logging lands in this
			// pass's log.
			_syncStatus = new StatusLogger( "ProcessingNOW.log" );
			try {
				SyncStatus.BeginBranch( "Do Sync Process" );
				Core.SetLogger( SyncStatus );
				Core.ResetLogin();

				// canProcessClients is set to true at the start of each iteration and to false
				// when core goes offline. If the first online check fails, it stays false and
				// notifications are not processed.
				bool processingAvailable = true;
				bool canProcessClients = false;
				while ( processingAvailable ) {

					if ( !IsCoreOnline() ) {
						// no point in trying to sync if core is down!
						break;
					}

					try {
						canProcessClients = true;
						// The order matters. Core journals are pulled and queued for clients
						// before the client queues are drained, and client journals are collected
						// before the core queue is pushed, so work picked up in this iteration is
						// also sent in it.
						processingAvailable = RetrieveJournalsFromService();
						ProcessClientJournals();
						RetrieveJournalsFromClients();

						// A pull from core that finds nothing still keeps the loop going when any
						// client handed over journals.
						if ( !processingAvailable )
							processingAvailable = _clientHasJournals;

						ProcessCoreJournals();

					} catch ( CoreOfflineException ex ) {
						// Core dropped mid-pass: it is reported and the loop ends, which also
						// skips notification processing below.
						canProcessClients = false;
						NotifyOffline( CoreName , ex );
						break;

					} catch ( Exception ex ) {
						// Rethrown to the outer catch. The finally block still counts this
						// iteration first.
						throw;

					} finally {
						// Runs even after a failure, so cleanup every sixth iteration also happens
						// on failing iterations, but only while core was not found offline.
						SyncCount++;
						if ( SyncCount > 5 && canProcessClients ) {
							Core.TellCoreToCleanUp();
							RunCleanUpOnClients();
							SyncCount = 0;
						}
					}
				}

				// Notifications are processed once per pass, after the loop, and their failure is
				// only logged.
				if ( canProcessClients ) {
					try {
						Core.ProcessNotifications();
					} catch ( Exception cex ) {
						Logger.LogError( "CORE Error: Could not process notifications!\nError: " + cex.Message + "\nStack: CoreConnection.ProcessNotifications" );
					}
				}

				SyncStatus.LogEvent( "Finished - " + DateTime.Now.ToLongTimeString() , false );

			} catch ( Exception ex ) {
				SyncStatus.LogError( "Complete Failure! \n " + ex.ToString() , true );

			} finally {
				SyncStatus.EndBranch( "Do Sync Process" );
				SyncStatus.FinishLog();
			}
		}

		internal void ProcessNotifications() {
			Core.ProcessNotifications();
		}

		#region LOAD SETTINGS
		/// <summary>
		/// Loads the settings, then the core connection, then the clients. Each client's Setup
		/// receives the core connection and the logger, so the connection has to exist before the
		/// clients are loaded.
		/// </summary>
		void SpinUp() {
			//#1: Load Settings
			JSON.SetupDefaultJsonSettings();
			// Resolved against the assembly folder rather than the working directory.
			string settingFile = System.IO.Path.Combine( AppPath , SettingsFileName );
			var settings = new CORE.Synchronizing.SynchronizerSettings();
			// A missing file is created from the defaults, so that later runs have a file to edit.
			if ( File.Exists( settingFile ) )
				settings = JSON.LoadFromFile<CORE.Synchronizing.SynchronizerSettings>( settingFile );
			else
				JSON.DumpToFile( settingFile , settings );

			//CACHE Other Files into Synchronizers
			string [] syncFiles = System.IO.Directory.GetFiles( AppPath , "*.CORE.json" );
			// Each "*.CORE.json" file beside the assembly appends its Synchronizers to the main
			// list; a file without that list adds nothing.
			foreach ( string file in syncFiles ) {
				var bizSettings = JSON.LoadFromFile<AllBusinessSetting>( file );
				if ( bizSettings.Synchronizers != null )
					settings.Synchronizers.AddRange( bizSettings.Synchronizers );
			}

			_settings = settings;

			//#2: Initialize Core Connection
			Journalize = new JournalManager( this.Settings );
			// This default connection stays in use unless the connector library below loads and
			// converts successfully.
			_core = new CORE.Support.CoreConnectionV8(
				this.Settings.CoreAPILocation , this.Settings.CoreUser , this.Settings.CorePass , false , this.Settings.UseProxy );
			// If the connector library fails to load, cast, or has no such type, _core stays the
			// connection built above; a connector whose Setup fails is still used.
			if ( this.Settings.CoreConnector != null ) {
				try {
					string libFile = this.Settings.CoreConnector.LibraryFile;
					Assembly assembly = Assembly.LoadFrom( libFile );
					var connector = ( CORE.Support.CoreConnectionV8 )assembly.CreateInstance( this.Settings.CoreConnector.Namespace );
					if ( connector == null )
						throw new Exception( "Could not load the Core Connector Namespace: " + this.Settings.CoreConnector.Namespace );
					_core = connector;
					_core.Setup( this.Settings.CoreAPILocation , this.Settings.CoreUser , this.Settings.CorePass , false , this.Settings.UseProxy );

				} catch ( Exception ex ) {
					StatusLogger.AddToSlack( "There was an Error starting [COREConnector]\n ::::::Error:::::: \n " + ex.ToString() );
				}
			}
			// Published on Common so that code outside this class uses the same connection.
			Common.Core = _core;

			//#3: Initialize Client Synchronizers
			var clients = this.Settings.Synchronizers;
			// Each client is loaded on its own. A library that fails to load, a missing type or a
			// failing Setup is posted to Slack, and the remaining clients still load.
			clients.ForEach( clientSyncInfo => {
				try {
					string libFile = clientSyncInfo.LibraryFile;
					Assembly assembly = Assembly.LoadFrom( libFile );
					var clientSync = ( IClientSynchronizer )assembly.CreateInstance( clientSyncInfo.Namespace );
					if ( clientSync == null )
						throw new Exception( "Could not load the Client Side Library Namespace: " + clientSyncInfo.Namespace );

					// Reading this.Logger here builds the Slack logger on first use.
					var setup = new ClientSynchronizerSetup() {
						AppId = clientSyncInfo.Name ,
						Settings = this.Settings ,
						CoreConnection = Core ,
						Logger = this.Logger
					};
					// Setup runs before Add, so a client whose Setup throws is never registered
					// and takes no part in later passes.
					clientSync.Setup( setup );
					ClientSynchronizers.Add( clientSyncInfo.Name , clientSync );
				} catch ( Exception ex ) {
					StatusLogger.AddToSlack( "There was an Error starting [" + clientSyncInfo.Name + "]\n ::::::Error:::::: \n " + ex.ToString() );
				}
			} );
		}
		#endregion
		#region HELPER METHODS

		#region CLEAN UP
		/// <summary>
		/// Per client, archives are cleaned when the client is online, then any "*.Synced" file
		/// created more than 30 minutes ago is deleted; for example, a file created at 10:00 is
		/// removed by the first cleanup after 10:30. The core folder is swept inside the same loop,
		/// once for each loaded client.
		/// </summary>
		void RunCleanUpOnClients() {
			SyncStatus.BeginBranch( "Run Clean Up On Clients" );
			foreach ( var item in ClientSynchronizers ) {
				var name = item.Key;
				var client = item.Value;
				try {
					// The online check also sends offline or back-online notices as a side effect.
					if ( this.IsClientOnLine( name , client ) )
						client.CleanUpArchives();
					// Missing journal folders are created so that GetFiles does not throw on a
					// first run.
					var filepath = System.IO.Path.Combine( this.Settings.JournalLocation , name );
					if ( !System.IO.Directory.Exists( filepath ) )
						System.IO.Directory.CreateDirectory( filepath );
					var files = System.IO.Directory.GetFiles( filepath , "*.Synced" );
					foreach ( string file in files ) {
						try {
							var fi = new FileInfo( file );
							// A file that cannot be read or deleted is ignored, so one locked file
							// does not stop the sweep.
							if ( fi.CreationTime.AddMinutes( 30 ) < DateTime.Now ) {
								SyncStatus.LogEvent( "Deleting Journal Old File: " + Path.GetFileName( file ) , false );
								File.Delete( file );
							}
						} catch {
						}
					}

				} catch ( ClientOfflineException ex ) {
					this.NotifyOffline( name , ex , client );
				}
				//cleanup core synced journals older than 30 minutes
				var corepath = System.IO.Path.Combine( this.Settings.JournalLocation , this.Core.ServiceCode );
				// Core's folder is named after its ServiceCode, the same queue that client
				// journals are saved into.
				if ( !System.IO.Directory.Exists( corepath ) )
					System.IO.Directory.CreateDirectory( corepath );
				var corefiles = System.IO.Directory.GetFiles( corepath , "*.Synced" );
				foreach ( string file in corefiles ) {
					try {
						var fi = new FileInfo( file );
						if ( fi.CreationTime.AddMinutes( 30 ) < DateTime.Now ) {
							SyncStatus.LogEvent( "Deleting Journal Old File: " + Path.GetFileName( file ) , false );
							File.Delete( file );
						}
					} catch {
					}
				}
					
			}
			SyncStatus.EndBranch( "Run Clean Up On Clients" );
		}
		#endregion

		#region RETRIEVE
		/// <summary>
		/// Returns true when at least one journal was archived on core or at least one runner was
		/// received. The early return when the step is disabled still runs the finally block.
		/// </summary>
		internal bool RetrieveJournalsFromService() {
			try {
				SyncStatus.BeginBranch( "Retrieve Journals From " + this.CoreName );
				if ( !this.Settings.EnabledSteps.DoGetJournalsFromCore )
					return false;
				// Stays false when every journal fails to archive and there are no runners, so an
				// empty pull does not keep DoSyncProcess looping.
				var availableForProcessing = false;
				var journalsAdded = 0;

				//check configuration setting for sync batch amount and @200 if no setting exists
				if ( this.Settings.NumberToSyncAtOneTime == 0 ) {
					// A batch size of 0 means unset; 200 is written back into the live settings
					// and used from then on.
					this.Settings.NumberToSyncAtOneTime = 200;
				}

				List<JournalRecord> journals = this.Core.GetServiceJournals( this.Settings.NumberToSyncAtOneTime );
				foreach ( var journal in journals ) {
					// Each journal is stamped with core as its sender and zero attempts.
					// TestOrder, Report and Reporting get priority 900 and everything else 800.
					journal.From = this.CoreName;
					journal.SyncAttempts = 0;
					//priorities
					if ( journal.RepoName == "TestOrder" || journal.RepoName == "Report" || journal.RepoName == "Reporting" )
						journal.Priority = 900;
					else
						journal.Priority = 800;

					// An entry is forwarded to clients, and counts as work, only after core
					// confirms it archived it. Otherwise it is skipped, and core can offer it again
					// on the next pull.
					if ( !this.Core.ArchiveJournal( journal.JournalRecordKey ) ) {
						continue;
					}
					availableForProcessing = true;
					JournalManager.DistributeJournalToOtherClients( journal );
					journalsAdded++;
					SyncStatus.LogEvent( "Received [" + journal.Title + "]" , false );
				}
				SyncStatus.LogEvent( String.Format( "Retrieved {0} Journals from {1};" , journalsAdded , this.CoreName ) , false );
				// Up to 50 runners are taken each pull. Each one is distributed before it is
				// archived on core, and the archive result is not checked.
				var runners = Core.GetServiceRunners( 50 );
				foreach ( var runner in runners ) {
					availableForProcessing = true;
					JournalManager.DistributeRunner( runner );
					this.Core.ArchiveJournal( runner.FromKey );
					SyncStatus.LogEvent( "RUNNER: [" + runner.MethodName + "]" , false );
					journalsAdded++;
				}
				return availableForProcessing;
			} catch ( Exception ex ) {
				// Any failure is rechecked against core's state: a core that is now offline
				// becomes CoreOfflineException so DoSyncProcess stops cleanly, and anything else
				// is rethrown as a plain exception carrying the message and stack text.
				if ( !this.IsCoreOnline() )
					throw new CoreOfflineException( "CORE [" + this.CoreName + "] went offline while trying to retrieve journals!" );
				throw new Exception( "CORE: An Error occured while trying to retreive journals.\nError:" + ex.Message + "\nStack: " + ex.StackTrace );
			} finally {
				SyncStatus.EndBranch( "Retrieve Journals From CORE Service " + this.CoreName );
			}
		}

		/// <summary>
		/// Resets this thread's SyncInfo so that a later error does not reuse another journal's
		/// details.
		/// </summary>
		internal void RetrieveJournalsFromClients() {
			this.SyncInfo = null;
			SyncStatus.BeginBranch( "Retrieve Journals From Clients" );
			if ( !this.Settings.EnabledSteps.DoGetJournalsFromClients )
				return;
			try {
				// Cleared before the tasks start; any task may set it back to true.
				_clientHasJournals = false;
				var processingTasks = new List<Task>();
				// Each client gets its own task; clearing its sync information first keeps the
				// previous journal's context out of retrieval.
				foreach ( var kvp in ClientSynchronizers ) {
					//Parallel
					var name = kvp.Key;
					var sync = kvp.Value;
					sync.SetCurrentSyncInformation( null );
					processingTasks.Add( Task.Run( () => GetNextJournalsFromClient( name , sync ) ) );
				}
				// Waits for every client. Because GetNextJournalsFromClient catches its own
				// exceptions, a failing client does not fail the others.
				Task.WaitAll( processingTasks.ToArray() );
			} finally {
				SyncStatus.EndBranch( "Retrieve Journals From Clients" );
			}
		}

		/// <summary>
		/// Each entry is converted to a JournalRecord, saved into core's queue and then
		/// acknowledged to the client. An offline system stops this client's list; any other
		/// failure aborts the rest of the list and emails support.
		/// </summary>
		void GetNextJournalsFromClient( string clientName , IClientSynchronizer sync ) {
			var supportEmail = sync.SupportEmailAddress;
			int journalNumber = 0;
			try {
				// Null entries are skipped.
				List<JournalIndex> journalIndices = sync.GetNextJournals();
				foreach ( var ji in journalIndices ) {
					if ( ji == null )
						continue;

					// Round-trips through JSON, so properties with matching names are copied from
					// the index into the record.
					JournalRecord journal = JObject.FromObject( ji ).ToObject<JournalRecord>();
					try {
						//Save to Disk and Get a local copy
						journal.From = clientName;
						journal.SyncAttempts = 0;
						JournalManager.SaveJournal( Core.ServiceCode , journal );
						SyncStatus.LogEvent( "[" + clientName + "] Received [" + journal.Title + "]" , false );

						//Tell the Client system that we received it so it is not sent to us again.
						sync.ProcessingJournal( journal.JournalRecordKey );

						_clientHasJournals = true;
						journalNumber++;
					} catch ( CoreOfflineException ex ) {
						this.NotifyOffline( this.CoreName , ex );
						return; //stop processing
					} catch ( ClientOfflineException ex ) {
						this.NotifyOffline( clientName , ex , sync );
						return; //stop processing
					} catch {
						// Rethrown to the outer catch, which emails support and drops the rest of
						// this client's list for this pass.
						throw;
					}
				}
				SyncStatus.LogEvent( String.Format( "Retrieved {0} journals from [{1}]" , journalNumber , clientName ) , false );

			} catch ( ClientOfflineException ex ) {
				this.NotifyOffline( clientName , ex , sync );
			} catch ( Exception ex ) {
				this.SendErrorToSupport( "Error trying to retrieve Journals from " + clientName + ", Process has Stopped!" , ex , sync , true );
			}
		}
		#endregion

		#region CLEAN UP
		/// <summary>
		/// On-demand cleanup that honours the DoCleanUp setting; the periodic cleanup in
		/// DoSyncProcess does not check that setting.
		/// </summary>
		internal void CleanUp() {
			SyncStatus.BeginBranch( "CleanUp" );
			try {
				if ( !this.Settings.EnabledSteps.DoCleanUp )
					return;
				Core.TellCoreToCleanUp();
				this.RunCleanUpOnClients();
			} finally {
				SyncStatus.EndBranch( "CleanUp" );
			}
		}
		#endregion

		#region PROCESS JOURNALS
		/// <summary>
		/// Drains core's queue until GetNextJournal returns null. Each journal is checked against
		/// offline and unloaded senders, matched to a core item by client key, rebuilt by the
		/// sending client, sent to core, then distributed, archived and reported back to the
		/// client.
		/// </summary>
		internal void ProcessCoreJournals() {
			SyncStatus.BeginBranch( "Process Core Journals " + CoreName );
			if ( !this.Settings.EnabledSteps.DoProcessJournalsFromClientsToCore )
				return;
			try {
				if ( !IsCoreOnline() ) {
					SyncStatus.LogEvent( "CORE [" + Core.ServiceCode + "] is Offline." , false );
					return;
				}

				// Skipped journals are given to ReprocessSkippedJournals before draining starts.
				JournalManager.ReprocessSkippedJournals( Core.ServiceCode );

				// Every path in the loop body either archives, skips or errors the journal, or
				// breaks out, which keeps the loop able to finish.
				while ( true ) {
					//Pull the next journal from this clients jounral
					var journal = JournalManager.GetNextJournal( Core.ServiceCode );
					if ( journal == null ) {
						break;
					}

					//add a check to make sure this system went offline.
					var found = NotifiedSystems.FirstOrDefault( x => x.Name == journal.From );
					// A sender already reported offline is not queried again; its journal is
					// skipped with that reason.
					if ( found != null ) {
						journal.LastError = journal.From + " is Offline!";
						JournalManager.SkipJournal( journal );
						continue; //go next
					}


					// An entry from a name that is not a loaded client is skipped like one from an
					// offline client, so the rest of the queue is still drained.
					if ( !this.ClientSynchronizers.TryGetValue( journal.From , out IClientSynchronizer client ) ) {
						SyncStatus.LogEvent( "ERROR: Client [" + journal.From + "] is not loaded! " , false );
						journal.LastError = journal.From + " is not loaded!";
						JournalManager.SkipJournal( journal );
						continue;
					}
					if ( !this.IsClientOnLine( journal.From , client ) ) {
						SyncStatus.LogEvent( "ERROR: Client [" + journal.From + "] is Offline! " , false );
						journal.LastError = journal.From + " is Offline!";
						JournalManager.SkipJournal( journal );
						// move on to next client.
						continue;
					}


					SyncStatus.LogEvent( "Processing " + journal.Title + "." , false );

					// Let's Get Syncing!
					SyncInfo = new SynchronizeProcessInfo( journal );
					// Both FromKey and ClientKey hold the client's item key, because core looks
					// items up by the sender's key.
					SyncInfo.FromKey = journal.ItemKey;
					SyncInfo.ClientKey = journal.ItemKey;
					SyncInfo.From = journal.From;
					SyncInfo.FromRepo = journal.ItemLocation;
					SyncInfo.ToRepo = journal.RepoName;
					SyncInfo.To = this.CoreName;
					SyncInfo.StepName = "ProcessCoreJournals";  //this occured inside the ProcessCoreJournals method
					SyncStatus.CurrentSyncInfo = SyncInfo;
					try {
						var fromKey = SyncInfo.FromKey;
						SyncStatus.LogEvent( "Searching for ClientKey " + SyncInfo.From + "." + fromKey + " in " + SyncInfo.To + "." , false );
						// Finds core's item linked to this client key, or a new one. A null result
						// means core refuses the record.
						var item = Core.GetOrNewByClientKey( SyncInfo.ToRepo , SyncInfo.From , SyncInfo.FromKey );
						// A refusal archives the journal locally and on the client, so it is not
						// offered again.
						if ( item == null ) {
							//Destination is telling us it does not want the record
							SyncStatus.LogEvent( "KILLED by " + SyncInfo.To + " - does not want this record " + SyncInfo.From + "." + SyncInfo.FromKey + "." , false );
							JournalManager.ArchiveJournal( journal );
							client.ArchieveJournal( journal.JournalRecordKey );
							continue; //process next journal
						}
						// Core's current copy, kept so that its identity fields can be carried
						// onto the client's version below.
						JObject src = JObject.FromObject( item , JSON.Serializer );
						if ( !string.IsNullOrEmpty( src.Get( "key" )?.ToString() ) )
							SyncStatus.LogEvent( "Found: " + SyncInfo.From + "." + fromKey + " == " + src.Get( "key" ).Value<string>() , false );

						client.SetCurrentSyncInformation( SyncInfo );

						//retrieve data from outside resource 
						SyncStatus.LogEvent( "Retrieving from " + SyncInfo.From + " - [" + SyncInfo.FromRepo + "." + fromKey + "] ..." , false );
						// The client builds the item from its own data; null means the client
						// refuses the sync, which is handled like a refusal by core.
						var updatedItem = client.UpdateCoreJournalItem( journal , item );   //<< OUTSIDE RESOURCE!

						if ( updatedItem == null ) {
							//Outside system is telling us it does not want the record
							SyncStatus.LogEvent( "KILLED by " + SyncInfo.From + ", does not want this Synced ..." , false );
							SyncStatus.LogEvent( String.Join( "\n....." , SyncInfo.Log.ToArray() ) , false );
							JournalManager.ArchiveJournal( journal );
							client.ArchieveJournal( journal.JournalRecordKey );
							continue; //process next journal
						}

						//add the web clientkey or id when necessary
						if ( !string.IsNullOrEmpty( src.Get( "key" )?.Value<string>()?.Trim() ) )
							updatedItem.Set( "key" , src.Get( "key" ) );

						// Like "key" above, the non-blank "id", "clientKey" and "creationDate" of
						// core's copy overwrite the client's values, so the send updates the
						// existing core record rather than creating another.
						if ( !string.IsNullOrEmpty( src.Get( "id" )?.Value<string>()?.Trim() ) )
							updatedItem.Set("id" , src.Get("id"));
						
						if (!string.IsNullOrEmpty(src.Get("clientKey")?.Value<string>()?.Trim()))
							updatedItem.Set("clientKey" , src.Get("clientKey"));

						if ( !string.IsNullOrEmpty( src.Get( "creationDate" )?.Value<string>()?.Trim() ) )
							updatedItem.Set( "creationDate" , src.Get( "creationDate" ) );

						// "errors" and "commentListing" are taken from core's copy only when the
						// client sent them empty, so values that core holds are not wiped.
						if ( !updatedItem.Get( "errors" ).HasValues )
							updatedItem.Set( "errors" , src.Get( "errors" ) );

						if ( updatedItem.Get("commentListing") != null )
							if ( !updatedItem.Get( "commentListing" ).HasValues )
								updatedItem.Set( "commentListing" , src.Get( "commentListing" ) );


						//Continue?
						SyncStatus.LogEvent( "Object Retrieved, sync'ing to " + this.CoreName , false );
						// The rebuilt item travels in the journal, so clients that later receive
						// it skip fetching it from core.
						journal.RepoItem = updatedItem;

						// An empty key or one beginning with "ERROR" (in any case) counts as a
						// failed attempt, not as an exception.
						var key = Core.SendJournal( journal );
						//Core gave us problems saving, so lets flag this in the journal.
						if ( string.IsNullOrEmpty( key ) ) {
							this.ProcessCoreJournalError( journal , new Exception( "FAILED - Unknown reason " + this.CoreName + " did not return a Key;" ) );
							continue;
						}

						if ( key.ToUpper().StartsWith( "ERROR" ) ) {
							this.ProcessCoreJournalError( journal , new Exception( key ) );
							continue;
						}
						// Success: the item is distributed to the other clients with the core key
						// set, then archived locally.
						journal.CoreKey = key;
						SyncStatus.LogEvent( "Completed - " + journal.RepoName + " CORE item: " + key + " is synced with " + journal.From + " itemId: " + fromKey + ";" , false );

						JournalManager.DistributeJournalToOtherClients( journal );
						JournalManager.ArchiveJournal( journal );

						// Core's saved version is read back and given to the client, then the
						// journal is archived on the client.
						src = this.Core.Get( journal.RepoName , key );
						//Process back to client?
						client.AfterUpdateToCoreItemJournal( journal.RepoName , key , src );
						client.ArchieveJournal( journal.JournalRecordKey );
					} catch ( CoreOfflineException ex ) {
						// An outage does not count as an attempt; core being down also ends the
						// whole drain.
						journal.SyncAttempts = 0; // reset this so it is not archived or auto skipped
						this.NotifyOffline( this.CoreName , ex );
						break;
					} catch ( ClientOfflineException ex ) {
						// A client outage resets attempts and moves on; other senders' journals
						// can still be processed.
						journal.SyncAttempts = 0; // reset this so it is not archived or auto skipped
						this.NotifyOffline( journal.From , ex , this.ClientSynchronizers [ journal.From ] );
						continue;
					} catch ( Exception ex ) {

						// A "StopError:" message sets attempts to 99; ProcessCoreJournalError
						// raises that to 100, which passes the limit of 3 and errors the journal
						// at once.
						if ( ex.Message.StartsWith( "StopError:" ) )
							journal.SyncAttempts = 99; // immediately stop from being sent until this is corrected.
						ProcessCoreJournalError( journal , ex );
						// Once the limit is reached, the client is also asked to inform its own
						// personnel.
						if ( journal.SyncAttempts >= 3 )
							client.InformPersonal( SyncInfo );
						continue;
					}
				}
			} finally {
				SyncStatus.EndBranch( "Process Core Journals " + CoreName );
			}
		}

		/// <summary>
		/// Each online client first runs its queued runners one at a time on this thread, then gets
		/// a task that drains its journal queue; the queues are drained in parallel. An offline
		/// client's runners and journals stay queued.
		/// </summary>
		internal void ProcessClientJournals() {
			SyncStatus.BeginBranch( "Process Client Journals From " + CoreName );
			if ( !this.Settings.EnabledSteps.DoProcessJournalsFromCoreToClients )
				return;
			try {

				var processingTasks = new List<Task>();

				foreach ( var kvp in this.ClientSynchronizers ) {
					var clientName = kvp.Key;
					var sync = kvp.Value;
					//can they really be reached
					if ( !IsClientOnLine( clientName , sync ) ) {
						// IsClientOnLine also sends offline notices, so skipped clients are
						// reported here.
						continue;
					}

					// Runners execute before the journals are drained.
					var runners = JournalManager.GetMethodRunners( clientName );
					foreach ( var runner in runners ) {
						SyncStatus.LogEvent( "[" + clientName + "] Processing RUNNER! "+ runner.MethodName + " ", false);
						// A runner addressed to another client is archived and not run here.
						if ( runner.ClientName != clientName ) {
							JournalManager.ArchiveRunner( runner );
							continue;
						}

						// RunMethod waits for its runner, which archives itself.
						this.RunMethod( sync , runner );

					}

					//Parallel
					processingTasks.Add( Task.Run( () => this.ProcessClientJournals( clientName , sync ) ) );
				}
				// Waits for every client's queue before the pass moves on to collecting client
				// journals.
				Task.WaitAll( processingTasks.ToArray() );
			} finally {
				SyncStatus.EndBranch( "Process Client Journals" );
			}
		}

		/// <summary>
		/// Drains one client's queue until it is empty. A core outage stops this client; a client
		/// outage logs and goes on to the next journal; other errors count an attempt.
		/// </summary>
		void ProcessClientJournals( string clientName , IClientSynchronizer sync ) {
			SyncStatus.CurrentSyncInfo = null;
			// Skipped journals are given to ReprocessSkippedJournals before the loop pulls from
			// the queue.
			JournalManager.ReprocessSkippedJournals( clientName );
			//Pull the next journal
			while ( true ) {
				var journal = JournalManager.GetNextJournal( clientName );
				if ( journal == null )
					return;

				try {
					// Delete journals match "delete" in any case and are always archived
					// afterwards; other journals are archived only when ProcessClientJournal
					// returns true.
					if ( string.Equals( journal.CrudAction , "delete" , StringComparison.OrdinalIgnoreCase ) ) {
						ProcessDeleteActionJournal( clientName , sync , journal );
						JournalManager.ArchiveJournal( journal );
					} else if ( this.ProcessClientJournal( clientName , sync , journal ) )
						JournalManager.ArchiveJournal( journal );
				} catch ( CoreOfflineException ex ) {
					SyncStatus.LogEvent( this.CoreName + " is offline, cannot sync any journals!" , false );
					NotifyOffline( this.CoreName , ex , sync );
					break;
				} catch ( ClientOfflineException ex ) {
					SyncStatus.LogEvent( "CLIENT " + clientName + " is offline, cannot sync any journals!" , false );
					this.NotifyOffline( clientName , ex , sync );
				} catch ( Exception ex ) {
					// Counts an attempt, or resets attempts when the client has since gone
					// offline.
					this.ProcessClientJournalError( journal , ex , clientName , sync );
				}
			}
		}

		/// <summary>
		/// Runs the client's method on the thread pool and blocks until it ends. Success and
		/// failure both archive the runner, failure first writes the error into Results and posts
		/// it to Slack, and the bool result is discarded.
		/// </summary>
		void RunMethod( IClientSynchronizer clientSync , RunnerInfo runner ) {
			Func<IClientSynchronizer , RunnerInfo , bool> func = ( sync , runInfo ) => {
				try {
					//Run and get results
					sync.RunMethod( runInfo );
					
					JournalManager.ArchiveRunner(runInfo);

					return true;
				} catch ( Exception ex ) {
					runInfo.Results = "ERROR! " + ex.ToString();
					JournalManager.ArchiveRunner( runInfo );
					StatusLogger.AddToSlack( runner.ClientName + " -Error trying to Run the Method!  The Runner \"" + runInfo.MethodName + "\": \n" + ex.ToString() );
					return false;
				}
			};

			Task.Run( () => func.Invoke(clientSync, runner)).Wait();

		}

		/// <summary>
		/// Always returns true, so the caller archives the journal even when no client key exists
		/// and nothing was deleted.
		/// </summary>
		bool ProcessDeleteActionJournal( string clientName , IClientSynchronizer client , JournalRecord journal ) {
			var title = journal.Title ?? "";
			SyncStatus.LogEvent( "Journal asking to Delete an Item: " + title , false );
			journal.To = clientName;
			// The error handler reads SyncInfo, so this journal gets its own.
			SyncInfo = new SynchronizeProcessInfo( journal ) { From = journal.From , FromRepo = journal.RepoName , To = clientName };
			// The key this client holds for the item; an empty key means the client never received
			// it.
			var key = journal.GetKey( clientName );
			if ( !string.IsNullOrEmpty( key ) )
				client.DeleteItem( journal.RepoName , key );
			return true;
		}

		/// <summary>
		/// Adds or updates the core item on the client, then links any new client key back into
		/// core. Returns true on every path that does not throw, so the caller archives the
		/// journal.
		/// </summary>
		bool ProcessClientJournal( string clientName , IClientSynchronizer client , JournalRecord journal ) {
			SyncStatus.LogEvent( "[" + clientName + "] Processing " + journal.Title + "." , false );

			// Let's Get Syncing!
			SyncInfo = new SynchronizeProcessInfo( journal );
			SyncInfo.FromKey = journal.CoreKey;
			SyncInfo.From = journal.From;                               // Who?
			SyncInfo.FromRepo = journal.RepoName;                       // What?
			SyncInfo.To = clientName;                                   // Where to?
			SyncInfo.StepName = "ProcessClientJournal";
			SyncInfo.RequestObject = journal;                           // It is possible to send the actual journal, if needed in the code ...
			client.SetCurrentSyncInformation( SyncInfo );

			JObject src;
			// RepoItem is filled when the journal came through ProcessCoreJournals; otherwise the
			// item is fetched from core by CoreKey.
			if ( journal.RepoItem != null ) {
				src = journal.RepoItem;
			} else {
				//Get the object to sync
				src = this.Core.Get( journal.RepoName , journal.CoreKey );
				// A missing core item is logged and returns true, so the journal is archived
				// instead of being retried.
				if ( src == null ) {
					var error = "[" + clientName + "] ERROR! The Core item [" + journal.RepoName + "]." + journal.CoreKey + " does NOT exist!";
					SyncInfo.LogError( error , (Exception)null );
					SyncStatus.LogError( error ?? "" , true );
					return true; //truncate the journal
				}
			}

			// The EntityRecord is used only to find this client's existing key.
			EntityRecord entityRecord = src.ToObject<EntityRecord>();
			var srcJson = src.ToString();

			//lets see if we already have a link to otherside
			journal.To = clientName;
			// No key means add; an existing key means update.
			var clientKey = entityRecord.GetKey( clientName );
			var retVal = new KeyResponse();
			if ( string.IsNullOrEmpty( clientKey ) ) {
				string log = "[" + clientName + "] Adding record from " + journal.RepoName + "." + journal.CoreKey + ";";
				SyncStatus.LogEvent( log , false );
				retVal = client.AddNewItem( journal.RepoName , srcJson );
			} else {
				//fill client key for better logging
				SyncInfo.ClientKey = clientKey;
				string log = "[" + clientName + "] Updating record from " + journal.RepoName + "." + journal.CoreKey + " for " + clientName + "." + clientKey + ";";
				SyncStatus.LogEvent( log , false );
				retVal = client.UpdateItem( journal.RepoName , clientKey , srcJson );
			}

			// A failure is thrown, also when the client gave no error message.
			if ( !retVal.Compete )
				throw new Exception( retVal.ErrorMessage ?? "[" + clientName + "] did not complete the change." );

			// For example, an empty clientKey with a returned "A17" stores the link in core. "A17"
			// returned for "A17" logs an update. An empty result for "A17" takes the last branch,
			// and null for null counts as an update.
			var newClientKey = retVal.UniqueId;
			SyncInfo.ClientKey = newClientKey;
			if ( newClientKey != clientKey && !string.IsNullOrEmpty( newClientKey ) ) {

				//First time this record has been synced with client system
				var repKeyInfo = new RepositoryItemKeyInfo() {
					ClientKey = newClientKey ,
					ClientName = clientName ,
					RepoName = journal.RepoName ,
					Key = journal.CoreKey
				};

				SyncStatus.LogEvent( "[" + clientName + "] Returned \"" + newClientKey + "\" for the client key - Syncing with " + journal.CoreKey , false );

				this.Core.UpsertClientKey(repKeyInfo) ;

				SyncStatus.LogEvent	( "[" + clientName + "] Completed - " + repKeyInfo.RepoName + " item: " + repKeyInfo.Key + " is synced with " + repKeyInfo.ClientName + " itemId: "
												+ repKeyInfo.ClientKey + ";" , false );
				SyncInfo.ToKey = repKeyInfo.ClientKey;
			} else if ( newClientKey == clientKey ) {
				//Updated
				SyncStatus.LogEvent( "[" + clientName + "] Completed, the key " + journal.CoreKey + " has updated " + newClientKey + ";" , false );
			} else {
				SyncStatus.LogEvent( "[" + clientName + "] Completed, no client key returned;" , false );
			}
			return true;
		}
		#endregion
		#endregion
		#region CHECKERS & HELPERS
		internal void ResetCoreLogin() {
			this.Core.ResetLogin();
		}
		/// <summary>
		/// For example, with clientName "ARIA" and LimsKey "&lt;ARIA API RT|9&gt;*&lt;ARIA|42&gt;",
		/// the search text is "&lt;aria|". The parts after splitting on '*' are "&lt;ARIA API
		/// RT|9&gt;" and "&lt;ARIA|42&gt;". The second matches, its piece after '|' is "42&gt;",
		/// and removing '&gt;' gives "42".
		/// </summary>
		string GetClientKeyFromJObject( JObject item , string clientName ) {
			string clientNameUnique = ( "<" + clientName + "|" ).ToLower(); //this helps get the correct name for when your clientname is a substring of another (i.e. ARIA = ARIA API RT)
			var lims = ( item [ "LimsKey" ] ).ToString();
			if ( string.IsNullOrEmpty( lims ) )
				return "";
			else if ( lims.ToLower().Contains( clientNameUnique ) ) {
				var alllims = lims.Split( '*' );
				var limsKey = alllims.FirstOrDefault( x => x.StartsWith( clientNameUnique , StringComparison.OrdinalIgnoreCase ) ).Split( '|' ) [ 1 ].Replace( ">" , "" );
				return limsKey;
			} else
				return "";
		}
		#endregion

		#region ERROR HANDLING + DEBUGGING
		/// <summary>
		/// Counts a failed attempt and writes the journal file. The first two failures hand the
		/// journal to SkipJournal, and the third marks it errored, logs it, writes a ".ERRORINFO"
		/// file and emails support.
		/// </summary>
		internal void ProcessCoreJournalError( JournalRecord journal , Exception exc ) {
			Exception ex = this.HandleException( exc );
			// A core outage found in the unwrapped exception is reported without counting an
			// attempt.
			if ( ex is CoreOfflineException ) {
				NotifyOffline( this.CoreName , ex );
				return;
			}

			journal.SyncAttempts++;
			journal.LastError = ex.ToString();
			JSON.DumpToFile(journal.JournalFilePath, journal);
			// For example, attempts go 0 to 1 (skipped), 1 to 2 (skipped) and 2 to 3 (errored); a
			// StopError journal goes from 99 to 100 and is errored at once.
			if ( journal.SyncAttempts >= 3 ) {
				//Collect more debug info
				if ( string.IsNullOrEmpty( this.SyncInfo.Stack ) ) this.SyncInfo.Stack = ex.StackTrace;
				if ( string.IsNullOrEmpty( this.SyncInfo.Subject ) ) this.SyncInfo.Subject = "Error Synchronizing to " + this.CoreName + " - " + SyncInfo.FromRepo + "." + SyncInfo.FromKey;
				if ( string.IsNullOrEmpty( this.SyncInfo.Message ) ) this.SyncInfo.Message = ex.Message;

				//Build Error Message/Subject & Save info and so on...
				var messages = new List<string>();
				messages.Add( "There was an Error Synchronizing to " + journal.To + ".  Please contact the proper personal to get this error rectified." );
				messages.Add( "From: " + SyncInfo.From );
				messages.Add( "To: " + SyncInfo.To );
				messages.Add( "Item: " + SyncInfo.FromRepo + "." + SyncInfo.FromKey );
				messages.Add( "Subject: " + SyncInfo.Subject );
				messages.Add( "Error: " + SyncInfo.Message );

				//Log Error and Send email to support
				JournalManager.ErrorJournal( journal );
				SyncStatus.LogError( String.Join( "\n" , messages.ToArray() ) , true );
				// The stack is added after logging, so the log shows the summary and only the
				// email carries the stack.
				messages.Add( "STACK: " );
				messages.Add( this.SyncInfo.Stack );

				// These run as background tasks, and a failure of either one does not reach this
				// method.
				var infoFile = System.IO.Path.ChangeExtension( journal.JournalFilePath , ".ERRORINFO" );
				// These run on background tasks, so they are handed this journal's SyncInfo.
				var syncInfo = this.SyncInfo;
				Task.Run( () => JSON.DumpToFile( infoFile , syncInfo ) );
				Task.Run( () => SendErrorToSupport( syncInfo.Subject , messages , (IClientSynchronizer)null , true ) );
			} else {
				JournalManager.SkipJournal( journal );
			}
		}

		/// <summary>
		/// Rechecks the client first. If it is offline, attempts go back to 0 and only the file is
		/// updated. Otherwise failures are counted like core errors, except that the client's
		/// personnel are informed here, the support email goes to the support address only, and
		/// everything runs synchronously.
		/// </summary>
		internal void ProcessClientJournalError( JournalRecord journal , Exception ex , string name , IClientSynchronizer sync ) {
			var online = this.IsClientOnLine( name , sync );
			if ( !online ) {
				journal.SyncAttempts = 0; // reset it so it does not lock out
				journal.LastError = "Client OFFLINE";
				JSON.DumpToFile( journal.JournalFilePath , journal );
			} else {
				journal.SyncAttempts++;
				journal.LastError = ex.ToString();
				JSON.DumpToFile(journal.JournalFilePath, journal);

				if ( journal.SyncAttempts >= 3 ) {

					//Collect more debug info
					if ( string.IsNullOrEmpty( this.SyncInfo.Stack ) ) this.SyncInfo.Stack = ex.StackTrace;
					if ( string.IsNullOrEmpty( this.SyncInfo.Subject ) ) this.SyncInfo.Subject = "Error Synchronizing to " + this.SyncInfo.To + " - " + SyncInfo.FromRepo + "." + SyncInfo.FromKey;
					if ( string.IsNullOrEmpty( this.SyncInfo.Message ) ) this.SyncInfo.Message = ex.Message;

					//Build Error Message/Subject & Save info and so on...
					var messages = new List<string>();
					messages.Add( "There was an Error Synchronizing to " + journal.To + ".  Please contact the proper personal to get this error rectified." );
					messages.Add( "Subject: " + SyncInfo.Subject );
					messages.Add( "Error: " + SyncInfo.Message );
					messages.Add( "To: " + SyncInfo.To );
					messages.Add( "From: " + SyncInfo.From );
					messages.Add( "Item: " + SyncInfo.FromRepo + "." + SyncInfo.FromKey );

					JournalManager.ErrorJournal( journal );

					//log before "informing personal"
					SyncStatus.LogError( String.Join( "\n" , messages.ToArray() ) , true );
					//inform personal
					try {
						SyncStatus.LogEvent( "Sending to Lab Personal!" , false );
						sync.InformPersonal( SyncInfo );
						SyncStatus.LogEvent( "Done sending to Lab Personal!" , false );
					} catch {
						SyncStatus.LogEvent( "There was an error sending to lab Personal." , false );
						//ignore if we were not able to send personal
					}

					//save journal & email details.
					messages.Add( "STACK: " );
					messages.Add( this.SyncInfo.Stack );
					// sendToClientSupport is false, so the client's support address is not used
					// here.
					this.SendErrorToSupport( this.SyncInfo.Subject , messages , sync , false );
					var infoFile = System.IO.Path.ChangeExtension( journal.JournalFilePath , ".ERRORINFO" );
					JSON.DumpToFile( infoFile , SyncInfo );
				} else {
					JournalManager.SkipJournal( journal );
				}
			}
		}

		/// <summary>
		/// Sends through core, so a core outage makes this throw. The same request is sent first to
		/// the client's support address when a client is given and the flag is set, then always to
		/// the configured error address.
		/// </summary>
		internal void SendErrorToSupport( string subject , List<string> messages , IClientSynchronizer client = null , bool sendToClientSupport = true ) {
			var request = new EmailSendRequest();
			request.Template = "FromLimsConnectSupportEmail.txt";
			request.Subject = subject;
			var paras = new Dictionary<string , object>();
			paras.Add( "message" , String.Join( "\n" , messages.ToArray() ) );
			request.Parameters = paras;

			if ( client != null && sendToClientSupport ) {
				request.ToEmail = client.SupportEmailAddress;
				this.Core.SendEmail( request );
			}

			// The support address gets the email too, after the client's support address.
			request.ToEmail = this.Settings.ErrorEmail;
			this.Core.SendEmail( request );
		}

		/// <summary>
		/// The dictionary indexer throws KeyNotFoundException for a name that is not loaded.
		/// </summary>
		internal void SendErrorToSupport( string subject , List<string> messages , string clientName , bool sendToClientSupport = true ) {
			var client = this.ClientSynchronizers [ clientName ];
			this.SendErrorToSupport( subject , messages , client , sendToClientSupport );
		}

		/// <summary>
		/// Also posts the message to Slack before emailing.
		/// </summary>
		internal void SendErrorToSupport( string subject , Exception ex , IClientSynchronizer client = null , bool sendToClientSupport = true ) {
			var messages = new List<string>();
			messages.Add( "There was an Error reported by LimsConnect!  Please contact the proper personal to get this error rectified." );
			messages.Add( "" );
			messages.Add( "Subject: " + subject );
			messages.Add( "ERROR: " + ex.Message );
			messages.Add( "STACK: " + ex.StackTrace );
			StatusLogger.AddToSlack( String.Join( "\n" , messages.ToArray() ) );
			SendErrorToSupport( subject , messages , client , sendToClientSupport );
		}

		/// <summary>
		/// For example, a system first failing at 10:00 is reported at once; a failure at 10:10 is
		/// only logged; at 10:31 it is reported again with about 31 minutes offline, and the next
		/// report is not before 11:01.
		/// </summary>
		void NotifyOffline( string name , Exception ex , IClientSynchronizer sync = null ) {
			// Client tasks run in parallel, so the list is only touched under its lock.
			OffLineSystems found;
			lock ( this.NotifiedSystems ) found = this.NotifiedSystems.FirstOrDefault( x => x.Name == name );
			string message = string.Empty;
			if ( found != null ) {
				int minutesOffline = Convert.ToInt32( DateTime.Now.Subtract( found.StartedStamp ).TotalMinutes );
				// Within the quiet window, only the log is written.
				if ( found.NextNotifyStamp > DateTime.Now ) {
					message = String.Format( "[{0}] is still OFFLINE! Been offline for {1} minutes. Support Personal has already been notified!" , name , minutesOffline );
					SyncStatus.LogEvent( message , false );
					return;
				}
				message = String.Format( "[{0}] is still OFFLINE! Been offline for {1} minutes. \n \n Error: \n {2} " , name , minutesOffline , ex.Message );
			} else {
				// OffLineSystems.Add builds the entry for a newly offline system.
				found = OffLineSystems.Add( name );
				lock ( this.NotifiedSystems ) this.NotifiedSystems.Add( found );
				message = name + " is OFFLINE! \n Error: " + ex.Message;
			}

			// Set before sending, so a failed send still holds off the next notice for 30 minutes.
			found.NextNotifyStamp = DateTime.Now.AddMinutes( 30 );
			SyncStatus.LogError( message , true );
			var messages = new List<string>() {
				message
			};
			// The notice goes out through core, so it cannot be sent while core itself is offline.
			try {
				SendErrorToSupport( name + ": OFFLINE!" , messages , sync , true );
			} catch ( CoreOfflineException sendEx ) {
				SyncStatus.LogEvent( "Could not send the OFFLINE notice for " + name + ": " + sendEx.Message , false );
			}

		}

		/// <summary>
		/// Only acts for a system currently listed. It sends the back-online notice before removing
		/// the entry, so if sending throws, the entry stays and the notice is tried again on the
		/// next successful check.
		/// </summary>
		internal void ResetOffline( string name , IClientSynchronizer sync = null ) {
			OffLineSystems found;
			lock ( this.NotifiedSystems ) found = this.NotifiedSystems.FirstOrDefault( x => x.Name == name );
			if ( found == null )
				return;

			int minutesOffline = Convert.ToInt32( DateTime.Now.Subtract( found.StartedStamp ).TotalMinutes );
			string message = String.Format( "{0} is now responding to calls.  It was offline for a total of {1} minutes!" , name , minutesOffline );


			SyncStatus.LogEvent( message , true );
			var messages = new List<string>() {
				message
			};
			this.SendErrorToSupport( name + ": back ONLINE!" , messages , sync , true );

			lock ( this.NotifiedSystems ) this.NotifiedSystems.Remove( found );
		}

		/// <summary>
		/// Each call notifies or resets as a side effect; a thrown check counts as offline.
		/// </summary>
		bool IsClientOnLine( string clientName , IClientSynchronizer sync ) {
			try {
				var response = sync.IsOnline;
				var isGood = response.IsGood;
				if ( !isGood )
					NotifyOffline( clientName , new ClientOfflineException( response.Message ) , sync );
				else
					ResetOffline( clientName , sync );

				return isGood;
			} catch ( Exception ex ) {
				NotifyOffline( clientName , ex , sync );
				return false;
			}
		}

		/// <summary>
		/// After IsOnline returns, the offline entry for core is cleared whatever the result; a
		/// true result then also requires IsCoreReady. Unrecognised exceptions are unwrapped and
		/// rethrown unless they map to an outage.
		/// </summary>
		internal bool IsCoreOnline() {
			try {
				var isOnline = this.Core.IsOnline( true );
				ResetOffline( this.CoreName );
				if ( isOnline ) {
					return this.IsCoreReady();
				}
				return isOnline;
			} catch ( CoreOfflineException offlineEx ) {
				NotifyOffline( this.CoreName , offlineEx );
				return false;
			} catch ( AccessViolationException offlineAEx ) {
				NotifyOffline( this.CoreName , offlineAEx );
				return false;
			} catch ( Exception ex ) {
				// A "no connection could be made" failure deeper in the chain still counts as an
				// outage.
				var exception = this.HandleException( ex );
				if ( exception is CoreOfflineException ) {
					NotifyOffline( this.CoreName , exception );
					return false;
				}
				throw exception;
			}
		}

		private string ServiceCode {
			get {
				return this.Core.ServiceCode;
			}
		}
		/// <summary>
		/// Treats core as ready only when its count of TestOrder records with a non-null Key is at
		/// least the highest count seen so far. That count is kept in Common.Globals and in
		/// "&lt;ServiceCode&gt;_Globals.json", a relative path resolved against the current
		/// directory.
		/// </summary>
		private bool IsCoreReady() {
			var filter = new List<QueryFieldFilterInfo>() {
				QueryFieldFilterInfo.IsNotNull("Key")
			};
			long count = this.Core.Count( "TestOrder" , filter );

			long expectedCount = 0;
			// With no saved file the current count becomes the baseline and expectedCount stays 0,
			// so the first check passes.
			if ( !Common.Globals.ContainsKey( "testOrderCounts" ) ) {
				var savedGlobals = JSON.LoadFromFile<Dictionary<string , object>>( ( this.ServiceCode ) + "_Globals.json" );
				if ( savedGlobals != null ) {
					foreach ( var key in savedGlobals ) {
						Common.Globals.Add( key.Key , key.Value );
					}
				}
				if ( savedGlobals == null ) {
					Common.Globals.Add( "testOrderCounts" , count );
				} else {
					if ( Common.Globals.ContainsKey( "testOrderCounts" ) )
						expectedCount = Convert.ToInt64( Common.Globals [ "testOrderCounts" ] );
				}
			} else {
				expectedCount = Convert.ToInt64( Common.Globals [ "testOrderCounts" ] );
			}

			// For example, with a stored 1200, a count of 1150 blocks syncing and is logged, while
			// 1250 passes and becomes the new stored value.
			if ( count >= expectedCount ) {
				//Need to reset
				Common.Globals [ "testOrderCounts" ] = count;
				JSON.DumpToFile( ( this.ServiceCode ) + "_Globals.json" , Common.Globals );

				//Log that we have restabilized
				if ( this.PreviouslyStuck ) {
					this.PreviouslyStuck = false;
					this.Logger.LogEvent( "Finally!  Core is now ready!" );
				}
				return true;
			} else {
				this.Logger.LogEvent( String.Format( "Core is not ready for Syncing Yet.\nHas:{0}\nExpected >= {1}" , count , expectedCount ) );
				this.PreviouslyStuck = true;
				return false;
			}
		}

		/// <summary>
		/// Reduces the exception to its innermost cause. A message starting with "no connection
		/// could be made", in any case, becomes a CoreOfflineException that keeps the cause as its
		/// inner exception.
		/// </summary>
		internal Exception HandleException( Exception ex ) {
			Exception exc = ex.GetBaseException();
			while ( exc.InnerException != null ) {
				exc = exc.GetBaseException();
			}
			if ( exc.Message.ToLower().StartsWith( "no connection could be made" ) )
				return new CoreOfflineException( exc.Message , exc );

			return exc;
		}
		#endregion


		/// <summary>
		/// Queries StaticDataIcdCode for each comma-separated code, trimmed, and collects the
		/// "display" of the first match into a local list.
		/// </summary>
		internal void TestIcdLookup() {
			var orderTests = new List<string>();
			string codes = "Z71.51,Z71.0,F11";
			if ( !String.IsNullOrEmpty( codes ) ) {
				string [] icdCodes = codes.Split( ',' );
				foreach ( var icdCode in icdCodes ) {
					var search = icdCode.Trim();
					var filter = QueryFieldFilterInfo.EqualsValue( "Code" , search );
					var queryResult = Core.Query( "StaticDataIcdCode" , new List<QueryFieldFilterInfo>() { filter } );
					var match = queryResult.Data?.First();
					if ( match != null ) {
						var title = JObject.FromObject( match ) [ "display" ].Value<string>();
						orderTests.Add( title );
					}
				}
			}
		}

		/// <summary>
		/// Reads each client's online state without sending any notices, giving one status line per
		/// client.
		/// </summary>
		internal List<string> CheckClientsAreOnline() {
			var retList = new List<string>();
			foreach ( var item in this.ClientSynchronizers ) {
				var name = item.Key;
				var client = item.Value;
				try {
					var retVal = client.IsOnline;
					if ( retVal.IsGood )
						retList.Add( name + " is Online." );
					else
						retList.Add( name + " is OFFLINE: " + retVal.Message );
				} catch ( Exception ex ) {
					retList.Add( name + " is OFFLINE: " + ex.Message );
				}
			}
			return retList;
		}

		/// <summary>
		/// Counts the journals stored in core's queue.
		/// </summary>
		internal int HowManyPendingJournalForCore() {
			var journals = JournalManager.GetStoredJournals( Core.ServiceCode , 0 );
			return journals.Count;
		}

		/// <summary>
		/// One "name: count" line per loaded client.
		/// </summary>
		internal List<string> HowManyPendingJournalsForClients() {
			var retVal = new List<string>();
			foreach ( var item in this.ClientSynchronizers ) {
				var name = item.Key;
				var client = item.Value;
				var journals = JournalManager.GetStoredJournals( name , 0 );
				retVal.Add( String.Format( "{0}: {1}" , name , journals.Count ) );
			}
			return retVal;
		}

		#region DevelopmentTools

		/// <summary>
		/// Pages through "Test" records on core 300 at a time and upserts those with a non-empty
		/// clientKey into a second connection. A short page ends the loop; for example, 650 records
		/// give pages of 300, 300 and 50, and it stops after the third.
		/// </summary>
		public void ConvertToOldCore() {
			var sandbox = new CoreConnectionV8("http://127.0.0.1.xip.io:5000" , "<user>" , "<password>" , false , false);
			var resource = "Test";
			QueryFilterInfo qryFilter = new QueryFilterInfo();
			qryFilter.NumberPerPage = 300;
			qryFilter.PageNumber = 1;
			qryFilter.UseFacilityAccess = false;
			qryFilter.UseHotDate = false;
			qryFilter.ResourceName = resource;
			while ( true ) {
				var batch = this.Core.Query( qryFilter );

				foreach ( JObject item in batch.Data ) {
					var ckey = item[ "clientKey" ].Value<string>();
					if ( !String.IsNullOrEmpty( ckey ) ) {
						sandbox.Upsert<JObject>( resource , item , false );
					}
				}
				if ( batch.Data.Count() < qryFilter.NumberPerPage )
					break;

				qryFilter.PageNumber = qryFilter.PageNumber + 1;
			}
		}

		#region Add Queue Table
		/// <summary>
		/// Calls each client's RunMethod directly, bypassing the runner queue and archiving; an
		/// exception stops the remaining clients.
		/// </summary>
		public void CreateQueueTable() {
			foreach ( var item in this.ClientSynchronizers ) {
				var name = item.Key;
				var client = item.Value;
				client.RunMethod( new RunnerInfo() { MethodName = "CreateQueueTable" } );
			}
		}
		#endregion
		#endregion
		#region TIMER STUFF
		/// <summary>
		/// Timer callback; the state argument is ignored and PollAction runs only when set.
		/// </summary>
		protected virtual void DoTheAction( object state ) {
			if ( this.PollAction != null )
				PollAction();
		}

		/// <summary>
		/// The timer first fires after one interval and then every interval.
		/// </summary>
		void CreatePollTimer( TimeSpan interval , Action action ) {
			var timer = new Timer( DoTheAction );
			timer.Change( interval , interval );       // Executes on the successful result of the previous action.
		}

		/// <summary>
		/// Fire and forget: the action runs on the thread pool, and an exception it throws stays in
		/// the continuation task.
		/// </summary>
		public void ScheduleAction( Action action , DateTime executionTime ) {
			// A time already passed runs the action at once.
			var afterSleepTask = Task.Delay( Math.Max( 0 , ( int )( executionTime.Subtract( DateTime.Now ).TotalMilliseconds ) ) );
			afterSleepTask.ContinueWith( _ => action() );
		}
		#endregion
		#region COMMAND LINE
		public void CheckForCommands() {
		}
		#endregion
	}
}

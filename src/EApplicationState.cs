namespace Norvinix
{
	/// <summary>
	/// Define current state of application to indicate actions that can be
	/// performed by the user that are valid
	/// 
	/// NotReady 		= default, 			SessionNew, (Internet Connection NotFound)
	/// 
	/// Starting		= Sync pair prepare, during action
	/// 
	/// Started			= Application prepare finish
	/// 
	/// Offline_uninitialized	= <id>SYNC_FLAGS_OFFLINE_DATA_EXIST Offline, didn't initialize server account, policy flags
	/// 
	/// Online_uninitialized	= <id>SYNC_FLAGS_FETCH_AUDIT, Online, didn't initialize server account, policy flags
	/// 
	/// Online_initialized	= Online, and done synchronization
	/// 
	/// Synchronizing		= SYNC<fileEvents> during action
	/// </summary>
	public enum EApplicationState
	{
		NotReady,

		Starting,

		Started,

		Offline_uninitialized,

		Online_uninitialized,

		Online_initialized,

		Synchronizing,

		/// <summary>
		/// The only state named in upper case; it has no entry in the summary above.
		/// </summary>
		ERROR_CANNOT_CONTINUE
	}

	/// <summary>
	/// System Connectivity state constants
	/// </summary>
	public enum EConnectionState
	{
		/// <summary>
		/// Unknown comes first, so it is the default value of an unset field.
		/// </summary>
		Unknown, Offline, Online, Online_metered
	}
}

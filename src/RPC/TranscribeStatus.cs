namespace WhisperCli.RPC
{
	#region Types

	/// <summary>
	/// Represents the status of a transcription service.
	/// </summary>
	public enum TranscribeStatus
	{
		/// <summary>
		/// No status.
		/// </summary>
		None,

		/// <summary>
		/// The transcription service is in the queue.
		/// </summary>
		Waiting,

		/// <summary>
		/// The transcription service is running.
		/// </summary>
		Running,
		
		/// <summary>
		/// The transcription service has encountered an error.
		/// </summary>
		Error,

		/// <summary>
		/// The transcription service has succeeded
		/// </summary>
		Success
	}
	#endregion
}

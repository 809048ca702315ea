/*
 * Serializable exception type with the standard constructor set.
 */
using System;

namespace WhisperCli.RPC;

[Serializable]
public class InvalidAudioException : Exception
{
    public InvalidAudioException() { }
    public InvalidAudioException(string message) : base(message) { }
    public InvalidAudioException(string message, Exception inner) : base(message, inner) { }
    /// <summary>
    /// Rebuilds the exception from ISerializable data, which the connector's JSON-RPC exception
    /// strategy relies on.
    /// </summary>
    protected InvalidAudioException(
    System.Runtime.Serialization.SerializationInfo info,
    System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
}

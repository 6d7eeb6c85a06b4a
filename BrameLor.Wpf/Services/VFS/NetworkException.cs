/*
 * Exception type that carries a message and, optionally, the inner exception that caused it.
 */
using System;

namespace BrameLor.Wpf.Services.VFS;

public class NetworkException : Exception
{
    public NetworkException(string message) : base(message) { }
    public NetworkException(string message, Exception innerException) : base(message, innerException) { }
}

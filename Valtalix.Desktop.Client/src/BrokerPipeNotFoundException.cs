/*
 * An IOException subtype that marks a missing broker pipe and keeps the underlying cause.
 */
using System;
using System.IO;

namespace Valtalix.Desktop.Client;

public sealed class BrokerPipeNotFoundException : IOException
{
    public BrokerPipeNotFoundException(string message, Exception innerException)
        : base(message, innerException) { }
}

/*
 * Pipe host frame tags, each stored as one byte, valued 1 to 5.
 */
namespace Valtalix.Agent.Core.PipeHost;

public enum PipeHostFrame : byte
{
    Ready = 1,
    Open = 2,
    Data = 3,
    Close = 4,
    Error = 5,
}

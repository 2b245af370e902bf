/*
 * Declares a contract that takes a CallTranscript through one Write method.
 */
namespace Zenralix.Core;

public interface ITranscriptSink
{
    void Write(CallTranscript call);
}

/*
 * Contract for a source that opens and returns a Stream.
 */
using System.IO;
using System.ServiceProcess;

public interface IStreamProvider
{
    Stream OpenStream();
}

/*
 * Contract for a transfer that can be stopped, started and restarted, each returning a bool.
 */
namespace TALRORO.APILibrary.API
{
    public interface ITransfer
    {
        bool Stop();
        bool Start();
        bool Restart();
    }
}

/*
 * Contract for manager processors: start them, shut them down, and pass them text messages.
 */
namespace gov.compass.broker.manager.Processors
{
    public interface IProcessor
    {
        void Start();
        void Shutdown();
        void ProcessMessage(string message);
    }          
}

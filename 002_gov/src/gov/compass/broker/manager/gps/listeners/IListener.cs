/*
 * Error kinds a GPS listener can report, and the handler delegate that receives them.
 */
using org.fentetix.cmcf.gis.gps;

namespace gov.compass.broker.manager.gps.listeners
{
    public enum ListenerError
    {
        SerialPortError,
        DataTimeout
    }

    public delegate void ListenerErrorDelegate(ListenerError listenerError);
}

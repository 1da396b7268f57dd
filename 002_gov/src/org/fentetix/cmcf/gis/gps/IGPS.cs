namespace org.fentetix.cmcf.gis.gps
{
    /// <summary>
    /// Contract for a GPS component that can be switched on and off and reports each position
    /// through LocationUpdate.
    /// </summary>
    public interface IGPS
    {           
        /// <summary>
        /// Enables the gps component, when the gps component is disabled, it does
        /// not provide any events and is not active in any way.
        /// </summary>
        void Enable();

        /// <summary>
        /// Disables the gps component, enabling resources the gps uses. Any events
        /// that would be generated will be discarded when the gps component is disabled.
        /// </summary>
        void Disable();

        /// <summary>
        /// Gets the status of the gps component. The status is the status of the
        /// gps unit itself not of the component.
        /// </summary>
        GPSStatus Status { get; }

        /// <summary>
        /// This event is fired everytime the gps unit returns a position.
        /// </summary>
        event LocationUpdateEventHandler LocationUpdate;
    }
}

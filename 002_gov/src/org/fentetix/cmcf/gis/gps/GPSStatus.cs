namespace org.fentetix.cmcf.gis.gps
{
        /// <summary>
        /// Status of the GPS unit itself, as opposed to its component.
        /// </summary>
        public enum GPSStatus
    {
        /// <summary>
        /// Everything is ok, the unit is working.
        /// </summary>
        OK,

        /// <summary>
        /// Good gps unit
        /// </summary>
        Good,

        /// <summary>
        /// Bad gps unit, will not get a position
        /// </summary>
        Bad,

        /// <summary>
        /// Unknown status
        /// </summary>
        Unknow
    }
}

/*
 * Internal application exception carrying no message or data of its own.
 */
using System;

namespace gov.compass.broker.client
{
    class CoMPASSNotInstalledException : ApplicationException
    {
        public CoMPASSNotInstalledException()
        {
            
        }
    }
}

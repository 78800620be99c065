/*
 * Thrown by the SberId registration handler for any unmapped SberId HTTP status.
 */
using System;

namespace PublisherBackend.CustomerManagement.SberId.Exceptions
{
    public class SberIdInternalException : Exception
    {
    }
}

/*
 * Thrown by the SberId registration handler when SberId answers HTTP 403.
 */
using System;

namespace PublisherBackend.CustomerManagement.SberId.Exceptions
{
    public class SberIdForbiddenException : Exception
    {
    }
}

/*
 * The platform sender throws this when the platform answers 401.
 */
using System;

namespace PublisherBackend.CustomerManagement.CustomerProperties;

public class PublisherUnauthorizedException : Exception
{
}

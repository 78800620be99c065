/*
 * Declares an empty sealed class that gives this assembly a type to reference.
 */
namespace PublisherBackend.CustomerManagement;

public sealed class AssemblyMarker;

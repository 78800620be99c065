/*
 * Plain request bodies for customer property operations. Each names the customer and, where a
 * single property is meant, its key. PropertyManager.CreateOrUpdate reads CreateRequest and stores
 * its Value string as given.
 */
using System.ComponentModel.DataAnnotations;

namespace PublisherBackend.CustomerManagement.CustomerProperties.Requests;

public class CreateRequest
{
    public string CustomerId { get; set; }
    public Core.CustomerProperties.CustomerPropertyKeys Key { get; set; }
    public string Value { get; set; }
}

public class UpdateRequest
{
    public string CustomerId { get; set; }
    public Core.CustomerProperties.CustomerPropertyKeys Key { get; set; }
    public string Value { get; set; }
}

public class DeleteRequest
{
    public string CustomerId { get; set; }
    public Core.CustomerProperties.CustomerPropertyKeys Key { get; set; }
}

public class GetSingleRequest
{
    public string CustomerId { get; set; }
    public Core.CustomerProperties.CustomerPropertyKeys Key { get; set; }
}

/// <summary>
/// This carries no key because it selects all of a customer's properties.
/// </summary>
public class GetMultipleRequest
{
    public string CustomerId { get; set; }
}

/*
 * Data shapes for customer properties. The platform sender serializes
 * CreateOrUpdatePlatformRequest as the JSON body it posts. PropertyManager.GetAll projects stored
 * rows into CustomerPropertiesDto, ordered by creation time.
 */
using System;
using System.Collections.Generic;
using Core.CustomerProperties;
using Newtonsoft.Json.Linq;
using Core.CustomerProperties.Storage;

namespace PublisherBackend.CustomerManagement.CustomerProperties
{
    public class CreateOrUpdatePlatformRequest
    {
        public CustomerPropertyKeys Key { get; set; }
    }
    
    public class CustomerDto
    {
        public string? Id { get; set; }
        public IReadOnlyCollection<CustomerProperty>? Properties { get; set; }
    }

    public class CustomerPropertiesDto
    {
        public CustomerPropertyKeys Key { get; set; }
        /// <summary>
        /// The type is JToken, so this can carry any JSON shape, not only a string.
        /// </summary>
        public JToken? Value { get; set; }
        public DateTime CreatedAt { get; set; }
    }

    public class CustomerProperty
    {
        public CustomerPropertyKeys Key { get; set; }
        public JToken? Value { get; set; }
        public DateTime CreatedAt { get; set; }
    }
    
    public class PlatformPropertyResponse
    {
        public string? Content { get; set; }
    }
    
    public class PostRequest
    {
        public CustomerPropertyKeys Key { get; set; }
    }
}

/*
 * Registers an AutoMapper map from the stored CustomerCard entity to CardDto, matching properties
 * by name.
 */
using AutoMapper;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Mapper;

public class CustomerCardsMappingProfile : Profile
{
    public CustomerCardsMappingProfile()
    {
        CreateMap<CustomerCard, CardDto>();
    }
}

/*
 * Registers an AutoMapper map from UtmOptions to CustomerRegistrationUtmOptions. Configuration
 * validation then requires each UtmOptions member to have a destination.
 */
using AutoMapper;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.UtmSourcing;

public class UtmOptionsMappingProfile : Profile
{
    public UtmOptionsMappingProfile()
    {
        CreateMap<UtmOptions, CustomerRegistrationUtmOptions>(MemberList.Source);
    }
}

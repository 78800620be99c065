/*
 * Registers AutoMapper maps into FraudReportDto from FraudReport and from
 * StoredFraudReportPublisherModel, matching members by AutoMapper's naming conventions.
 */
using Core.Antifraud;
using AutoMapper;
using PublisherBackend.CustomerManagement.Retrievement.Default.Models;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.Retrievement.Default;

public class FraudReportMappingProfile : Profile
{
    public FraudReportMappingProfile()
    {
        this.CreateMap<FraudReport, FraudReportDto>();
        this.CreateMap<StoredFraudReportPublisherModel, FraudReportDto>();
    }
}

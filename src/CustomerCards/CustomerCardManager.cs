/*
 * Reads, upserts and registers customer cards for a publisher, backed by the CustomerCards table.
 * Reads are untracked and sorted newest first by UpdatedAt. StoreCustomerCard is the single write
 * path: it validates the request, optionally pushes the card number to the platform through the
 * extern-id service, then inserts or updates the one card per customer, publisher and type.
 * Registration and confirmation pick the provider for the card type and feed the card number it
 * returns back through StoreCustomerCard.
 */
using System.Runtime.CompilerServices;
using AutoMapper;
using Core.Contracts.Http;
using Core.Exceptions;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore.Http;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.CustomerCardRegistration;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.CustomerManagement.CustomerProperties;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards;

public class CustomerCardManager : ICustomerCardManager
{
	private readonly IValidator<CardListRequest> _cardListRequestValidator;
	/// <summary>
	/// Providers are looked up by CardType, and at most one may match a type, because
	/// SingleOrDefault throws when two do.
	/// </summary>
	private readonly IEnumerable<ICardRegistrationProvider> _cardRegistrationProviders;
	private readonly PublisherBackendDbContext _dbContext;
	private readonly IPlatformCustomerExternIdService _externIdService;

	private readonly ILogger<CustomerCardManager> _logger;
	private readonly IMapper _mapper;
	private readonly IValidator<CardRegistrationRequest> _registerCardRequestValidator;
	private readonly IValidator<StoreCardRequest> _storeCardRequestValidator;

	public CustomerCardManager(
		PublisherBackendDbContext dbContext,
		IMapper mapper,
		IPlatformCustomerExternIdService externIdService,
		IValidator<CardListRequest> cardListRequestValidator,
		IValidator<StoreCardRequest> storeCardRequestValidator,
		IValidator<CardRegistrationRequest> registerCardRequestValidator,
		IEnumerable<ICardRegistrationProvider> cardRegistrationProviders,
		ILogger<CustomerCardManager> logger)
	{
		_cardListRequestValidator = cardListRequestValidator;
		_storeCardRequestValidator = storeCardRequestValidator;
		_dbContext = dbContext;
		_externIdService = externIdService;
		_mapper = mapper;
		_registerCardRequestValidator = registerCardRequestValidator;
		_cardRegistrationProviders = cardRegistrationProviders;
		_logger = logger;
	}

	public async Task<Core.Contracts.IPageableReadOnlyCollection<CardDto>> FetchCustomerCardPageable(
		CardListRequest request,
		Guid publisherId,
		CancellationToken ct = default)
	{
		await _cardListRequestValidator.ValidateAndThrowAsync(request, ct);


		// Filtering on publisherId as well as CustomerId limits results to this publisher's cards.
		// The page bounds come from the request.
		var customerCards = (await _dbContext.CustomerCards
			.AsNoTracking()
			.Where(x => x.CustomerId == request.CustomerId
			            && x.PublisherId == publisherId)
			.OrderByDescending(x => x.UpdatedAt)
			.ToPageableReadOnlyCollectionAsync(request, ct))
			.Select(x => _mapper.Map<CardDto>(x));


		// Rebuilds the page so the result carries the total row count of the filtered query, not
		// just the number of items on this page.
		return new Core.Contracts.PageableReadOnlyCollection<CardDto>(
			customerCards.TotalCount,
			customerCards.Items.Select(x => _mapper.Map<CardDto>(x)));
	}

	public async Task<IReadOnlyCollection<CardDto>> FetchCustomerCards(
		string customerId,
		Guid publisherId,
		CancellationToken ct = default)
	{
		// No request validator runs here, so the id is checked inline and an empty or whitespace
		// id is rejected before the query.
		customerId.NotNullOrWhiteSpace(nameof(customerId));

		var customerCards = await _dbContext
			.CustomerCards
			.AsNoTracking()
			.Where(x => x.CustomerId == customerId && x.PublisherId == publisherId)
			.OrderByDescending(x => x.UpdatedAt)
			.ToListAsync(ct);

		return customerCards.Select(x => _mapper.Map<CardDto>(x)).ToList();
	}

	public async Task<CardDto> StoreCustomerCard(StoreCardRequest request, Guid publisherId,
		CancellationToken ct = default)
	{
		await _storeCardRequestValidator.ValidateAndThrowAsync(request, ct);

		// The platform push happens before any local write, so if it throws (400, 401, 404 or any
		// other non-success status) the database is left unchanged.
		if (!request.SkipPushingToPlatform)
		{
			await _externIdService.StoreExternId(publisherId, request.CustomerId, request.CardNumber, request.CardType);
		}

		// Cards are keyed by customer, publisher and type, so storing a second number of the same
		// type replaces the first. SingleOrDefaultAsync throws if duplicate rows already exist.
		var card = await _dbContext.CustomerCards
			.Where(x => x.CustomerId == request.CustomerId && x.PublisherId == publisherId &&
			            x.Type == request.CardType)
			.SingleOrDefaultAsync(ct);

		// One timestamp is used for both fields, so a new card has CreatedAt equal to UpdatedAt.
		var utcNow = DateTime.UtcNow;

		if (card is not null)
		{
			card.Number = request.CardNumber;
			card.UpdatedAt = utcNow;
		}
		else
		{
			card = new CustomerCard
			{
				Number = request.CardNumber,
				Type = request.CardType,
				CustomerId = request.CustomerId,
				CreatedAt = utcNow,
				UpdatedAt = utcNow,
				PublisherId = publisherId
			};

			await _dbContext.AddAsync(card, ct);
		}

		// Saves either the tracked update or the added entity. The query above is tracked, so the
		// property changes on an existing card are picked up.
		await _dbContext.SaveChangesAsync(ct);

		return _mapper.Map<CardDto>(card);
	}

	public async Task<CardContainer> RegisterCustomerCard(CardRegistrationRequest request, Guid publisherId)
	{
		await _registerCardRequestValidator.ValidateAndThrowAsync(request);

		// An unconfigured card type is logged and raised as an ArgumentException that names
		// CardType.
		var registrationProvider = _cardRegistrationProviders
			.SingleOrDefault(x => x.CardType == request.CardType);

		if (registrationProvider is null)
		{
			var message = $"No card registration providers configured for card type \"{request.CardType}\"";
			var exception = new ArgumentException(message, nameof(request.CardType));
			_logger.LogError(exception, message);
			throw exception;
		}

		var response = await registrationProvider.RegisterAsync(request, publisherId);
		// Only an OK status stores the card. Any other status is returned with Card left unset.
		if (response.Status == RegistrationStatus.OK)
		{
			// The new request leaves SkipPushingToPlatform false, so the number is also pushed to
			// the platform and passes through the store validator. No cancellation token is passed
			// on.
			return new CardContainer()
			{
				Status = response.Status,
				Card = await StoreCustomerCard(new StoreCardRequest
					{
						CardNumber = response.CardNumber,
						CardType = request.CardType,
						CustomerId = request.CustomerId
					},
					publisherId)
			};
		}

		return new CardContainer() { Status = response.Status };
	}

	/// <summary>
	/// Unlike registration, the incoming request is not validated here. Only the StoreCardRequest
	/// built from the provider's card number is.
	/// </summary>
	public async Task<CardDto> ConfirmRegisterCustomerCard(CardConfirmationRequest request, Guid publisherId)
	{
		var registrationProvider = _cardRegistrationProviders
			.SingleOrDefault(x => x.CardType == request.CardType);

		if (registrationProvider is null)
		{
			var message = $"No card registration providers configured for card type \"{request.CardType}\"";
			var exception = new ArgumentException(message, nameof(request.CardType));
			_logger.LogError(exception, message);
			throw exception;
		}

		var response = await registrationProvider.ConfirmRegisterAsync(request, publisherId);

		return await StoreCustomerCard(new StoreCardRequest
		{
			CardNumber = response.CardNumber,
			CardType = request.CardType,
			CustomerId = request.CustomerId
		}, publisherId);
	}
}

/*
 * Builds one page of a customer's balance history for a publisher by merging four sources: track
 * receipts and track receipt items fetched through MediatR queries, and accruals and payrolls read
 * from the database context. Track rows are enriched with campaign product titles and the newest
 * matching scan, both loaded in batch before mapping. Accruals and payrolls get zero-amount and
 * currency filters built from the same request fields passed to the track queries, and each source
 * is paged separately with the same request. The merged items are sorted by CreatedAt descending,
 * and the reported total is the sum of the four source totals.
 */
using Core.Contracts;
using Core.Storage.EntityFrameworkCore;
using Core.Storage.EntityFrameworkCore.Http;
using Core.Extensions;
using MediatR;
using Microsoft.EntityFrameworkCore;
using Platform.Campaign.Management.Contracts.TracksForPublisher;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Queries;

namespace PublisherBackend.CustomerManagement.BalanceOperations;

public class BalanceOperationsRetriever : IBalanceOperationsRetriever
{
    private readonly IMediator _mediator;
    private readonly PublisherBackendDbContext _dbContext;

    public BalanceOperationsRetriever(IMediator mediator, PublisherBackendDbContext dbContext)
    {
        _mediator = mediator;
        _dbContext = dbContext;
    }

    /// <summary>
    /// Each source is paged on its own with the same page settings, so one returned page can hold
    /// items from all four sources and exceed the requested page size, while the total count still
    /// spans every source.
    /// </summary>
    public async Task<IPageableReadOnlyCollection<BalanceOperation>> Get(string customerId, GetBalanceOperationsPageableRequest request, Guid publisherId)
    {
        // When the request leaves PageCount null, both track queries fall back to 100 entries per
        // page.
        var trackReceiptsPage = await _mediator.Send(new GetTrackReceiptsPage.Query
        {
            PublisherId = publisherId, CustomerId = customerId,
            AllowZeroEntries = request.AllowZeroEntries,
            IncludeCurrencies = request.IncludeCurrencies,
            ExcludeCurrencies = request.ExcludeCurrencies,
            Page = request.Page,
            PageCount = request.PageCount ?? 100,
        });
        var trackReceiptItemsPage = await _mediator.Send(new GetTrackReceiptItemsPage.Query
        {
            PublisherId = publisherId, CustomerId = customerId,
            AllowZeroEntries = request.AllowZeroEntries,
            IncludeCurrencies = request.IncludeCurrencies,
            ExcludeCurrencies = request.ExcludeCurrencies,
            Page = request.Page,
            PageCount = request.PageCount ?? 100,
        });
        
        // Document ids from both track pages are collected and deduplicated so all needed scans
        // load in a single query instead of one per item.
        var documentIds = trackReceiptsPage.Items
            .Select(x => x.DocumentId)
            .Concat(trackReceiptItemsPage.Items.Select(x => x.DocumentId))
            .Distinct()
            .ToArray();
        // Campaign ids are gathered the same way to load product titles in one round trip.
        var campaignIds = trackReceiptsPage.Items
            .Select(x => x.Campaign.Id)
            .Concat(trackReceiptItemsPage.Items.Select(x => x.Campaign.Id))
            .Distinct()
            .ToArray();
        
        
        // Only non-deleted campaigns of this publisher are returned, so an item whose campaign is
        // missing here gets a null ProductsTitle in the mapping below.
        var campaignsTitle = await _dbContext.Campaigns
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId && campaignIds.Contains(x.Id))
            .Select(x => new 
            {
                x.Id,
                x.ProductsTitle,
            })
            .ToArrayAsync();
        
        // The null-forgiving DocumentId access relies on the preceding Where, which drops scans
        // without a document.
        var scans = await _dbContext.Scans
            .AsNoTracking()
            .Where(x => x.PublisherId == publisherId && x.CustomerId == customerId && x.DocumentId != null)
            .Where(x => documentIds.Contains(x.DocumentId!.Value))
            .ToArrayAsync();
        
        var receiptTrackBalanceOperationsForRead = trackReceiptItemsPage.Items
            .Select(receiptItem =>
            {
                // A document may have several scans; the one with the latest CreatedAt is used.
                // First requires at least one scan per document and throws
                // InvalidOperationException otherwise.
                var scan = scans.Where(s => s.DocumentId == receiptItem.DocumentId).OrderByDescending(x => x.CreatedAt).First();
                // CreatedAt takes the scan's ExpectedDocumentDate rather than a timestamp of the
                // receipt item, and this value decides where the row lands in the final sort.
                return new BalanceOperation
                {
                    Type = BalanceOperationType.Track,
                    Id = receiptItem.TrackId,
                    PublisherId = receiptItem.Publisher.Id,
                    CreatedAt = scan.ExpectedDocumentDate,
                    CampaignReference = new CampaignReference
                    {
                        Id = receiptItem.Campaign.Id,
                        Code = receiptItem.Campaign.Name,
                        ProductsTitle = campaignsTitle.FirstOrDefault(x => x.Id == receiptItem.Campaign.Id)?.ProductsTitle,
                    },
                    ScanReference = new Reference
                    {
                        Id = scan.Id,
                    },
                    DocumentReference = new Reference
                    {
                        Id = receiptItem.DocumentId,
                    },
                    Currency = receiptItem.Currency,
                    Amount = receiptItem.Cashback,
                };
            })
            .ToArray();
        
        // Receipts are mapped exactly like receipt items, including the newest-scan lookup and its
        // requirement of a matching scan, and are also typed as Track.
        var saleTrackBalanceOperationsForRead = trackReceiptsPage.Items
            .Select(receiptItem =>
            {
                var scan = scans.Where(s => s.DocumentId == receiptItem.DocumentId).OrderByDescending(x => x.CreatedAt).First();
                return new BalanceOperation
                {
                    Type = BalanceOperationType.Track,
                    Id = receiptItem.TrackId,
                    PublisherId = receiptItem.Publisher.Id,
                    CreatedAt = scan.ExpectedDocumentDate,
                    CampaignReference = new CampaignReference
                    {
                        Id = receiptItem.Campaign.Id,
                        Code = receiptItem.Campaign.Name,
                        ProductsTitle = campaignsTitle.FirstOrDefault(x => x.Id == receiptItem.Campaign.Id)?.ProductsTitle,
                    },
                    ScanReference = new Reference
                    {
                        Id = scan.Id,
                    },
                    DocumentReference = new Reference
                    {
                        Id = receiptItem.DocumentId,
                    },
                    Currency = receiptItem.Currency,
                    Amount = receiptItem.Cashback,
                };
            })
            .ToArray();
        
        // Kept as an IQueryable so the optional filters below compose into one SQL query that runs
        // only at paging time.
        IQueryable<DbAccrual> accrualsForRead = _dbContext.Accruals
            .AsNoTracking()
            .NotDeleted()
            .Where(x => x.PublisherId == publisherId)
            .Where(o => o.CustomerId == customerId)
            .OrderByDescending(o => o.CreatedAt);

        // Zero-amount accruals are left out unless the request allows them.
        if (!request.AllowZeroEntries)
        {
            accrualsForRead = accrualsForRead.Where(o => o.Amount != 0);
        }

        // With both lists present, the allowed set is their difference: include {USD, EUR} with
        // exclude {EUR} keeps only USD. If the difference is empty, no accrual matches.
        if (request.IncludeCurrencies.NotEmpty() && request.ExcludeCurrencies.NotEmpty())
        {
            var includeCurrencies = request.IncludeCurrencies.Except(request.ExcludeCurrencies).ToArray();
            accrualsForRead = accrualsForRead.Where(o => includeCurrencies.Contains(o.Currency));
        }
        else if (request.IncludeCurrencies.NotEmpty())
        {
            accrualsForRead = accrualsForRead.Where(o => request.IncludeCurrencies.Contains(o.Currency));
        }
        else if (request.ExcludeCurrencies.NotEmpty())
        {
            accrualsForRead = accrualsForRead.Where(o => !request.ExcludeCurrencies.Contains(o.Currency));
        }

        // Paging uses the request directly, so accruals follow whatever page settings that request
        // carries.
        var accruals = await accrualsForRead.ToPageableReadOnlyCollectionAsync(request);

        // Payroll scoping to this customer and publisher comes from GetCustomerPayrolls; newest
        // first mirrors the accrual ordering.
        IQueryable<DbPayroll> payrollsForRead = _dbContext
            .Payrolls
            .AsNoTracking()
            .GetCustomerPayrolls(customerId, publisherId)
            .OrderByDescending(o => o.CreatedAt);

        // Same zero-amount rule as for accruals.
        if (!request.AllowZeroEntries)
        {
            payrollsForRead = payrollsForRead.Where(o => o.Amount != 0);
        }

        // Same currency rules as for accruals, so both sources are filtered alike.
        if (request.IncludeCurrencies.NotEmpty() && request.ExcludeCurrencies.NotEmpty())
        {
            var includeCurrencies = request.IncludeCurrencies.Except(request.ExcludeCurrencies).ToArray();
            payrollsForRead = payrollsForRead.Where(o => includeCurrencies.Contains(o.Currency));
        }
        else if (request.IncludeCurrencies.NotEmpty())
        {
            payrollsForRead = payrollsForRead.Where(o => request.IncludeCurrencies.Contains(o.Currency));
        }
        else if (request.ExcludeCurrencies.NotEmpty())
        {
            payrollsForRead = payrollsForRead.Where(o => !request.ExcludeCurrencies.Contains(o.Currency));
        }

        // Payrolls form their own page, counted separately in the combined total.
        var payrolls = await payrollsForRead.ToPageableReadOnlyCollectionAsync(request);

        // Insertion order does not matter because the result is re-sorted by CreatedAt on return.
        var items = new List<BalanceOperation>();
        foreach (var e in receiptTrackBalanceOperationsForRead)
        {
            items.Add(e);
        }

        foreach (var e in saleTrackBalanceOperationsForRead)
        {
            items.Add(e);
        }
        
        // Accruals carry expiration data that track and payroll rows never set.
        foreach (var e in accruals.Items)
        {
            items.Add(new BalanceOperation
            {
                Type = BalanceOperationType.Accrual,
                Id = e.Id,
                PublisherId = e.PublisherId,
                CreatedAt = e.CreatedAt,
                ExpiredAt = e.ExpiredAt,
                ExpirationTrigger = e.ExpirationTrigger,
                Currency = e.Currency,
                Comment = e.Comment,
                Amount = e.Amount
            });
        }

        // CalculatePayrollStatus throws for unrecognized payroll states, which aborts the whole
        // call.
        foreach (var e in payrolls.Items)
        {
            items.Add(new BalanceOperation
            {
                Type = BalanceOperationType.Payroll,
                Id = e.Id,
                PublisherId = e.PublisherId,
                CreatedAt = e.CreatedAt,
                Currency = e.Currency,
                PayrollDestination = e.Destination,
                Amount = e.Amount,
                Commission = e.Commission,
                PayrollStatus = CalculatePayrollStatus(e),
                PayrollGateway = e.Gateway
            });
        }

        // The total adds all four source totals while the items come from just the current page of
        // each, newest first.
        return new PageableReadOnlyCollection<BalanceOperation>(
            trackReceiptsPage.TotalCount + trackReceiptItemsPage.TotalCount + accruals.TotalCount + payrolls.TotalCount,
            items.OrderByDescending(o => o.CreatedAt));
    }

    /// <summary>
    /// Maps the payroll lifecycle of check, execution and commitment onto a status, matching the
    /// patterns in order and throwing when none fits.
    /// </summary>
    private static BalanceOperationStatus? CalculatePayrollStatus(DbPayroll dbPayroll)
    {
        // InProgress covers three cases: nothing has happened yet; the check approved it but
        // execution has not started; or it was executed but not yet committed.
        if (dbPayroll is {
                CheckedAt: null,
                CheckStatus: null,
                ExecutedAt: null,
                CommittedAt: null }
            || dbPayroll is {
                CheckedAt: not null,
                CheckStatus: PayrollCheckStatus.Approved,
                ExecutedAt: null,
                CommittedAt: null }
            || dbPayroll is {
                ExecutedAt: not null,
                CommittedAt: null })
        {
            return BalanceOperationStatus.InProgress;
        }

        // A disapproved check ends the payroll before execution or commitment.
        if (dbPayroll is {
                CheckedAt: not null,
                CheckStatus: PayrollCheckStatus.Disapproved,
                ExecutedAt: null,
                CommittedAt: null })
        {
            return BalanceOperationStatus.Disapproved;
        }

        // Once committed, only CommitmentStatus decides the result, whatever the check and
        // execution fields hold.
        if (dbPayroll is {
                CommittedAt: not null,
                CommitmentStatus: PayrollCommitmentStatus.Rejected
            })
        {
            return BalanceOperationStatus.Rejected;
        }

        if (dbPayroll is {
                CommittedAt: not null,
                CommitmentStatus: PayrollCommitmentStatus.Committed
            })
        {
            return BalanceOperationStatus.Paid;
        }

        // Combinations outside the patterns above end here, for example CheckedAt set with a null
        // CheckStatus, or a committed payroll whose CommitmentStatus is neither Rejected nor
        // Committed.
        throw new ArgumentException("Invalid payroll state: " + dbPayroll.Id);
    }
}

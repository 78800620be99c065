/*
 * Computes a customer's per-currency balance with one publisher: cashback fetched through the
 * mediator plus accrual amounts, minus non-rejected payrolls and uncancelled shop orders, plus the
 * Storno of any stored balance row. Currencies known only from stored balances are included too.
 * Unless pennies are requested, each result is floored to a multiple of 100.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.CustomerManagement.Contracts.Balance.GetReal;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Extensions;
using Core.Storage.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.Storage.Models.Shop;
using PublisherBackend.Storage.Queries;

namespace PublisherBackend.CustomerManagement.Balance.GetReal;

public sealed class QueryHandler :
    IRequestHandler<Query, Dictionary<string, long>>
{
	private IMediator mediator;
	private PublisherBackendDbContext dbContext;

	public QueryHandler(IMediator mediator, PublisherBackendDbContext dbContext)
	{
		this.mediator = mediator;
		this.dbContext = dbContext;
	}

	public async Task<Dictionary<string, long>> Handle(Query request, CancellationToken ct)
	{
		// Cashback is keyed by currency, and ToDictionary throws if the result lists a currency
		// twice.
		var trackBalance = (await mediator.Send(
				new Platform.Campaign.Management.Contracts.TracksForPublisher.GetCashback.Query(
					request.PublisherId,
					request.CustomerId,
					null,
					null,
					null,
					null),
				CancellationToken.None)).ToDictionary(x => x.Currency, x => x.Cashback);

		// Rows are loaded first and then grouped in memory, so each currency maps to the sum of
		// its accrual amounts.
		var accrualBalance = (await dbContext.Accruals.AsNoTracking().NotDeleted()
				.Where(o => o.CustomerId == request.CustomerId && o.PublisherId == request.PublisherId)
				.ToArrayAsync(ct))
			.GroupBy(o => o.Currency)
			.ToDictionary(o => o.Key,
				o => o.Sum(t => t.Amount));

		// Keeps currencies from either side, and the default pairs supplied for a missing side
		// carry 0. For example, 500 USD of cashback with no USD accruals gives 500.
		var trackAndAccrualBalance = trackBalance
			.FullOuterJoin(accrualBalance,
				a => a.Key,
				b => b.Key,
				(a, b, key) => new KeyValuePair<string, long>(key, a.Value + b.Value),
				default(KeyValuePair<string, long>),
				default(KeyValuePair<string, long>),
				null)
			.ToList();

		// Each payroll lowers the balance by its amount plus its commission.
		var payrollBalance = (await dbContext.Payrolls.AsNoTracking()
				.GetNonRejectedCustomerPayrolls(
					request.CustomerId,
					request.PublisherId)
				.ToArrayAsync(ct))
			.GroupBy(o => o.Currency)
			.ToDictionary(o => o.Key,
				o => o.Sum(p => p.Amount + p.Commission));

		var shopOrderBalance = (await dbContext.ShopOrders.AsNoTracking().NotDeleted()
				.Where(x => x.CustomerId == request.CustomerId &&
				            x.PublisherId == request.PublisherId &&
				            x.CommitmentStatus != ShopOrderCommitmentStatus.Canceled &&
								x.CheckStatus != ShopOrderCheckStatus.Canceled)
				.ToArrayAsync(ct))
			.GroupBy(x => x.Currency)
			.ToDictionary(x => x.Key,
				x => x.Sum(y => y.Price));

		// Both joins are keyed on the cashback-and-accrual currencies, so a currency that appears
		// only in payrolls or shop orders gets no entry of its own.
		var balance = trackAndAccrualBalance
			.LeftOuterJoin(payrollBalance,
				outer => outer.Key,
				inner => inner.Key,
				(balance, payroll) => new KeyValuePair<string, long>(balance.Key, balance.Value - payroll.Value))
			.LeftOuterJoin(shopOrderBalance,
				outer => outer.Key,
				inner => inner.Key,
				(balance, shopOrder) => new KeyValuePair<string, long>(balance.Key, balance.Value - shopOrder.Value));

		var balanceDictionary = balance.ToDictionary(kv => kv.Key, kv => kv.Value);

		var storedBalances = await dbContext.CustomerBalances.AsNoTracking().Where(x =>
			x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId).ToArrayAsync(ct);

		// Adds a zero entry for each currency found only in a stored balance row, so the Storno
		// step below still reaches it.
		foreach (var storedBalance in storedBalances)
		{
			if (!balanceDictionary.ContainsKey(storedBalance.Currency))
			{
				balanceDictionary.Add(storedBalance.Currency, 0);
			}
		}

		// Adds the Storno of the first stored row with the same currency, or 0 when there is no
		// such row.
		var fullBalance = balanceDictionary.ToDictionary(b => b.Key, b => b.Value +
		                                                                 (storedBalances.FirstOrDefault(sb => sb.Currency == b.Key) != null
			                                                                 ? storedBalances.FirstOrDefault(sb => sb.Currency == b.Key)
				                                                                 .Storno
			                                                                 : 0));

		if (request.ShouldIncludePenny)
		{
			return fullBalance;
		}

		// Dividing by 100m is decimal division, and Math.Floor rounds toward negative infinity, so
		// 1234 becomes 1200 and -150 becomes -200.
		return fullBalance.ToDictionary(x => x.Key,
			x => (long)(Math.Floor(x.Value / 100m) * 100m));
	}
}

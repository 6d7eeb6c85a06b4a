/*
 * Lists contracts straight from 1C: the handler forwards to IOneCClient.GetContractsAsync with no
 * database access, filtering or permission check.
 */
using BrameLor.Application.Common.Interfaces;
using BrameLor.Application.Finance.Common;
using MediatR;

namespace BrameLor.Application.Finance.Queries.GetOneCContracts;

public sealed class GetOneCContractsQuery : IRequest<IReadOnlyList<OneCContractDto>>;

public sealed class GetOneCContractsQueryHandler(IOneCClient oneCClient)
    : IRequestHandler<GetOneCContractsQuery, IReadOnlyList<OneCContractDto>>
{
    /// <summary>
    /// Returns the client's task directly instead of awaiting it.
    /// </summary>
    public Task<IReadOnlyList<OneCContractDto>> Handle(
        GetOneCContractsQuery request,
        CancellationToken cancellationToken) =>
        oneCClient.GetContractsAsync(cancellationToken);
}

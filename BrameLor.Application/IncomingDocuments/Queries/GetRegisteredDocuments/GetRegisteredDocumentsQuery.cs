namespace BrameLor.Application.IncomingDocuments.Queries.GetRegisteredDocuments;

using MediatR;

/// <summary>
/// Зарегистрированные документы для списка менеджера: входящие <c>ModuleIncomingControl</c>
/// и исходящие из регламентов следующих модулей: <c>ModuleKd2</c>, <c>ModuleKd2k</c>,
/// <c>ModuleVl</c>, <c>ModuleMtr</c>, <c>ModuleSl</c>.
/// </summary>
public record GetRegisteredDocumentsQuery : IRequest<GetRegisteredDocumentsResult>
{
    /// <summary>
    /// Defaults give the first 100 documents; no bounds are enforced here.
    /// </summary>
    public int Limit { get; init; } = 100;
    public int Offset { get; init; } = 0;
}

using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Core.Contracts;

public interface IPosRepository
{
    PosState Load();

    void Save(PosState state);
}

/// <summary>Repositório que lê, altera e grava o estado numa única operação exclusiva entre postos.</summary>
public interface IAtomicPosRepository
{
    PosState UpdateAtomically(Func<PosState, bool> mutation);
}

public interface ILineDisplay
{
    bool IsOpen { get; }

    Task OpenAsync(CancellationToken cancellationToken = default);

    Task ClearAsync(CancellationToken cancellationToken = default);

    Task ShowAsync(IReadOnlyList<LineDisplayRow> rows, CancellationToken cancellationToken = default);
}

/*
 * Wraps a local repository so every state it returns carries the ERP catalog. The rooms, tables,
 * products, payment methods and sales document types of the local state are replaced by the
 * catalog's lists, and the extra rooms and tables are appended. Saves pass straight to the local
 * repository. Updates read the catalog once, then merge and mutate inside the local repository's
 * atomic update, or under a lock when it has none.
 */
using Zenvitor.PosGourmet.Core.Contracts;
using Zenvitor.PosGourmet.Core.Domain;

namespace Zenvitor.PosGourmet.Infrastructure;

public sealed class ErpCatalogOverlayRepository : IPosRepository, IAtomicPosRepository
{
    private readonly IPosRepository _localRepository;
    /// <summary>
    /// Called on every Load and UpdateAtomically, so each of them reads a fresh catalog.
    /// </summary>
    private readonly Func<ErpCatalog> _readCatalog;
    private readonly IReadOnlyList<Room> _additionalRooms;
    private readonly IReadOnlyList<DiningTable> _additionalTables;

    public ErpCatalogOverlayRepository(
        IPosRepository localRepository,
        AccessErpCatalogReader catalogReader,
        IReadOnlyList<Room>? additionalRooms = null,
        IReadOnlyList<DiningTable>? additionalTables = null)
        : this(localRepository, catalogReader.Read, additionalRooms, additionalTables)
    {
    }

    public ErpCatalogOverlayRepository(
        IPosRepository localRepository,
        Func<ErpCatalog> readCatalog,
        IReadOnlyList<Room>? additionalRooms = null,
        IReadOnlyList<DiningTable>? additionalTables = null)
    {
        _localRepository = localRepository;
        _readCatalog = readCatalog;
        _additionalRooms = additionalRooms ?? Array.Empty<Room>();
        _additionalTables = additionalTables ?? Array.Empty<DiningTable>();
    }

    public PosState Load()
    {
        var catalog = _readCatalog();
        return ApplyCatalog(_localRepository.Load(), catalog);
    }

    /// <summary>
    /// Mutates and returns the same state instance. An extra room or table is added only when no
    /// ERP entry has the same Id, so ERP entries win on Id clashes.
    /// </summary>
    private PosState ApplyCatalog(PosState local, ErpCatalog catalog)
    {
        local.Rooms = catalog.Rooms.ToList();
        local.Tables = catalog.Tables.ToList();
        local.Rooms.AddRange(_additionalRooms.Where(room => local.Rooms.All(existing => existing.Id != room.Id)));
        local.Tables.AddRange(_additionalTables.Where(table => local.Tables.All(existing => existing.Id != table.Id)));
        local.Products = catalog.Products.ToList();
        local.PaymentMethods = catalog.PaymentMethods.ToList();
        local.SalesDocumentTypes = catalog.SalesDocumentTypes.ToList();
        return local;
    }

    public void Save(PosState state) => _localRepository.Save(state);

    public PosState UpdateAtomically(Func<PosState, bool> mutation)
    {
        // Read before entering the atomic section, so the catalog is not read while the local
        // update is in progress.
        var catalog = _readCatalog();
        if (_localRepository is IAtomicPosRepository atomic)
        {
            return atomic.UpdateAtomically(state =>
            {
                var merged = ApplyCatalog(state, catalog);
                return mutation(merged);
            });
        }

        // The fallback locks on the local repository object itself. The state is saved only when
        // the mutation returns true, but the merged state is returned either way.
        lock (_localRepository)
        {
            var state = ApplyCatalog(_localRepository.Load(), catalog);
            if (mutation(state)) _localRepository.Save(state);
            return state;
        }
    }
}

/*
 * Keeps each company's product menu catalogue as a JSON file, plus the menu chosen for each
 * workstation. PosWorkstationIdentity builds the HOST\USER keys that name the per-workstation
 * file. Read validates the shared catalogue; edits go through Update, which holds an exclusive
 * lock file, checks the caller's expected Revision, applies the change, appends an audit entry and
 * writes the file atomically. Publishing the online menu is serialised by a second lock file and
 * recorded by MarkPublished. The workstation choice lives in a separate settings file, written
 * without the catalogue lock.
 */
using Zenvitor.PosGourmet.Core.Domain;
using System.Security.Cryptography;
using System.Text.Json;

namespace Zenvitor.PosGourmet.Infrastructure;

public static class PosWorkstationIdentity
{
       /// <summary>
       /// Cap for each normalized part and for the whole composed HOST\USER value.
       /// </summary>
       public const int MaximumLength = 100;
       public static string LegacyWorkstation => NormalizePart(Environment.MachineName, "POSTO");
       public static string CurrentServer => NormalizePart(Environment.MachineName, "SERVIDOR");
       public static string CurrentRoomVisibilityWorkstation => Compose(Environment.MachineName, Environment.UserName);
       public static string CurrentOperationalWorkstation => Compose(Environment.MachineName, Environment.UserName);

       /// <summary>
       /// True when SESSIONNAME starts with RDP or ICA, or when CLIENTNAME is set and differs from
       /// this machine's name; with neither variable set the result is false.
       /// </summary>
       public static bool IsRemoteSession
       {
              get
              {
                     var session = Environment.GetEnvironmentVariable("SESSIONNAME")?.Trim() ?? string.Empty;
                     if (session.StartsWith("RDP", StringComparison.OrdinalIgnoreCase) || session.StartsWith("ICA", StringComparison.OrdinalIgnoreCase)) return true;
                     var clientName = Environment.GetEnvironmentVariable("CLIENTNAME")?.Trim() ?? string.Empty;
                     return clientName.Length > 0 && !clientName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase);
              }
       }

       public static string ComposeOperational(string workstation, string windowsUser, bool remoteSession) => Compose(workstation, windowsUser);
       public static string ComposeOperational(string workstation, string windowsUser) => Compose(workstation, windowsUser);
       /// <summary>
       /// Always a one-element list holding the current HOST\USER value.
       /// </summary>
       public static IReadOnlyList<string> CurrentRoomVisibilityCandidates =>
              new[] { CurrentRoomVisibilityWorkstation }.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
       /// <summary>
       /// True only when the text before the first backslash is non-empty and, once normalized,
       /// equals the normalized server name: "till1\ana" against "TILL1" gives true, while "\ana"
       /// or text with no backslash gives false.
       /// </summary>
       public static bool BelongsToServer(string? workstation, string? server)
       {
              var location = (workstation ?? string.Empty).Trim();
              var separator = location.IndexOf('\\');
              if (separator <= 0) return false;
              var prefix = NormalizePart(location[..separator], string.Empty);
              var expected = NormalizePart(server, string.Empty);
              return prefix.Length > 0 && expected.Length > 0 && prefix.Equals(expected, StringComparison.OrdinalIgnoreCase);
       }

       /// <summary>
       /// NormalizePart strips backslashes from both parts, so the result holds exactly one. Host
       /// is cut to 98 characters and the user to what remains: a 98-character host leaves 100 - 98
       /// - 1 = 1 user character, for a total of 100.
       /// </summary>
       public static string Compose(string? workstation, string? windowsUser)
       {
              var host = NormalizePart(workstation, "POSTO");
              var user = NormalizePart(windowsUser, "UTILIZADOR");
              if (host.Length > MaximumLength - 2) host = host[..(MaximumLength - 2)];
              var userLimit = Math.Max(1, MaximumLength - host.Length - 1);
              if (user.Length > userLimit) user = user[..userLimit];
              return host + @"\" + user;
       }

       private static string NormalizePart(string? value, string fallback)
       {
              // Drops control characters and both slashes, trims and upper-cases, so "  till/1 "
              // becomes "TILL1"; an empty result takes the fallback, and anything longer than 100
              // characters is cut.
              var normalized = new string((value ?? string.Empty).Where(character => !char.IsControl(character) && character != '\\' && character != '/').ToArray()).Trim().ToUpperInvariant();
              if (string.IsNullOrWhiteSpace(normalized)) normalized = fallback;
              return normalized.Length <= MaximumLength ? normalized : normalized[..MaximumLength];
       }
}

public sealed class ProductMenuStore
{
       /// <summary>
       /// Indented output, used for both reading and writing the menu files.
       /// </summary>
       private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
       /// <summary>
       /// Per-workstation choice; the company and post are stored so ReadPostMenuId can reject a
       /// file that belongs elsewhere.
       /// </summary>
       private sealed record PostMenuSelection(string CompanyId, string Post, Guid? MenuId, string Operator, DateTime UpdatedAtUtc);
       private readonly string _post;
       /// <summary>
       /// Set after a valid read or a write by this instance; from then on a missing catalogue file
       /// is an error rather than an empty catalogue.
       /// </summary>
       private bool _seenCatalog;
       public string CompanyId { get; }
       public string FilePath { get; }
       public string PostFilePath { get; }

       public ProductMenuStore(string root, string companyId, string? post = null, string? settingsRoot = null)
       {
              if (string.IsNullOrWhiteSpace(companyId)) throw new ArgumentException("Identifique a empresa fiscal.");
              CompanyId = companyId.Trim();
              // Defaults to the current HOST\USER value, so each Windows user on a machine keeps a
              // separate choice.
              _post = post ?? PosWorkstationIdentity.CurrentOperationalWorkstation;
              FilePath = Path.Combine(Path.GetFullPath(root), "menus-" + Key(CompanyId) + ".json");
              // The settings folder comes from the argument, then the environment variable, then a
              // folder under local application data.
              var settings = settingsRoot ?? Environment.GetEnvironmentVariable("ZENVITOR_POS_SETTINGS_ROOT")
                     ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenvitor", "POS Gourmet CSharp", "config");
              PostFilePath = Path.Combine(settings, "menus", "post-" + Key(CompanyId + "|" + _post) + ".json");
       }

       /// <summary>
       /// First 24 hex characters of the SHA-256 of the upper-cased text, so names that differ only
       /// in case share one file.
       /// </summary>
       private static string Key(string value) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value.ToUpperInvariant()))).Substring(0, 24);

       public ProductMenuCatalog Read()
       {
              ProductMenuCatalog? catalog;
              try { catalog = ReadJson<ProductMenuCatalog>(FilePath); }
              catch (FileNotFoundException)
              {
                     // The Menu geral file is intentionally optional, but only before this workstation
                     // has ever seen a configured catalog. A loss or change of path after a successful
                     // read must never be normalised as a legitimate Menu geral.
                     if (_seenCatalog || File.Exists(FilePath + ".configured"))
                            throw new InvalidDataException("O catálogo de menus configurado está em falta. Não foi activado o Menu geral.");
                     return new ProductMenuCatalog { CompanyId = CompanyId };
              }
              catch (DirectoryNotFoundException)
              {
                     // Resolve the network root even when the menus subdirectory is still absent:
                     // return the normal layout only for an online root, but surface a stale/offline
                     // root so the POS does not behave as if no menu catalogue had ever existed.
                     var root = Path.GetDirectoryName(Path.GetDirectoryName(FilePath))!;
                     // Throws if the directory two levels above the catalogue file can't be
                     // reached, so an unreachable root surfaces as an error instead of an empty
                     // catalogue.
                     File.GetAttributes(root);
                     if (_seenCatalog) throw;
                     return new ProductMenuCatalog { CompanyId = CompanyId };
              }
              // Rejects a wrong schema or company, missing lists, negative revisions, a published
              // revision ahead of the online one, incomplete menus, unknown kinds and duplicate
              // menu Ids.
              if (
                     catalog.SchemaVersion != 1 ||
                     !string.Equals(catalog.CompanyId, CompanyId, StringComparison.OrdinalIgnoreCase) ||
                     catalog.Menus is null || catalog.Audit is null || catalog.Revision < 0 ||
                     catalog.OnlineRevision < 0 || catalog.PublishedOnlineRevision < 0 ||
                     catalog.PublishedOnlineRevision > catalog.OnlineRevision ||
                     catalog.Menus.Any(x => x is null || x.Id == Guid.Empty || string.IsNullOrWhiteSpace(x.Name) || x.ProductIds is null || !Enum.IsDefined(typeof(ProductMenuKind), x.Kind)) ||
                     catalog.Menus.Select(x => x.Id).Distinct().Count() != catalog.Menus.Count)
              {
                     throw new InvalidDataException("O ficheiro de menus não é válido para esta empresa. O menu geral não foi activado automaticamente.");
              }
              _seenCatalog = true;
              return catalog;
       }

       public Guid? ReadPostMenuId()
       {
              PostMenuSelection? selection;
              try { selection = ReadJson<PostMenuSelection>(PostFilePath); }
              catch (FileNotFoundException) { return null; }
              catch (DirectoryNotFoundException) { return null; }
              // A selection file stored for another company or post is an error rather than being
              // ignored.
              if (!string.Equals(selection.CompanyId, CompanyId, StringComparison.OrdinalIgnoreCase) ||
                  !string.Equals(selection.Post, _post, StringComparison.OrdinalIgnoreCase))
                     throw new InvalidDataException("A escolha do menu pertence a outra empresa/posto.");
              return selection.MenuId;
       }

       public ProductMenuCatalog SaveMenu(long expectedRevision, ProductMenu menu, ErpUserSession user)
       {
              RequireManager(user);
              // Name is checked after trimming, so at most 80 characters are stored.
              if (menu.Id == Guid.Empty || string.IsNullOrWhiteSpace(menu.Name) || menu.Name.Trim().Length > 80 || menu.ProductIds is null || !Enum.IsDefined(typeof(ProductMenuKind), menu.Kind))
                     throw new InvalidOperationException("Indique um nome de menu com até 80 caracteres.");
              return Update(expectedRevision, state =>
              {
                     // The duplicate check ignores case and skips the menu being saved, so
                     // renaming a menu to its own name in another case is allowed.
                     if (state.Menus.Any(x => x.Id != menu.Id && x.Name.Equals(menu.Name.Trim(), StringComparison.OrdinalIgnoreCase)))
                            throw new InvalidOperationException("Já existe um menu com esse nome.");
                     // The menu currently online can't be switched off or left with no products.
                     if (state.OnlineMenuId == menu.Id && (!menu.Enabled || menu.ProductIds.Count == 0))
                            throw new InvalidOperationException("Escolha outro menu online antes de desactivar ou esvaziar este menu.");
                     var copy = new ProductMenu { Id = menu.Id, Name = menu.Name.Trim(), Kind = menu.Kind, Enabled = menu.Enabled, ProductIds = new(menu.ProductIds) };
                     // Saving removes any menu with the same Id and appends the new copy, so an
                     // edited menu moves to the end of the list.
                     state.Menus.RemoveAll(x => x.Id == copy.Id);
                     state.Menus.Add(copy);
                     // Changing the online menu raises OnlineRevision above
                     // PublishedOnlineRevision, showing it has changed since the last publish.
                     if (state.OnlineMenuId == copy.Id) state.OnlineRevision++;
                     Audit(state, user, "Guardar menu", copy.Id);
              });
       }

       public void SelectPost(Guid? id, ErpUserSession user)
       {
              RequireManager(user);
              // Validated against a fresh read of the catalogue, but written without the lock or
              // any revision check.
              ValidateSelection(Read(), id);
              WriteAtomic(PostFilePath, new PostMenuSelection(CompanyId, _post, id, user.DisplayName, DateTime.UtcNow));
       }

       public ProductMenuCatalog SelectOnline(long expectedRevision, Guid? id, ErpUserSession user)
       {
              RequireManager(user);
              // Sets the catalogue-wide online menu and bumps OnlineRevision, so a later publish
              // sees a new revision.
              return Update(expectedRevision, state => { ValidateSelection(state, id); state.OnlineMenuId = id; state.OnlineRevision++; Audit(state, user, "Escolher menu online", id); });
       }

       public void MarkPublished(long onlineRevision) => WithLock(() =>
       {
              var state = Read();
              // If the online menu changed while publishing ran, nothing is recorded and the newer
              // revision stays unpublished. The 0 only satisfies WithLock's return type.
              if (state.OnlineRevision != onlineRevision) return 0;
              state.PublishedOnlineRevision = onlineRevision;
              state.PublishedAtUtc = DateTime.UtcNow;
              WriteCatalog(state);
              return 0;
       });

       /// <summary>
       /// Optimistic check: a caller that read Revision 4 saves as 5, and another post still
       /// holding 4 is refused until it reloads.
       /// </summary>
       private ProductMenuCatalog Update(long expectedRevision, Action<ProductMenuCatalog> action) => WithLock(() =>
       {
              var state = Read();
              if (state.Revision != expectedRevision) throw new InvalidOperationException("Os menus foram alterados noutro posto. Actualize a lista antes de guardar.");
              action(state);
              state.Revision++;
              // Keeps only the newest 1000 audit entries.
              state.Audit = state.Audit.TakeLast(1000).ToList();
              WriteCatalog(state);
              return state;
       });

       public async Task PublishOnlineAsync(Func<ProductMenuCatalog, Task> publish, CancellationToken cancellationToken = default)
       {
              Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
              // A separate lock lets only one publisher run at a time while edits can go on;
              // Acquire waits in a pool thread since it blocks with Thread.Sleep.
              using var lease = await Task.Run(() => Acquire(FilePath + ".publish.lock", cancellationToken), cancellationToken).ConfigureAwait(false);
              var state = Read();
              await publish(state).ConfigureAwait(false);
              // Records the revision read before publishing, so MarkPublished can skip it if an
              // edit arrived meanwhile.
              MarkPublished(state.OnlineRevision);
       }

       private T WithLock<T>(Func<T> action)
       {
              Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
              // The lock file is held open exclusively for the whole read-modify-write and
              // released when the stream is disposed.
              using var lease = Acquire(FilePath + ".lock", CancellationToken.None);
              return action();
       }

       private static FileStream Acquire(string path, CancellationToken cancellationToken)
       {
              // Retries every 50 ms for up to 5 seconds; after that the IOException from a held
              // lock is thrown to the caller. Cancellation is checked before each try.
              var deadline = DateTime.UtcNow.AddSeconds(5);
              while (true)
              {
                     cancellationToken.ThrowIfCancellationRequested();
                     try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
                     catch (IOException) when (DateTime.UtcNow < deadline) { Thread.Sleep(50); }
              }
       }

       private static void RequireManager(ErpUserSession user) { if (!user.CanManageCatalog) throw new InvalidOperationException("A gestão e escolha de menus requer um administrador autorizado."); }
       /// <summary>
       /// A null result from Resolve passes; only a resolved menu with no products is refused.
       /// </summary>
       private static void ValidateSelection(ProductMenuCatalog state, Guid? id) { var menu = state.Resolve(id); if (menu is not null && menu.ProductIds?.Count == 0) throw new InvalidOperationException("Seleccione pelo menos um artigo antes de activar o menu."); }
       private static void Audit(ProductMenuCatalog state, ErpUserSession user, string action, Guid? id) => state.Audit.Add(new(DateTime.UtcNow, user.DisplayName, action, id));
       /// <summary>
       /// The .configured marker outlives this instance, so after a first write Read treats a
       /// missing catalogue as an error in any process.
       /// </summary>
       private void WriteCatalog(ProductMenuCatalog state) { if (!File.Exists(FilePath + ".configured")) File.WriteAllText(FilePath + ".configured", "1"); WriteAtomic(FilePath, state); _seenCatalog = true; }
       /// <summary>
       /// Opens with read, write and delete sharing; an empty JSON document or bad JSON becomes
       /// InvalidDataException.
       /// </summary>
       private static T ReadJson<T>(string path) { try { using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete); return JsonSerializer.Deserialize<T>(stream, Json) ?? throw new InvalidDataException("Ficheiro de menus vazio."); } catch (JsonException exception) { throw new InvalidDataException("Não foi possível ler os menus. A escolha anterior não foi substituída pelo Menu geral.", exception); } }
       private static void WriteAtomic<T>(string path, T value)
       {
              Directory.CreateDirectory(Path.GetDirectoryName(path)!);
              // A unique temporary name in the same folder lets concurrent writers avoid each
              // other.
              var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
              // The temporary file is flushed to disk and then moved over the target, so readers
              // see a whole old or new file; if anything fails, the finally block deletes the
              // leftover temporary file.
              try { using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { JsonSerializer.Serialize(stream, value, Json); stream.Flush(true); } File.Move(temp, path, true); }
              finally { if (File.Exists(temp)) File.Delete(temp); }
       }
}

/*
 * Builds a new year's workspace by copying chosen content from a source WorkspaceStore into a
 * target context and media folder. Fingerprint hashes the setup together with the copy choices, so
 * the same request always gives the same value. Populate reads master data, children, portraits
 * and portfolios from the source, blocking on each async call. It stages rows on the context and
 * imports media files into the target folder, but never saves. An unavailable child throws before
 * any target field or row is changed.
 */
using System.Linq;
using RazvojnaMapa.Application.Portfolios;
using System.Security.Cryptography;
using System.Text.Json;

namespace RazvojnaMapa.Infrastructure.Workspaces;

/// <summary>
/// Copies existing IDs and content after validation so staged year creation fails wholly.
/// </summary>
public sealed record WorkspaceYearTransfer(WorkspaceStore Source, System.Collections.Generic.IReadOnlyList<System.Guid> Children, bool CopyKindergarten, bool CopyEducators, bool CopyGuardians, bool CopyPortraits)
{
    /// <summary>
    /// Distinct and Order make the fingerprint ignore duplicates and ordering, so the child ids [b,
    /// a, a] and [a, b] produce the same hex SHA-256 of the serialized JSON.
    /// </summary>
    internal string Fingerprint(RazvojnaMapa.Application.Workspaces.WorkspaceSetup setup)
        => System.Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            setup,
            source = Source.Folder,
            children = Children.Distinct().Order(),
            CopyKindergarten,
            CopyEducators,
            CopyGuardians,
            CopyPortraits
        })));
    internal void Populate(WorkspaceDbContext context, WorkspaceRow target, string folder, System.DateTimeOffset now)
    {
        var master = Source.GetMasterDataAsync().GetAwaiter().GetResult();
        var selected = Source.GetChildrenAsync().GetAwaiter().GetResult().Where(child => Children.Distinct().Contains(child.Id)).ToArray();
        // Counts are compared after removing duplicates: if ids a and b are requested but the
        // source holds only a, 1 != 2 and population stops here.
        if (selected.Length != Children.Distinct().Count())
            throw new System.IO.IOException("Selected source child is unavailable.");
        if (CopyKindergarten)
        {
            var kindergarten = master.Kindergarten;
            target.KindergartenShortName = kindergarten.ShortName;
            target.Street = kindergarten.Street;
            target.PostalCode = kindergarten.PostalCode;
            target.City = kindergarten.City;
            target.Country = kindergarten.Country;
            target.Phone = kindergarten.Phone;
            target.Email = kindergarten.Email;
            target.Website = kindergarten.Website;
        }
        if (CopyEducators)
            context.Educators.AddRange(master.Educators.Select(row => new EducatorRow { Id = row.Id, FirstName = row.FirstName, LastName = row.LastName, Title = row.Title, DisplayOrder = row.Order, CreatedUtc = now, UpdatedUtc = now }));
        var media = new ManagedMedia(folder);
        foreach (var child in selected)
        {
            var row = new ChildRow { Id = child.Id, FirstName = child.FirstName, LastName = child.LastName, BirthDate = child.BirthDate, CreatedUtc = now, UpdatedUtc = now };
            context.Children.Add(row);
            // Ordinals are assigned from 1 in source order before empty contacts are filtered, so
            // dropping an empty first contact leaves the others numbered 2, 3 and so on.
            if (CopyGuardians)
                row.Guardians.AddRange(child.Guardians.Select((contact, index) => new GuardianContactRow { Id = System.Guid.NewGuid(), ChildId = child.Id, Ordinal = index + 1, DisplayName = contact.DisplayName, Email = contact.Email, NotificationsEnabled = contact.NotificationsEnabled, CreatedUtc = now, UpdatedUtc = now }).Where(contact => contact.DisplayName is not null || contact.Email is not null));
            if (CopyPortraits)
            {
                var bytes = Source.GetPortraitAsync(child.Id).GetAwaiter().GetResult();
                if (bytes is not null)
                {
                    // The portrait is imported into the target folder under an 8 MiB limit, and
                    // only the returned hash is kept on the portrait row.
                    var hash = media.Import(new("portrait", Kind: RazvojnaMapa.Application.Documentation.MaterialKind.Photo,
                        OpenRead: () => new System.IO.MemoryStream(bytes, writable: false)), 8L * 1024 * 1024, System.Threading.CancellationToken.None).Hash;
                    context.Portraits.Add(new PortraitRow { ChildId = child.Id, Hash = hash });
                }
            }
        }
        // Only portfolios that are not demonstrations and belong to one of the requested children
        // are copied; portfolios with no child id are skipped.
        foreach (var summary in Source.GetPortfoliosAsync(null).GetAwaiter().GetResult().Where(item => item.ChildId is { } id && Children.Contains(id) && !item.IsDemonstration))
        {
            var document = Source.GetPortfolioAsync(summary.Id).GetAwaiter().GetResult();
            if (document is null) continue;
            foreach (var hash in document.MediaHashes())
            {
                using var stream = Source.OpenMediaAsync(hash, System.Threading.CancellationToken.None).GetAwaiter().GetResult(); if (stream is null) continue;
                // The source stream is buffered once so OpenRead can return a fresh read-only
                // stream on each call. Each portfolio media file gets a 128 MiB limit.
                var buffer = new System.IO.MemoryStream(); stream.CopyTo(buffer);
                media.Import(new("portfolio", Kind: RazvojnaMapa.Application.Documentation.MaterialKind.Photo, OpenRead: () => new System.IO.MemoryStream(buffer.ToArray(), writable: false)), 128L * 1024 * 1024, System.Threading.CancellationToken.None);
            }
            // The row keeps the source document's id, timestamps and serialized content, and lists
            // each media hash as a link row.
            context.Portfolios.Add(new PortfolioRow { Id = document.Id, ChildId = document.Subject?.ChildId, Title = summary.Title, TemplateId = summary.TemplateId, PageCount = document.Pages.Count, Schema = document.Schema, CreatedUtc = document.Created, ModifiedUtc = document.Modified, Content = PortfolioJson.Serialize(document), Media = document.MediaHashes().Select(hash => new PortfolioMediaRow { PortfolioId = document.Id, Hash = hash }).ToList() });
        }
    } 
}

/*
 * Manages categories: listing them with optional active and text filters, fetching one by id,
 * creating, renaming and flipping the active flag. Each method opens its own context from the
 * injected factory and disposes it on return, so calls share no tracked state. Writes trim and
 * validate the name, reject a name held by another category, then derive a slug and make it unique
 * with numeric suffixes before saving. Validation failures come back as CatalogActionResult
 * messages.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Core.Entities;
using PdvHibrido.Infrastructure.Persistence;

namespace PdvHibrido.Infrastructure.Catalog;

public sealed class CategoryService : ICategoryService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory;

    public CategoryService(IDbContextFactory<PdvDbContext> dbFactory) => _dbFactory = dbFactory;

    /// <summary>
    /// A null activeOnly returns categories in both states, true only active ones and false only
    /// inactive ones; a non-blank query is trimmed and matched as a substring of name or slug, and
    /// results are ordered by name.
    /// </summary>
    public async Task<IReadOnlyList<Category>> ListAsync(string? query = null, bool? activeOnly = null, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // No tracking is needed because the context is disposed before the caller sees the
        // entities.
        var q = db.Categories.AsNoTracking().AsQueryable();
        if (activeOnly == true) q = q.Where(x => x.Active);
        else if (activeOnly == false) q = q.Where(x => !x.Active);
        if (!string.IsNullOrWhiteSpace(query))
        {
            var term = query.Trim();
            q = q.Where(x => x.Name.Contains(term) || x.Slug.Contains(term));
        }
        return await q.OrderBy(x => x.Name).ToListAsync(cancellationToken);
    }

    public async Task<Category?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        return await db.Categories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
    }

    public async Task<CatalogActionResult> CreateAsync(CategoryInput input, CancellationToken cancellationToken = default)
    {
        var name = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name)) return CatalogActionResult.Fail("Informe o nome da categoria.");
        // The length is measured after trimming, so surrounding spaces do not count toward the
        // 120.
        if (name.Length > 120) return CatalogActionResult.Fail("Nome deve ter no maximo 120 caracteres.");
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        if (await db.Categories.AnyAsync(x => x.Name == name, cancellationToken))
            return CatalogActionResult.Fail("Ja existe uma categoria com este nome.");
        // A null ignoreId makes every existing slug count as a conflict.
        var slug = await UniqueSlugAsync(db, SlugHelper.FromName(name), ignoreId: null, cancellationToken);
        // The same timestamp is used for both fields, so a new row starts with equal created and
        // updated times.
        var now = DateTimeOffset.Now;
        db.Categories.Add(new Category { Name = name, Slug = slug, Active = input.Active, CreatedAt = now, UpdatedAt = now });
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Categoria criada.");
    }

    public async Task<CatalogActionResult> UpdateAsync(int id, CategoryInput input, CancellationToken cancellationToken = default)
    {
        var name = (input.Name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(name)) return CatalogActionResult.Fail("Informe o nome da categoria.");
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Categories.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Categoria nao encontrada.");
        // Excluding this row's own id lets a category be saved again under its current name.
        if (await db.Categories.AnyAsync(x => x.Name == name && x.Id != id, cancellationToken))
            return CatalogActionResult.Fail("Ja existe uma categoria com este nome.");
        entity.Name = name;
        // The slug is recomputed on every update, but ignoring this row keeps it stable: if
        // another row holds "bebidas" and this one holds "bebidas-2", "bebidas-2" is found free
        // again.
        entity.Slug = await UniqueSlugAsync(db, SlugHelper.FromName(name), ignoreId: id, cancellationToken);
        entity.Active = input.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Categoria atualizada.");
    }

    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Categories.FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (entity is null) return CatalogActionResult.Fail("Categoria nao encontrada.");
        entity.Active = !entity.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        // The message is chosen from the state after the flip.
        return CatalogActionResult.Ok(entity.Active ? "Categoria ativada." : "Categoria inativada.");
    }

    /// <summary>
    /// Tries the base slug, then base-2, base-3 and so on, one query per attempt. For example, with
    /// "bebidas" and "bebidas-2" taken, it returns "bebidas-3".
    /// </summary>
    private static async Task<string> UniqueSlugAsync(PdvDbContext db, string baseSlug, int? ignoreId, CancellationToken cancellationToken)
    {
        var slug = baseSlug;
        var suffix = 2;
        while (await db.Categories.AnyAsync(x => x.Slug == slug && (ignoreId == null || x.Id != ignoreId), cancellationToken))
        {
            slug = $"{baseSlug}-{suffix}";
            suffix++;
        }
        return slug;
    }
}

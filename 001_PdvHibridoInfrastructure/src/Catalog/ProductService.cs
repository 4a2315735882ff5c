/*
 * Reads and writes catalog products through short-lived database contexts, one per call, created
 * from the injected factory so no context is shared between calls. Reads skip rows with a
 * DeletedAt value and run without tracking, while updates load a tracked entity so
 * SaveChangesAsync persists the edits. Create and update run the same pipeline: Validate checks
 * the input without touching the database, then category existence and internal-code uniqueness
 * are checked, then Apply copies normalized values onto the entity. Apply parses units with
 * Enum.Parse, so it must only run on input that already passed Validate.
 */
namespace PdvHibrido.Infrastructure.Catalog;

using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Catalog;
using PdvHibrido.Infrastructure.Persistence;

public sealed class ProductService(IDbContextFactory<PdvDbContext> dbFactory) : IProductService
{
    private readonly IDbContextFactory<PdvDbContext> _dbFactory = dbFactory;

    public async Task<IReadOnlyList<Core.Entities.Product>> ListAsync(
        string? query = null,
        int? categoryId = null,
        bool? activeOnly = null,
        bool? rawMaterialOnly = null,
        bool? finishedOnly = null,
        bool? sellableOnly = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Soft-deleted products are excluded here; each later filter narrows this same query
        // before it is executed.
        var queryable = db.Products.AsNoTracking().Include(x => x.Category).Where(x => x.DeletedAt == null);
        if (categoryId.HasValue)
        {
            // Copied to a plain int so the expression compares against a captured value rather
            // than the nullable.
            var cat = categoryId.Value;
            queryable = queryable.Where(x => x.CategoryId == cat);
        }

        // activeOnly is tri-state: null returns both active and inactive products, true only
        // active, false only inactive. The three flags below only filter when true; false behaves
        // like null.
        if (activeOnly.HasValue && activeOnly.Value)
        {
            queryable = queryable.Where(x => x.Active);
        }
        else if (activeOnly.HasValue && !activeOnly.Value)
        {
            queryable = queryable.Where(x => !x.Active);
        }

        if (rawMaterialOnly.HasValue && rawMaterialOnly.Value)
        {
            queryable = queryable.Where(x => x.IsRawMaterial);
        }

        if (finishedOnly.HasValue && finishedOnly.Value)
        {
            queryable = queryable.Where(x => x.IsFinishedProduct);
        }

        if (sellableOnly.HasValue && sellableOnly.Value)
        {
            queryable = queryable.Where(x => x.IsSellable);
        }

        // Database filters and ordering by description run in SQL; the free-text query is applied
        // afterwards in memory on the loaded list, passing int.MaxValue as the limit.
        var list = await queryable.OrderBy(x => x.Description).ToListAsync(cancellationToken);
        if (!string.IsNullOrWhiteSpace(query))
        {
            return ProductSearch.Filter(list, query, int.MaxValue);
        }

        return list;
    }

    public async Task<Core.Entities.Product?> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Returns null both for an unknown id and for a soft-deleted product.
        return await db.Products.AsNoTracking()
            .Include(x => x.Category)
            .FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
    }

    public async Task<string> SuggestNextInternalCodeAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // IgnoreQueryFilters includes rows that any global query filter would hide, and
        // soft-deleted rows are not excluded here either, so codes held by them are not suggested
        // again.
        var existing = await db.Products.IgnoreQueryFilters()
            .Select(x => x.InternalCode)
            .ToListAsync(cancellationToken);
        var used = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var maxCode = 0;
        // Only codes that parse as integers count toward the maximum; for codes "7", "12" and "A3"
        // the maximum is 12 and the suggestion starts at "13".
        foreach (var code in existing)
        {
            if (int.TryParse(code, out var n) && n > maxCode)
            {
                maxCode = n;
            }
        }

        var next = maxCode + 1;
        var suggested = next.ToString();
        // Increments until the candidate string is not already in the set of existing codes.
        while (used.Contains(suggested))
        {
            next++;
            suggested = next.ToString();
        }

        return suggested;
    }

    public async Task<CatalogActionResult> CreateAsync(ProductInput input, CancellationToken cancellationToken = default)
    {
        // Validation runs before a context is opened, so invalid input costs no database round
        // trip.
        var validation = Validate(input);
        if (validation is not null)
        {
            return validation;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var categoryExists = await db.Categories.AnyAsync(x => x.Id == input.CategoryId, cancellationToken);
        if (!categoryExists)
        {
            return CatalogActionResult.Fail("Categoria invalida.");
        }

        var code = input.InternalCode.Trim();
        // The uniqueness check uses the trimmed code and ignores soft-deleted products, so a
        // deleted product's code can be reused on creation.
        var duplicate = await db.Products.AnyAsync(x => x.InternalCode == code && x.DeletedAt == null, cancellationToken);
        if (duplicate)
        {
            return CatalogActionResult.Fail("Ja existe um produto com este codigo interno.");
        }

        // Both CreatedAt and UpdatedAt get this same local-time stamp through MapNew.
        var now = DateTimeOffset.Now;
        db.Products.Add(MapNew(input, now));
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Produto criado.");
    }

    public async Task<CatalogActionResult> UpdateAsync(int id, ProductInput input, CancellationToken cancellationToken = default)
    {
        var validation = Validate(input);
        if (validation is not null)
        {
            return validation;
        }

        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        // Loaded with tracking, unlike the read methods, so the property changes made by Apply are
        // detected and saved.
        var entity = await db.Products.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
        if (entity is null)
        {
            return CatalogActionResult.Fail("Produto nao encontrado.");
        }

        var categoryExists = await db.Categories.AnyAsync(x => x.Id == input.CategoryId, cancellationToken);
        if (!categoryExists)
        {
            return CatalogActionResult.Fail("Categoria invalida.");
        }

        var code = input.InternalCode.Trim();
        // Excludes the product itself so saving it with its current code does not report that code
        // as a duplicate.
        var duplicate = await db.Products.AnyAsync(
            x => x.InternalCode == code && x.Id != id && x.DeletedAt == null,
            cancellationToken);
        if (duplicate)
        {
            return CatalogActionResult.Fail("Ja existe um produto com este codigo interno.");
        }

        // setStock false leaves StockQuantity unchanged; the input's stock value is only used at
        // creation.
        Apply(entity, input, setStock: false);
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok("Produto atualizado.");
    }

    public async Task<CatalogActionResult> ToggleActiveAsync(int id, CancellationToken cancellationToken = default)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(cancellationToken);
        var entity = await db.Products.FirstOrDefaultAsync(x => x.Id == id && x.DeletedAt == null, cancellationToken);
        if (entity is null)
        {
            return CatalogActionResult.Fail("Produto nao encontrado.");
        }

        // Flips whatever the current state is, so two calls restore the original value; the
        // message reports the state after the flip.
        entity.Active = !entity.Active;
        entity.UpdatedAt = DateTimeOffset.Now;
        await db.SaveChangesAsync(cancellationToken);
        return CatalogActionResult.Ok(entity.Active ? "Produto ativado." : "Produto inativado.");
    }

    /// <summary>
    /// Returns the first failing rule as a failed result, or null when all checks pass; callers
    /// treat null as success.
    /// </summary>
    private static CatalogActionResult? Validate(ProductInput input)
    {
        if (input.CategoryId <= 0)
        {
            return CatalogActionResult.Fail("Selecione a categoria.");
        }

        if (string.IsNullOrWhiteSpace(input.InternalCode))
        {
            return CatalogActionResult.Fail("Informe o codigo interno.");
        }

        if (input.InternalCode.Trim().Length > 40)
        {
            return CatalogActionResult.Fail("Codigo interno deve ter no maximo 40 caracteres.");
        }

        if (string.IsNullOrWhiteSpace(input.Description))
        {
            return CatalogActionResult.Fail("Informe a descricao do produto.");
        }

        if (input.Description.Trim().Length > 255)
        {
            return CatalogActionResult.Fail("Descricao deve ter no maximo 255 caracteres.");
        }

        if (input.SalePrice < 0.01m)
        {
            return CatalogActionResult.Fail("Preco de venda deve ser no minimo 0,01.");
        }

        if (input.CostPrice < 0)
        {
            return CatalogActionResult.Fail("Custo nao pode ser negativo.");
        }

        if (input.MinimumStock < 0)
        {
            return CatalogActionResult.Fail("Estoque minimo nao pode ser negativo.");
        }

        // Parsing ignores case, matching the Enum.Parse calls in Apply that rely on this check
        // having passed.
        if (!Enum.TryParse<Core.Enums.ProductUnitType>(input.UnitType, true, out _))
        {
            return CatalogActionResult.Fail("Unidade invalida.");
        }

        if (!Enum.TryParse<Core.Enums.ProductUnitType>(input.PurchaseUnit, true, out _))
        {
            return CatalogActionResult.Fail("Unidade de compra invalida.");
        }

        if (input.UnitsPerPackage < 1)
        {
            return CatalogActionResult.Fail("Fator de embalagem deve ser no minimo 1.");
        }

        if (input.SaleMultiple < 0)
        {
            return CatalogActionResult.Fail("Multiplo de venda nao pode ser negativo.");
        }

        // Null shelf life is allowed; zero passes here and Apply stores it as null.
        if (input.ShelfLifeDays is not null and < 0)
        {
            return CatalogActionResult.Fail("Validade em dias invalida.");
        }

        // Only digits are counted, so "1234.56.78" passes as eight digits.
        if (!string.IsNullOrWhiteSpace(input.Ncm) && DigitsOnly(input.Ncm).Length != 8)
        {
            return CatalogActionResult.Fail("NCM deve ter 8 digitos.");
        }

        if (!string.IsNullOrWhiteSpace(input.Cest))
        {
            var cestDigits = DigitsOnly(input.Cest).Length;
            // A CEST with no digits at all, such as "--", passes; any digit count other than 7
            // fails.
            if (cestDigits != 0 && cestDigits != 7)
            {
                return CatalogActionResult.Fail("CEST deve ter 7 digitos.");
            }
        }

        // Bounds are inclusive: 0 and 8 are accepted.
        if (input.FiscalOrigin is < 0 or > 8)
        {
            return CatalogActionResult.Fail("Origem fiscal deve ser entre 0 e 8.");
        }

        return null;
    }

    /// <summary>
    /// Keeps only characters that char.IsDigit accepts, dropping punctuation and spaces.
    /// </summary>
    private static string DigitsOnly(string value)
    {
        return new string(value.Where(char.IsDigit).ToArray());
    }

    private static Core.Entities.Product MapNew(ProductInput input, DateTimeOffset now)
    {
        // Timestamps are set here; Apply fills every other mapped field, including stock because
        // setStock is true.
        var entity = new Core.Entities.Product
        {
            CreatedAt = now,
            UpdatedAt = now,
        };
        Apply(entity, input, setStock: true);
        return entity;
    }

    private static void Apply(Core.Entities.Product entity, ProductInput input, bool setStock)
    {
        entity.CategoryId = input.CategoryId;
        entity.InternalCode = input.InternalCode.Trim();
        // Barcodes keep only their digits; input with no digits, such as "abc", becomes an empty
        // string and is then set to null below.
        entity.Barcode = string.IsNullOrWhiteSpace(input.Barcode) ? null : DigitsOnly(input.Barcode);
        if (string.IsNullOrWhiteSpace(entity.Barcode))
        {
            entity.Barcode = null;
        }

        entity.Description = input.Description.Trim();
        entity.ShortDescription = string.IsNullOrWhiteSpace(input.ShortDescription) ? null : input.ShortDescription.Trim();
        // decimal.Round uses banker's rounding by default, so 10.005 becomes 10.00 and 10.015
        // becomes 10.02. Prices keep 2 places, quantities 3 and tax rates 4.
        entity.CostPrice = decimal.Round(input.CostPrice, 2);
        entity.SalePrice = decimal.Round(input.SalePrice, 2);
        if (setStock)
        {
            entity.StockQuantity = decimal.Round(input.StockQuantity, 3);
        }

        entity.MinimumStock = decimal.Round(input.MinimumStock, 3);
        entity.UnitType = Enum.Parse<Core.Enums.ProductUnitType>(input.UnitType, true);
        entity.PurchaseUnit = Enum.Parse<Core.Enums.ProductUnitType>(input.PurchaseUnit, true);
        // Math.Max repeats the Validate bounds; the tax rates below are not validated, so a
        // negative rate such as -1.5 is stored as 0, and 18.12345 rounds to 18.1234.
        entity.UnitsPerPackage = decimal.Round(Math.Max(1m, input.UnitsPerPackage), 3);
        entity.SaleMultiple = decimal.Round(Math.Max(0m, input.SaleMultiple), 3);
        // Non-positive shelf life and tax profile ids become null, so 0 means not set.
        entity.ShelfLifeDays = input.ShelfLifeDays is > 0 ? input.ShelfLifeDays : null;
        entity.TaxProfileId = input.TaxProfileId is > 0 ? input.TaxProfileId : null;
        entity.SoldByWeight = input.SoldByWeight;
        entity.IsRawMaterial = input.IsRawMaterial;
        entity.IsFinishedProduct = input.IsFinishedProduct;
        entity.IsSellable = input.IsSellable;
        entity.TracksStock = input.TracksStock;
        entity.Active = input.Active;

        // Ncm, Cest and Cfop are stored as digits only, e.g. "1234.56.78" as "12345678".
        entity.Ncm = string.IsNullOrWhiteSpace(input.Ncm) ? null : DigitsOnly(input.Ncm);
        entity.Cest = string.IsNullOrWhiteSpace(input.Cest) ? null : DigitsOnly(input.Cest);
        entity.FiscalOrigin = input.FiscalOrigin;
        entity.Cfop = string.IsNullOrWhiteSpace(input.Cfop) ? null : DigitsOnly(input.Cfop);
        entity.IcmsCst = NullTrim(input.IcmsCst);
        entity.IcmsCsosn = NullTrim(input.IcmsCsosn);
        entity.IcmsRate = decimal.Round(Math.Max(0m, input.IcmsRate), 4);
        entity.PisCst = NullTrim(input.PisCst);
        entity.PisRate = decimal.Round(Math.Max(0m, input.PisRate), 4);
        entity.CofinsCst = NullTrim(input.CofinsCst);
        entity.CofinsRate = decimal.Round(Math.Max(0m, input.CofinsRate), 4);
        // A product is fiscal-ready only when it has an NCM, an ICMS CST or CSOSN, a PIS CST and a
        // COFINS CST; rates, CEST and CFOP do not affect this flag.
        entity.FiscalReady = !string.IsNullOrWhiteSpace(entity.Ncm)
            && (!string.IsNullOrWhiteSpace(entity.IcmsCsosn) || !string.IsNullOrWhiteSpace(entity.IcmsCst))
            && !string.IsNullOrWhiteSpace(entity.PisCst)
            && !string.IsNullOrWhiteSpace(entity.CofinsCst);
    }

    /// <summary>
    /// Turns blank strings into null and trims the rest.
    /// </summary>
    private static string? NullTrim(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

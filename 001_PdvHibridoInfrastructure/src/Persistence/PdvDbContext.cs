/*
 * Maps the point-of-sale entities to an EF Core model: each DbSet registers an entity type, and
 * OnModelCreating names its table and adds unique and lookup indexes. It also sets what a delete
 * does to each relationship. Rows owned by a parent (sale items, payments, order and receipt
 * items, cash movements, settlements) are removed with it. A referenced product or user that is
 * still in use blocks the delete. Optional links such as customer, cash register or payment method
 * are set to null. Column names are left to the property names by convention.
 */
using Microsoft.EntityFrameworkCore;
using PdvHibrido.Core.Entities;
using PdvHibrido.Core.Enums;

namespace PdvHibrido.Infrastructure.Persistence;

/// <summary>
/// Banco local SQLite. Tabelas em snake_case e colunas com o nome da propriedade, como no SQL dos
/// shims de DependencyInjection: EnsureCreated num banco novo dá o mesmo schema que eles conferem.
/// </summary>
public class PdvDbContext : DbContext
{
    /// <summary>
    /// Options come from the caller, so the provider and connection are decided outside this class.
    /// </summary>
    public PdvDbContext(DbContextOptions<PdvDbContext> options) : base(options)
    {
    }

    /// <summary>
    /// Each set is an expression-bodied Set&lt;T&gt;() call, so no field is stored and every access
    /// returns the context's own set for that type.
    /// </summary>
    public DbSet<User> Users => Set<User>();
    public DbSet<AppMeta> AppMeta => Set<AppMeta>();
    public DbSet<LicenseCache> LicenseCaches => Set<LicenseCache>();
    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<StockMovement> StockMovements => Set<StockMovement>();
    public DbSet<CashRegister> CashRegisters => Set<CashRegister>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleItem> SaleItems => Set<SaleItem>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderItem> PurchaseOrderItems => Set<PurchaseOrderItem>();
    public DbSet<GoodsReceipt> GoodsReceipts => Set<GoodsReceipt>();
    public DbSet<GoodsReceiptItem> GoodsReceiptItems => Set<GoodsReceiptItem>();
    public DbSet<Payable> Payables => Set<Payable>();
    public DbSet<Receivable> Receivables => Set<Receivable>();
    public DbSet<FinancialSettlement> FinancialSettlements => Set<FinancialSettlement>();
    public DbSet<Role> Roles => Set<Role>();
    public DbSet<Permission> Permissions => Set<Permission>();
    public DbSet<RolePermission> RolePermissions => Set<RolePermission>();
    public DbSet<UserRoleAssignment> UserRoleAssignments => Set<UserRoleAssignment>();
    public DbSet<Company> Companies => Set<Company>();
    public DbSet<AuditLog> AuditLogs => Set<AuditLog>();
    public DbSet<TaxProfile> TaxProfiles => Set<TaxProfile>();
    public DbSet<StockReason> StockReasons => Set<StockReason>();
    public DbSet<Recipe> Recipes => Set<Recipe>();
    public DbSet<RecipeItem> RecipeItems => Set<RecipeItem>();
    public DbSet<ProductionBatch> ProductionBatches => Set<ProductionBatch>();
    public DbSet<SystemParameters> SystemParameters => Set<SystemParameters>();
    public DbSet<PriceTable> PriceTables => Set<PriceTable>();
    public DbSet<PriceTableItem> PriceTableItems => Set<PriceTableItem>();
    public DbSet<Promotion> Promotions => Set<Promotion>();
    public DbSet<PromotionProduct> PromotionProducts => Set<PromotionProduct>();
    public DbSet<Comanda> Comandas => Set<Comanda>();
    public DbSet<ComandaItem> ComandaItems => Set<ComandaItem>();
    public DbSet<FiscalDocument> FiscalDocuments => Set<FiscalDocument>();
    /// <summary>
    /// The property name differs from the entity type; the table name comes from the configuration
    /// further down, not from this name.
    /// </summary>
    public DbSet<PaymentMethodOption> PaymentMethods => Set<PaymentMethodOption>();
    public DbSet<TerminalTransaction> TerminalTransactions => Set<TerminalTransaction>();

    /// <summary>
    /// Runs when EF builds the model; relationships not configured here fall back to EF
    /// conventions.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder b)
    {
        b.Entity<User>(e =>
        {
            e.ToTable("users");
            // A second user with the same Email fails on SaveChanges with a DbUpdateException
            // raised by the unique index.
            e.HasIndex(x => x.Email).IsUnique();
        });
        b.Entity<AppMeta>(e =>
        {
            e.ToTable("app_meta");
            e.HasIndex(x => x.Key).IsUnique();
        });
        b.Entity<LicenseCache>(e =>
        {
            e.ToTable("license_cache");
            // ValueGeneratedNever means the code must supply the Id itself; inserting a second row
            // with an Id already present conflicts instead of getting a new key.
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        b.Entity<Category>(e =>
        {
            e.ToTable("categories");
            // Name and Slug are unique independently, so two categories may not share either one.
            e.HasIndex(x => x.Name).IsUnique();
            e.HasIndex(x => x.Slug).IsUnique();
        });
        b.Entity<Product>(e =>
        {
            e.ToTable("products");
            e.HasIndex(x => x.InternalCode).IsUnique();
            // Barcode is indexed for lookups but not unique, so several products may carry the
            // same barcode.
            e.HasIndex(x => x.Barcode);
            // UnitType e PurchaseUnit são colunas TEXT ('UN', 'KG', ...).
            e.Property(x => x.UnitType).HasConversion<string>();
            // Enum values are stored as their member names, so renaming an enum member breaks
            // reading rows written under the old name.
            e.Property(x => x.PurchaseUnit).HasConversion<string>();
            // Deleting a category that still has products fails, while deleting a tax profile only
            // clears TaxProfileId on its products.
            e.HasOne(x => x.Category).WithMany(x => x.Products).HasForeignKey(x => x.CategoryId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.TaxProfile).WithMany(x => x.Products).HasForeignKey(x => x.TaxProfileId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<Customer>(e =>
        {
            e.ToTable("customers");
            e.HasIndex(x => x.Codigo).IsUnique();
        });
        // Only the table name is set; key and relationships come from conventions.
        b.Entity<Supplier>().ToTable("suppliers");
        b.Entity<StockMovement>(e =>
        {
            e.ToTable("stock_movements");
            // Stored values go through StockMovementTypeLabels both ways, and queries on
            // MovementType compare the stored form, so ToStorage and FromStorage must round-trip
            // every member.
            e.Property(x => x.MovementType).HasConversion(
                v => StockMovementTypeLabels.ToStorage(v),
                v => StockMovementTypeLabels.FromStorage(v));
            // A product with movements cannot be deleted; removing the user or reason only clears
            // that link and keeps the movement history.
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Reason).WithMany().HasForeignKey(x => x.ReasonId).OnDelete(DeleteBehavior.SetNull);
            // Composite indexes serve filtering by product or by movement type within a CreatedAt
            // range.
            e.HasIndex(x => new { x.ProductId, x.CreatedAt });
            e.HasIndex(x => new { x.MovementType, x.CreatedAt });
        });
        b.Entity<CashRegister>(e =>
        {
            e.ToTable("cash_registers");
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
            // Supports finding a user's register by status.
            e.HasIndex(x => new { x.UserId, x.Status });
        });
        b.Entity<CashMovement>(e =>
        {
            e.ToTable("cash_movements");
            // Movements belong to their register and are deleted with it.
            e.HasOne(x => x.CashRegister).WithMany(x => x.Movements).HasForeignKey(x => x.CashRegisterId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Sale>(e =>
        {
            e.ToTable("sales");
            // SaleNumber is unique, so generating a number already in use fails at save.
            e.HasIndex(x => x.SaleNumber).IsUnique();
            // Deleting a cash register keeps its sales and clears CashRegisterId, unlike cash
            // movements, which are deleted with the register.
            e.HasOne(x => x.CashRegister).WithMany().HasForeignKey(x => x.CashRegisterId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Seller).WithMany().HasForeignKey(x => x.SellerUserId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<SaleItem>(e =>
        {
            e.ToTable("sale_items");
            // A product appears at most once per sale; adding a second row for the same product
            // fails at save.
            e.HasIndex(x => new { x.SaleId, x.ProductId }).IsUnique();
            e.HasOne(x => x.Sale).WithMany(x => x.Items).HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Payment>(e =>
        {
            e.ToTable("payments");
            // Payments are deleted with their sale; deleting a payment method only clears
            // PaymentMethodId.
            e.HasOne(x => x.Sale).WithMany(x => x.Payments).HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.PaymentMethodOption).WithMany().HasForeignKey(x => x.PaymentMethodId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<PurchaseOrder>(e =>
        {
            e.ToTable("purchase_orders");
            e.HasIndex(x => x.Number).IsUnique();
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PurchaseOrderItem>(e =>
        {
            e.ToTable("purchase_order_items");
            e.HasOne(x => x.PurchaseOrder).WithMany(x => x.Items).HasForeignKey(x => x.PurchaseOrderId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<GoodsReceipt>(e =>
        {
            e.ToTable("goods_receipts");
            e.HasIndex(x => x.Number).IsUnique();
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
            // A receipt survives deletion of its purchase order, losing only the link; supplier
            // and user still block deletes.
            e.HasOne(x => x.PurchaseOrder).WithMany().HasForeignKey(x => x.PurchaseOrderId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<GoodsReceiptItem>(e =>
        {
            e.ToTable("goods_receipt_items");
            e.HasOne(x => x.GoodsReceipt).WithMany(x => x.Items).HasForeignKey(x => x.GoodsReceiptId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Payable>(e =>
        {
            e.ToTable("payables");
            // Payable and receivable numbers are each unique within their own table.
            e.HasIndex(x => x.Number).IsUnique();
            e.HasOne(x => x.Supplier).WithMany().HasForeignKey(x => x.SupplierId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Receivable>(e =>
        {
            e.ToTable("receivables");
            e.HasIndex(x => x.Number).IsUnique();
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.Restrict);
            // Deleting a sale keeps its receivables and clears SaleId, while the customer link
            // blocks deleting a customer who has receivables.
            e.HasOne(x => x.Sale).WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<FinancialSettlement>(e =>
        {
            e.ToTable("financial_settlements");
            // A settlement is deleted along with whichever payable or receivable it points to;
            // deleting the user only clears UserId.
            e.HasOne(x => x.Payable).WithMany(x => x.Settlements).HasForeignKey(x => x.PayableId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Receivable).WithMany(x => x.Settlements).HasForeignKey(x => x.ReceivableId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<Role>(e =>
        {
            e.ToTable("roles");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<Permission>(e =>
        {
            e.ToTable("permissions");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<RolePermission>(e =>
        {
            e.ToTable("role_permissions");
            // The composite key forbids duplicate role-permission pairs, and deleting either side
            // removes the pair.
            e.HasKey(x => new { x.RoleId, x.PermissionId });
            e.HasOne(x => x.Role).WithMany(x => x.RolePermissions).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Permission).WithMany(x => x.RolePermissions).HasForeignKey(x => x.PermissionId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<UserRoleAssignment>(e =>
        {
            e.ToTable("user_roles");
            // Deleting a user removes their role assignments, but a role still assigned to any
            // user cannot be deleted.
            e.HasKey(x => new { x.UserId, x.RoleId });
            e.HasOne(x => x.User).WithMany(x => x.UserRoles).HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Role).WithMany(x => x.UserRoles).HasForeignKey(x => x.RoleId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Company>(e =>
        {
            e.ToTable("companies");
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        b.Entity<AuditLog>(e =>
        {
            e.ToTable("audit_logs");
            // Indexes on OccurredAt, alone and paired with UserId or TableName, serve time-ordered
            // log queries; no relationships are configured for this table.
            e.HasIndex(x => x.OccurredAt);
            e.HasIndex(x => new { x.UserId, x.OccurredAt });
            e.HasIndex(x => new { x.TableName, x.OccurredAt });
        });
        b.Entity<TaxProfile>(e =>
        {
            e.ToTable("tax_profiles");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<StockReason>(e =>
        {
            e.ToTable("stock_reasons");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<Recipe>(e =>
        {
            e.ToTable("recipes");
            // Uma receita por produto acabado.
            e.HasIndex(x => x.FinishedProductId).IsUnique();
            // A finished product that has a recipe cannot be deleted.
            e.HasOne(x => x.FinishedProduct).WithMany().HasForeignKey(x => x.FinishedProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<RecipeItem>(e =>
        {
            e.ToTable("recipe_items");
            // Items go with their recipe, but an ingredient product used in any recipe cannot be
            // deleted.
            e.HasOne(x => x.Recipe).WithMany(x => x.Items).HasForeignKey(x => x.RecipeId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.IngredientProduct).WithMany().HasForeignKey(x => x.IngredientProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<ProductionBatch>(e =>
        {
            e.ToTable("production_batches");
            // A recipe with production batches cannot be deleted, and neither can a user who
            // recorded one.
            e.HasOne(x => x.Recipe).WithMany().HasForeignKey(x => x.RecipeId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.User).WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<SystemParameters>(e =>
        {
            e.ToTable("system_parameters");
            e.Property(x => x.Id).ValueGeneratedNever();
            // Deleting the active price table clears ActivePriceTableId instead of failing.
            e.HasOne(x => x.ActivePriceTable).WithMany().HasForeignKey(x => x.ActivePriceTableId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<PriceTable>(e =>
        {
            e.ToTable("price_tables");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<PriceTableItem>(e =>
        {
            e.ToTable("price_table_items");
            // One price per product per table; a second row for the same pair fails at save.
            e.HasIndex(x => new { x.PriceTableId, x.ProductId }).IsUnique();
            e.HasOne(x => x.PriceTable).WithMany(x => x.Items).HasForeignKey(x => x.PriceTableId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Promotion>(e =>
        {
            e.ToTable("promotions");
            e.HasIndex(x => x.Code).IsUnique();
        });
        b.Entity<PromotionProduct>(e =>
        {
            e.ToTable("promotion_products");
            // A product can be listed only once per promotion.
            e.HasIndex(x => new { x.PromotionId, x.ProductId }).IsUnique();
            e.HasOne(x => x.Promotion).WithMany(x => x.Products).HasForeignKey(x => x.PromotionId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<Comanda>(e =>
        {
            e.ToTable("comandas");
            // DisplayNumber and Status are indexed for lookups but not unique, so several comandas
            // can share a display number.
            e.HasIndex(x => x.DisplayNumber);
            e.HasIndex(x => x.Status);
            e.HasOne(x => x.Customer).WithMany().HasForeignKey(x => x.CustomerId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.OpenedByUser).WithMany().HasForeignKey(x => x.OpenedByUserId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(x => x.ClosedByUser).WithMany().HasForeignKey(x => x.ClosedByUserId).OnDelete(DeleteBehavior.SetNull);
            e.HasOne(x => x.Sale).WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.SetNull);
            // Self-reference: when the comanda it was merged into is deleted, MergedIntoComandaId
            // is cleared.
            e.HasOne(x => x.MergedIntoComanda).WithMany().HasForeignKey(x => x.MergedIntoComandaId).OnDelete(DeleteBehavior.SetNull);
        });
        b.Entity<ComandaItem>(e =>
        {
            e.ToTable("comanda_items");
            e.HasOne(x => x.Comanda).WithMany(x => x.Items).HasForeignKey(x => x.ComandaId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Restrict);
            // The user link has no navigation property: only the AddedByUserId foreign key is
            // mapped, and it blocks deleting that user.
            e.HasOne<User>().WithMany().HasForeignKey(x => x.AddedByUserId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<FiscalDocument>(e =>
        {
            e.ToTable("fiscal_documents");
            e.HasIndex(x => x.SaleId);
            // Reference is unique across fiscal documents, while one sale may have several
            // documents.
            e.HasIndex(x => x.Reference).IsUnique();
            e.HasIndex(x => x.Status);
            // Unlike most references to a sale, fiscal documents are deleted together with it.
            e.HasOne(x => x.Sale).WithMany().HasForeignKey(x => x.SaleId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<PaymentMethodOption>(e =>
        {
            e.ToTable("payment_methods");
            // Payment method names are unique.
            e.HasIndex(x => x.Name).IsUnique();
        });
        b.Entity<TerminalTransaction>(e =>
        {
            e.ToTable("terminal_transactions");
            // Only an index on SaleId is configured here; no delete behaviour is set for this
            // table.
            e.HasIndex(x => x.SaleId);
        });
    }
}
